// Stand-in for the TELNORIA web service (Telnoria.asmx), served on loopback by WebHost.cs. It
// checks the account (Web.config), records each demande by its keys (cCode_etablissement,
// cCode_installation, cReq_interne) in the store file, and answers a confirmation whose
// cCode_erreur is 0 on success and 1000 or more when it refuses: 1000 unknown account, 1001 request
// without its keys, 1002 creation of a demande it already holds, 1003 any other operation on a
// demande it doesn't hold.
using System;
using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Xml;

namespace TelnoriaStubs
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class Telnoria : WebService
    {
        static Telnoria()
        {
            Store.FileName = ConfigurationManager.AppSettings["StoreFile"];
        }

        private static bool Account(string userName, string password)
        {
            string expected = ConfigurationManager.AppSettings["Compte." + userName];
            return expected != null && expected == password;
        }

        [WebMethod]
        public bool CompteValide(string userName, string password, string ipClient)
        {
            return Account(userName, password);
        }

        [WebMethod]
        public string CreationDemande(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Creation", userName, password, demandeService);
        }

        [WebMethod]
        public string ModificationDemande(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Modification", userName, password, demandeService);
        }

        [WebMethod]
        public string AnnulationDemande(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Annulee", userName, password, demandeService);
        }

        [WebMethod]
        public string FusionDossier(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Fusion", userName, password, demandeService);
        }

        [WebMethod]
        public string FermetureDemande(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Fermee", userName, password, demandeService);
        }

        [WebMethod]
        public string RenumerotationDossier(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("Renumerotation", userName, password, demandeService);
        }

        [WebMethod]
        public string ModificationPatient(string userName, string password, string ipClient, string demandeService)
        {
            return Demande("ModificationPatient", userName, password, demandeService);
        }

        [WebMethod]
        public bool RequeteExistante(string userName, string password, string ipClient, string codeEtablissement, string codeInstallation, string reqInterne)
        {
            return Account(userName, password) && Store.Update(store => Find(store, codeEtablissement, codeInstallation, reqInterne) != null);
        }

        private static DataRow Find(DataSet store, string etablissement, string installation, string reqInterne)
        {
            foreach (DataRow row in store.Tables["Demande"].Rows)
                if ((string)row["Etablissement"] == etablissement && (string)row["Installation"] == installation && (string)row["ReqInterne"] == reqInterne && (string)row["Statut"] != "Annulee")
                    return row;
            return null;
        }

        private static string Demande(string operation, string userName, string password, string demandeService)
        {
            if (!Account(userName, password))
                return Confirmation(1000, "Compte invalide", "");
            XmlDocument request = new XmlDocument();
            string[] keys = new string[3];
            try
            {
                request.LoadXml(demandeService);
                string[] names = { "cCode_etablissement", "cCode_installation", "cReq_interne" };
                for (int i = 0; i < 3; i++)
                    keys[i] = request.SelectSingleNode("//*[local-name()='" + names[i] + "']").InnerText;
            }
            catch (Exception)
            {
                return Confirmation(1001, "Demande incomplete", "");
            }
            return Store.Update(store =>
            {
                DataRow demande = Find(store, keys[0], keys[1], keys[2]);
                if (operation == "Creation")
                {
                    if (demande != null)
                        return Confirmation(1002, "Demande deja existante", demande["NoRequete"].ToString());
                    DataTable demandes = store.Tables["Demande"];
                    demande = demandes.Rows.Add(keys[0], keys[1], keys[2], "Active", demandes.Rows.Count + 1);
                }
                else if (demande == null)
                    return Confirmation(1003, "Demande inexistante", "");
                else if (operation == "Annulee" || operation == "Fermee")
                    demande["Statut"] = operation;
                return Confirmation(0, "Demande traitee", demande["NoRequete"].ToString());
            });
        }

        private static string Confirmation(int code, string description, string noRequete)
        {
            return "<Message><cCode_erreur>" + code + "</cCode_erreur><cDescription_erreur>" + description + "</cDescription_erreur><cReq>" + noRequete + "</cReq></Message>";
        }
    }
}
