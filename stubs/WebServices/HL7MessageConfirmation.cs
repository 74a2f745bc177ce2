// Stand-in for the confirmation web service (HL7MessageConfirmation.asmx), served on loopback by
// WebHost.cs. It reads the archive rows that the SQL Server stand-in writes to the store file:
// a user's rows not yet ticketed go out as the URL-encoded DataSet XML the confirmation manager
// reads, marked with a ticket; the ticket, sent back, marks them exported. It also keeps each
// user's exclusion dates (table "Table", columns DateDebut and DateFin).
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Xml;

namespace TelnoriaStubs
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class HL7MessageConfirmation : WebService
    {
        private static readonly string[] Statuts = { "", "Succes", "Message non valide", "Message non reconnu", "Message non parsable",
                                                     "Message non traite par TELNORIA", "Impossible de contacter TELNORIA" };

        static HL7MessageConfirmation()
        {
            Store.FileName = ConfigurationManager.AppSettings["StoreFile"];
        }

        [WebMethod]
        public string GetHL7MessageConfirmationIncremental2(string userName, string messageControlID)
        {
            DataSet result = Store.Update(store =>
            {
                string ticket = Guid.NewGuid().ToString();
                DataTable table = NewTable("ID", "ArchiveDate:date", "MessageType", "StatutID", "StatutDescription", "LongDescription", "MessageControlID",
                                           "ConfirmationAsXml", "DemandeServiceAsXml", "ErrorDescriptionAsXml", "Ticket");
                foreach (DataRow row in store.Tables["Archive"].Rows)
                {
                    if ((string)row["UserName"] != userName || (bool)row["Exported"] || (!string.IsNullOrEmpty(messageControlID) && (string)row["MessageControlID"] != messageControlID))
                        continue;
                    row["Ticket"] = ticket;
                    int statut = (int)row["MessageStatutID"];
                    table.Rows.Add(row["ID"].ToString(), row["ArchiveDate"], row["MessageType"], statut.ToString(), Statuts[statut],
                                   Statuts[statut] + " (" + row["MessageType"] + ")", row["MessageControlID"], row["ConfirmationAsXml"],
                                   row["DemandeServiceAsXml"], ErrorDescription(row, statut), ticket);
                }
                return table.DataSet;
            });
            return Encode(result);
        }

        /// <summary>
        /// The pipeline's error XML when there is one; for a refusal without it, the error of the
        /// TELNORIA confirmation in the same form.
        /// </summary>
        private static object ErrorDescription(DataRow row, int statut)
        {
            if (row["ErrorDescription"] != DBNull.Value || statut == 1 || row["ConfirmationAsXml"] == DBNull.Value)
                return row["ErrorDescription"];
            XmlDocument confirmation = new XmlDocument();
            confirmation.LoadXml((string)row["ConfirmationAsXml"]);
            return "<Errors><Error><ErrorCode>" + confirmation.SelectSingleNode("//cCode_erreur").InnerText + "</ErrorCode><ErrorDescription>"
                   + confirmation.SelectSingleNode("//cDescription_erreur").InnerText + "</ErrorDescription></Error></Errors>";
        }

        [WebMethod]
        public bool GetHL7MessageConfirmationTicket(string ticket, int messageCount, string userName)
        {
            int marked = Store.Update(store =>
            {
                int count = 0;
                foreach (DataRow row in store.Tables["Archive"].Rows)
                {
                    if (row["Ticket"] as string == ticket && (string)row["UserName"] == userName && !(bool)row["Exported"])
                    {
                        row["Exported"] = true;
                        count++;
                    }
                }
                return count;
            });
            return marked == messageCount;
        }

        [WebMethod]
        public string GetDateExclusionMessageConfirmation(string userName)
        {
            DataSet result = Store.Update(store =>
            {
                DataTable table = NewTable("DateDebut:date", "DateFin:date");
                foreach (DataRow row in store.Tables["DateExclusion"].Rows)
                    if ((string)row["UserName"] == userName)
                        table.Rows.Add(row["DateDebut"], row["DateFin"]);
                return table.DataSet;
            });
            return Encode(result);
        }

        [WebMethod]
        public bool SetDateExclusionMessageConfirmation(DataSet dateExclusion, string userName)
        {
            return Store.Update(store =>
            {
                DataTable dates = store.Tables["DateExclusion"];
                foreach (DataRow row in dates.Rows.Cast<DataRow>().Where(row => (string)row["UserName"] == userName).ToList())
                    dates.Rows.Remove(row);
                foreach (DataRow row in dateExclusion.Tables[0].Rows)
                    if (row.RowState != DataRowState.Deleted)
                        dates.Rows.Add(userName, row["DateDebut"], row["DateFin"]);
                return true;
            });
        }

        private static DataTable NewTable(params string[] columns)
        {
            DataTable table = new DataSet("NewDataSet").Tables.Add("Table");
            foreach (string column in columns)
                table.Columns.Add(column.Split(':')[0], column.EndsWith(":date") ? typeof(DateTime) : typeof(string));
            return table;
        }

        private static string Encode(DataSet result)
        {
            StringWriter xml = new StringWriter();
            result.WriteXml(xml, XmlWriteMode.WriteSchema);
            return HttpUtility.UrlEncode(xml.ToString());
        }
    }
}
