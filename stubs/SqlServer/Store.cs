// Part of the SQL Server stand-in (stubs/SqlServer), also compiled into the web service stand-ins
// (stubs/WebServices): the one store file, a DataSet in XML, that holds the messages, the archive
// rows, the bans, the demandes recorded by the TELNORIA service and the exclusion dates. Every
// change runs under a lock file, so the two processes can share it.
using System;
using System.Data;
using System.IO;
using System.Threading;

namespace TelnoriaStubs
{
    public static class Store
    {
        public static string FileName;

        private static DataSet NewStore()
        {
            DataSet store = new DataSet("Store");
            AddTable(store, "Message", "ID:int", "HL7Message", "UserName", "IPClient", "Password", "PCFVersion", "RelaisVersion", "MsmqInDate:date", "MsmqOutDate:date");
            AddTable(store, "Archive", "ID:int", "HL7Message", "IPClient", "UserName", "Password", "MessageType", "MessageStatutID:int", "PCFVersion", "RelaisVersion",
                     "MsmqInDate:date", "MsmqOutDate:date", "DemandeServiceAsXml", "ConfirmationAsXml", "ErrorDescription", "ArchiveDate:date", "MessageControlID", "Ticket", "Exported:bool");
            AddTable(store, "Banie", "IPClient", "Message", "DateBanie:date");
            AddTable(store, "Demande", "Etablissement", "Installation", "ReqInterne", "Statut", "NoRequete:int");
            AddTable(store, "DateExclusion", "UserName", "DateDebut:date", "DateFin:date");
            return store;
        }

        private static void AddTable(DataSet store, string name, params string[] columns)
        {
            DataTable table = store.Tables.Add(name);
            foreach (string column in columns)
            {
                string[] parts = column.Split(':');
                Type type = parts.Length == 1 ? typeof(string) : parts[1] == "int" ? typeof(int) : parts[1] == "bool" ? typeof(bool) : typeof(DateTime);
                table.Columns.Add(parts[0], type);
            }
        }

        /// <summary>Reads the store, lets the change run on it, and writes it back.</summary>
        public static T Update<T>(Func<DataSet, T> change)
        {
            string lockFile = FileName + ".lock";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
            FileStream guard = null;
            for (int attempt = 0; guard == null; attempt++)
            {
                try
                {
                    guard = new FileStream(lockFile, FileMode.CreateNew);
                }
                catch (IOException)
                {
                    // A lock older than ten seconds was left by a process that died.
                    if (attempt > 200 && DateTime.Now - File.GetLastWriteTime(lockFile) > TimeSpan.FromSeconds(10))
                        File.Delete(lockFile);
                    Thread.Sleep(50);
                }
            }
            try
            {
                DataSet store = NewStore();
                if (File.Exists(FileName))
                    store.ReadXml(FileName, XmlReadMode.IgnoreSchema);
                T result = change(store);
                store.WriteXml(FileName, XmlWriteMode.IgnoreSchema);
                return result;
            }
            finally
            {
                guard.Close();
                File.Delete(lockFile);
            }
        }
    }
}
