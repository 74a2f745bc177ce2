/*
 * Runs the periodic download of confirmation messages from a SOAP web service into an XML index
 * file on disk. The timer in the download controller calls DownloadMessageConfirmationEvent, which
 * calls downloadSHL7MessageConfirmation. That method fetches a URL-encoded DataSet, reads the
 * existing index, turns each row into an MC, appends the new MCs to the index and rewrites the
 * file. It then sends back the ticket from the first row and notifies the listeners. Settings such
 * as the URL, user name, root directory and certificate flag live in the one shared instance and
 * must be set before the first run. Every web-service call builds a fresh client, with a client
 * certificate loaded through the registry when CertificateEnabled is true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using SHL7MessageConfirmationIndexFileManagement;

namespace SHL7MessageConfirmationMessageManagement
{
    //Cette classe est un singleton qui est responsable du téléchargement et 
    //de la sérialisation des messages de confirmation Telnoria
    public sealed class SHL7MessageConfirmationMessageManager
    {
        private static SHL7MessageConfirmationMessageManager instance = null;
        private static readonly object padlock = new object();
        private MessageConfirmationLogger eventLog;
        private SHL7MessageConfirmationDownloadControler downloadControler = null;
        /// <summary>
        /// Joined to MessageRoot with no separator in getIndexPathFileName, so MessageRoot must end
        /// with a directory separator.
        /// </summary>
        private string indexFileName = "index.xml";
        private string messageRoot;
        private string webServiceUrl;
        private string username;
        private bool certificateEnabled;
        private bool historyEnabled;

        /// <summary>
        /// Stays null until the first listener is added; remove and notify treat null as having no
        /// listeners.
        /// </summary>
        List<MessageConfirmationDownloadListenerIF> listeners = null;        

        private SHL7MessageConfirmationMessageManager()
        {
            eventLog = new MessageConfirmationLogger();
            // Binds the timer's Elapsed event to this instance's handler. The timer stays disabled
            // until startDownload, setDownloadEnable(true) or EnableDownload = true.
            downloadControler = new SHL7MessageConfirmationDownloadControler(new ElapsedEventHandler(this.DownloadMessageConfirmationEvent));
        }

        public static SHL7MessageConfirmationMessageManager Instance
        {
            get 
            {
                // The lock is taken on every access, so timer callbacks and other threads asking
                // at the same moment still get the same instance.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new SHL7MessageConfirmationMessageManager();
                    }
                    return instance;
                }
            }
        }

        private SHL7MessageConfirmationDownloadControler getDownloadControler()
        {
            return downloadControler;
        }

        /// <summary>
        /// Example: 5 minutes becomes 5 * 60000 = 300000 ms.
        /// </summary>
        public void setDownloadIntervalMinutes(double interval)
        {
            //Convert interval in minutes to interval in milliseconds
            //1 minutes contains 60X1000 milliseconds
            this.getDownloadControler().setInterval(interval * 60000);
        }

        public void setDownloadEnable(bool enable)
        {
            this.getDownloadControler().setEnabled(enable);
        }

        public void startDownload()
        {
            this.getDownloadControler().start();
        }

        public void stopDownload()
        {
            this.getDownloadControler().stop();
        }

        public string MessageRoot
        {
            get { return this.messageRoot; }
            set { this.messageRoot = value; }
        }

        /// <summary>
        /// Both the setter and setDownloadEnable write Timer.Enabled, and setting it to true starts
        /// the timer just as startDownload does.
        /// </summary>
        public bool EnableDownload
        {
            get { return this.getDownloadControler().isEnabled(); }
            set { this.getDownloadControler().setEnabled(value);}
        }

        public bool LogEnabled
        {
            get { return this.eventLog.LogEnabled; }
            set { this.eventLog.LogEnabled = value; }
        }

        public string WebServiceUrl
        {
            get { return this.webServiceUrl; }
            set { this.webServiceUrl = value; }
        }

        /// <summary>
        /// Unlike setDownloadIntervalMinutes, this reads and writes milliseconds directly.
        /// </summary>
        public double DownloadInterval
        {
            get { return this.getDownloadControler().getInterval(); }
            set { this.getDownloadControler().setInterval(value); }
        }
        
        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }

        public bool CertificateEnabled
        {
            get { return this.certificateEnabled;}
            set { this.certificateEnabled = value; }
        }

        public bool HistoryEnabled
        {
            get { return this.historyEnabled;}
            set { this.historyEnabled = value; }

        }
        public string IndexFileName
        {
            get { return this.indexFileName; }
            set { this.indexFileName = value; }
        }

        /// <summary>
        /// With MessageRoot "data\" and the default name this gives "data\index.xml"; a root
        /// without the trailing separator would give "dataindex.xml".
        /// </summary>
        private string getIndexPathFileName()
        {
            return this.MessageRoot + this.indexFileName;
        }

        /// <summary>
        /// Each part is left-padded with zeros to two characters: month 3 and day 7 give "03" and
        /// "07". A four-digit year stays as it is, because PadLeft never shortens a string.
        /// </summary>
        public string GetDateArchiveString(DateTime dateArchive)
        {
            return on2Digit(dateArchive.Year.ToString()) + "-" +
                    on2Digit(dateArchive.Month.ToString()) + "-" +
                    on2Digit(dateArchive.Day.ToString());
        }

        /// <summary>
        /// Example: 9 h 5 min 7 s 42 ms gives "09_05_07_042", or "09:05:07:042" when formated is
        /// true; milliseconds are padded to three digits and use the same separator.
        /// </summary>
        public string GetTimeArchiveString(DateTime dateArchive, bool formated)
        {
            string separateur = "_";
            if (formated)
                separateur = ":";

            return on2Digit(dateArchive.Hour.ToString()) + separateur +
                    on2Digit(dateArchive.Minute.ToString()) + separateur +
                    on2Digit(dateArchive.Second.ToString()) + separateur +
                    onNDigit(3, dateArchive.Millisecond.ToString());
        }

        /// <summary>
        /// A null DataSet yields an empty root with a fresh header. Otherwise every row of every
        /// table becomes one MC, whereas getRowCountFromDataSet counts only the first table.
        /// </summary>
        public MCRootNode getSHL7MessageConfirmationMessageRootNodeFromWSDataset(DataSet wsResult)
        {
            MCRootNode messageConfirmationRootNode = new MCRootNode();
            messageConfirmationRootNode.McList = new List<MC>();
	        messageConfirmationRootNode.McHeader = new MCHeader();
            messageConfirmationRootNode.McHeader.buildRootPath();
        
            if (wsResult != null)
            {
                foreach(DataTable table in wsResult.Tables)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        MC MessageConfirmation = new MC();
                        foreach (DataColumn column in table.Columns)
                        {          
                            // DBNull cells are skipped, so the matching MC property keeps its
                            // default value.
                            if (row[column] != null && !row[column].GetType().ToString().Equals("System.DBNull"))
                            {                            
                                // Column names are compared case-sensitively and unlisted columns
                                // are ignored. Only ID goes through ToString; every other listed
                                // column is cast, and throws InvalidCastException unless the cell
                                // already has the expected type.
                                if (column.ColumnName.Equals("ID")) MessageConfirmation.ID = row[column].ToString();
                                if (column.ColumnName.Equals("ArchiveDate")) MessageConfirmation.DA = (DateTime)row[column];
                                if (column.ColumnName.Equals("MessageType")) MessageConfirmation.T = (string)row[column];                    
                                if (column.ColumnName.Equals("StatutDescription")) MessageConfirmation.S = (string)row[column];
                                if (column.ColumnName.Equals("StatutID")) MessageConfirmation.StatutID = (string)row[column];
                                if (column.ColumnName.Equals("LongDescription")) MessageConfirmation.StatutLongDescription = (string)row[column];
                                if (column.ColumnName.Equals("MessageControlID")) MessageConfirmation.MCID = (string)row[column];
                                if (column.ColumnName.Equals("ConfirmationAsXml")) MessageConfirmation.Confirmation = (string)row[column];
                                if (column.ColumnName.Equals("DemandeServiceAsXml")) MessageConfirmation.Demande = (string)row[column];
                                if (column.ColumnName.Equals("ErrorDescriptionAsXml")) MessageConfirmation.ErreurDescription = (string)row[column];
                            }
                        }
                        // addMC points the new MC's Header at this root's header.
                        messageConfirmationRootNode.addMC(MessageConfirmation);
                    }
               
                }
                        
            }
            
            return messageConfirmationRootNode;                
        }

        /// <summary>
        /// FileMode.Create truncates the existing index first, so a failure during serialization
        /// leaves a partial or empty file; errors are logged and passed on to the caller.
        /// </summary>
        private void serializeMCRootNode(MCRootNode rootNode)
        {            
            // Declared outside the try so the catch can close the stream when opening succeeded
            // but a later step threw.
            FileStream fs = null;
            try
            {
                DateTime debut = DateTime.Now;
                
                //Assure que le route de l'application existe
                System.IO.Directory.CreateDirectory(this.MessageRoot);

                //We create and open the file for writting.
                fs = new System.IO.FileStream(this.getIndexPathFileName(), FileMode.Create);
                //before serializing we must convert XmlNode to string
                rootNode.prepareForSerialization();

                // XmlSerializer writes the public read-write properties McHeader and McList of the
                // root.
                XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(MCRootNode));
                s.Serialize(fs, rootNode);
                fs.Close();

                DateTime fin = DateTime.Now;
                this.log("Écriture de " + rootNode.countMC() + " messages de confirmation dans " + this.MessageRoot + " terminé.", debut, fin);
            }
            catch (Exception e)
            {
                if (fs != null)
                    fs.Close();
                this.eventLog.logError(e.ToString());
                // The bare throw keeps the original stack trace for the caller; the error is
                // already logged here, so the caller logs it a second time.
                throw;
            }
        }

        /// <summary>
        /// Always returns a usable root: the file's content when it can be read, otherwise an empty
        /// root with a fresh header. A missing file is only logged. XmlSerializer reports
        /// unreadable XML as InvalidOperationException, and in that case the file is deleted. Any
        /// other error is logged and leaves the file in place.
        /// </summary>
        private MCRootNode deserializeMCRootNode()
        {            
            MCRootNode deserializeMessage = null;
            FileStream fs = null;
            DateTime debut = DateTime.Now;

            try
            {	
                if (File.Exists(this.getIndexPathFileName()))
                {
                    // An IOException here, such as for a file held by another process, falls to
                    // the general catch below, and the file stays on disk.
                    fs = new FileStream(getIndexPathFileName(), FileMode.Open);
				    XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(MCRootNode));
				    deserializeMessage = (MCRootNode) s.Deserialize(fs);
				    //Attention la balise header n'est pas sérialisé dans chaque Mt
				    //mais par la suite il faut setter le Header auquel MT appartient
				    //pour chacun des mt
                    deserializeMessage.setHeaderToMCs();

				    // Reached only when deserialization and setHeaderToMCs succeed; on an
				    // exception the catch blocks close the stream instead.
				    fs.Close();

                    DateTime fin = DateTime.Now;
                    this.log("Lecture du fichier " + this.getIndexPathFileName() + " terminé." +
                                      deserializeMessage.countMC() + " messages existants dans le fichier.", debut, fin);
                }
                else
                {
                    this.log("Aucun fichier " + this.getIndexPathFileName() + " trouvé.");
                    deserializeMessage = new MCRootNode();
                    deserializeMessage.McList = new List<MC>();
                    deserializeMessage.McHeader = new MCHeader();
                    deserializeMessage.McHeader.buildRootPath();
                }
            }
            catch (InvalidOperationException) 
            {
                this.log("Le fichier " + this.getIndexPathFileName() + " est corrompu: suppression du fichier.");
                // Si le fichier du jour est corrompu, on deletera le fichier Xml,
                // et on construira un fichier deserializeMessage vide
                if (fs != null)
                    fs.Close();
                // The empty root returned here is then merged with the newly downloaded MCs, so
                // the rewritten index holds only those.
                this.eraseIndexXMLFile();
                deserializeMessage = new MCRootNode();
                // initialize repeats the setup of the missing-file branch: an empty list, a new
                // header, and buildRootPath.
                deserializeMessage.initialize();

            }
            catch (Exception e)
            {
                if (fs != null)
                    fs.Close();
                this.eventLog.logError(e.ToString());
                // The file is not deleted on this path; the caller still gets an empty root and
                // will overwrite the file when it next serializes.
                deserializeMessage = new MCRootNode();
                deserializeMessage.initialize();				
            }

            return deserializeMessage;
        }

        private void eraseIndexXMLFile()
        {
            if (File.Exists(this.getIndexPathFileName()))
				File.Delete(this.getIndexPathFileName());
        }

        /// <summary>
        /// Returns true with the new MCs in messageConfirmationRootNode. When the service sent no
        /// rows it also returns true, leaves the node null, and neither touches the index nor sends
        /// a ticket. Any exception, including the one thrown for a null DataSet, is logged;
        /// listeners then get (false, 0), the node is set to null and the result is false.
        /// </summary>
        public bool downloadSHL7MessageConfirmation(string messageControlID, ref MCRootNode messageConfirmationRootNode)
        {
            if (!String.IsNullOrEmpty(messageControlID))
            {
                Trace.WriteLine("Download SHL7 Message Confirmation: " + messageControlID);
            }
            else
            {
                Trace.WriteLine("Download SHL7 Message Confirmation: ALL");
            }
   
            log("Début du téléchargement des messages de confirmation à partir de " + this.WebServiceUrl + 
                " vers " + this.MessageRoot + " et mise à jour du fichier xml " + this.getIndexPathFileName() + ".");
            
            DataSet wsResult = null;
            MCRootNode wsMessageRootNode = null;
            MCRootNode deserializeMessageRootNode = null;
            DateTime debut = DateTime.Now;
            int nombreMessage = 0;

            try
            {               
                //Télécharge les nouveaux messages de confirmation non encore téléchargé
                //et les inclut dans une racine temporaire
                wsResult = this.getHL7MessageConfirmationIncremental(messageControlID);
                // getHL7MessageConfirmationIncremental logs its own error and returns null;
                // throwing here routes that case to the failure path below.
                if(wsResult == null)
                    throw new Exception("Une erreur s'est produite dans la méthode SHL7MessageConfirmationMessageManager.getHL7MessageConfirmationIncremental()");
                

                // Counts only the rows of the first table; zero skips the index update and the
                // ticket.
                nombreMessage = getRowCountFromDataSet(wsResult);
                // The order inside matters: the index is read first, the new rows are converted
                // and mergeConfirmationXMLFiles runs on them, the new MCs are appended after the
                // existing ones, and the whole root is written back with FileMode.Create.
                if (nombreMessage != 0)
                {
                    //Dé-sérialise le wsObject pour vérifier si le fichier existe déjà
                    deserializeMessageRootNode = SHL7MessageConfirmationMessageManager.Instance.deserializeMCRootNode();

                    //Construit une liste de SHL7MessageConfirmation à partir du jeu de résultat
                    wsMessageRootNode = this.getSHL7MessageConfirmationMessageRootNodeFromWSDataset(wsResult);

                    //Met à jour le champ MessageConfirmationXML du nouveau wsObject qui sera reporter dans
                    //le wsMessageContainer avec l'appel à merge
                    wsMessageRootNode.mergeConfirmationXMLFiles();

                    //Merge deserializeMessageRootNode and wsMessageRootNode together
                    deserializeMessageRootNode.merge(wsMessageRootNode);
                    
                    // A writing error ends the download as failed, before the ticket is sent.
                    this.serializeMCRootNode(deserializeMessageRootNode);
                }

                DateTime fin = DateTime.Now;
               
               // This entry is written whether or not any message was downloaded.
               this.log(nombreMessage + " message(s) ont été téléchargé(s) de " +  this.WebServiceUrl + 
                        " et copié(s) dans le répertoire " +  this.MessageRoot +                         
                        ". Le fichier " + this.getIndexPathFileName() + " a été mise à jour avec succès",
                        debut, fin);

               // Rows[0] is safe here because a non-zero count means the first table has rows.
               // getHL7MessageConfirmationTicket catches its own errors, and its answer does not
               // change the return value.
               if (nombreMessage != 0)
               {
                   //Confirme le téléchargement au WebService
                   string ticket = this.getTicketFromDataSet(wsResult);
                   bool ticketAccepted = this.getHL7MessageConfirmationTicket(ticket, nombreMessage);                   
               }

               //Notifie tous les listeners que le téléchargement est terminé.
               notifyMessageConfirmationDownloadListeners(true, nombreMessage);            

               // Still null when nombreMessage is zero.
               messageConfirmationRootNode = wsMessageRootNode;
               
               return true;
            }
            catch (Exception e)
            {
                this.eventLog.logError(e.ToString());

                notifyMessageConfirmationDownloadListeners(false, 0);                

                messageConfirmationRootNode = null;

                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure. That includes a null client from
        /// getHL7MessageConfirmationClass, whose method call then throws, and a null reply from the
        /// service. The timer path passes String.Empty as messageControlID.
        /// </summary>
        private DataSet getHL7MessageConfirmationIncremental(string messageControlID)
        {
            try
            {
                DateTime debut = DateTime.Now;

                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation hl7MessageConfirmation = getHL7MessageConfirmationClass();
                string dataSet = hl7MessageConfirmation.GetHL7MessageConfirmationIncremental2(this.Username, messageControlID);
                if (dataSet == null)
                    return null;

                // HttpUtility.UrlDecode also turns each '+' into a space before the XML is parsed.
                string result = System.Web.HttpUtility.UrlDecode(dataSet);
                TextReader str = new StringReader(result);
                
                DataSet ds = new DataSet();
                // ReadXml infers string columns unless the XML carries an inline schema, so the
                // DateTime cast on ArchiveDate in
                // getSHL7MessageConfirmationMessageRootNodeFromWSDataset depends on the service
                // sending one.
                ds.ReadXml(str);

                DateTime fin = DateTime.Now;
                this.log("Téléchargement des messages de confirmation terminé. " + getRowCountFromDataSet(ds) + " message(s) téléchargé(s).", debut, fin);

                return ds;
            }
            catch (Exception e)
            {
                this.eventLog.logError(e.ToString());

                return null;
            }
        }

        /// <summary>
        /// Returns the service's answer, or false when the client could not be built or the call
        /// threw; the error is logged, not rethrown.
        /// </summary>
        private bool getHL7MessageConfirmationTicket(string Ticket, int MessageCount)
        {
            try
            {
                DateTime debut = DateTime.Now;

                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation hl7MessageConfirmation = getHL7MessageConfirmationTicketClass();
                bool ticketAccepted = hl7MessageConfirmation.GetHL7MessageConfirmationTicket(Ticket, MessageCount, this.Username);

                DateTime fin = DateTime.Now;
                this.log("Envoie du ticket de confirmation terminé. Ticket :" + Ticket, debut, fin);

                return ticketAccepted;
            }
            catch (Exception e)
            {
                this.eventLog.logError(e.ToString());               
                return false;
            }
        }

        /// <summary>
        /// A null DataSet, or one with no tables, gives 0; only the first table is ever counted.
        /// </summary>
        private int getRowCountFromDataSet(DataSet ds)
        {
            if (ds == null ||
                ds.Tables == null ||
                ds.Tables.Count == 0 ||
                ds.Tables[0].Rows == null)
                return 0;
            else
                return ds.Tables[0].Rows.Count;
        }

        /// <summary>
        /// Reads the Ticket cell of the first row, and a DBNull cell gives an empty string. An
        /// empty first table throws IndexOutOfRangeException and a missing Ticket column throws
        /// ArgumentException, so this is called only after a non-zero row count.
        /// </summary>
        private string getTicketFromDataSet(DataSet ds)
        {
            if (ds == null ||
                ds.Tables == null ||
                ds.Tables.Count == 0 ||
                ds.Tables[0].Rows == null)
                return string.Empty;
            else
                return ds.Tables[0].Rows[0]["Ticket"].ToString();
        }

        /// <summary>
        /// Returns an empty DataSet named NewDataSet when the service answers null, and null when
        /// any step throws, so callers must handle both results.
        /// </summary>
        public DataSet getDateExclusionMessageConfirmation()
        {
            try
            {
                log("Début du téléchargement des dates d'exclusion pour les messages de confirmation à partir de " + this.WebServiceUrl + ".");

                DateTime debut = DateTime.Now;

                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation hl7MessageConfirmation = getHL7MessageConfirmationClass();
                string dataSet = hl7MessageConfirmation.GetDateExclusionMessageConfirmation(this.Username);
                if (dataSet == null)
                    return new DataSet("NewDataSet");

                DataSet ds = new DataSet();
                string result = System.Web.HttpUtility.UrlDecode(dataSet);
                TextReader str = new StringReader(result);
                ds.ReadXml(str);

                DateTime fin = DateTime.Now;
                log(getRowCountFromDataSet(ds) + " dates d'excclusion pour les messages de confirmation ont été téléchargé.", debut, fin);

                return ds;
            }
            catch (Exception e)
            {
                this.eventLog.logError(e.ToString());

                return null;
            }
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private bool validationCallback(Object o, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                                        System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // Accepts the server certificate only when no SSL policy error was reported. It is
            // installed on ServicePointManager, so it applies to every HTTPS connection in the
            // process.
            return error == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the service's answer, and false when any step throws, with the error logged. The
        /// success entry is logged only when the service answers true.
        /// </summary>
        public bool setDateExclusionMessageConfirmation(DataSet dateExclusion)
        {
            try
            {
                log("Début de la sauvegarde de " + getRowCountFromDataSet(dateExclusion) + 
                    " dates d'exclusion pour les messages de confirmation à partir de " + this.WebServiceUrl + ".");

                DateTime debut = DateTime.Now;
               
                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation HL7MessageConfirmation = getHL7MessageConfirmationClass();
                bool ticket = HL7MessageConfirmation.SetDateExclusionMessageConfirmation(dateExclusion, this.Username);

                DateTime fin = DateTime.Now;
                if (ticket)
                    this.log(getRowCountFromDataSet(dateExclusion) + " dates d'exclusion sauvegardés avec succès.", debut, fin);
                return ticket;
            }
            catch (Exception e)
            {
                this.eventLog.logError(e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Builds a new client for every call, pointed at WebServiceUrl. With CertificateEnabled,
        /// the certificate path and its encrypted password are read from HKLM, the password is
        /// decrypted and the certificate is attached. Any failure is logged with the URL and
        /// certificate path, and null is returned, which makes the caller's service call throw.
        /// </summary>
        private SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation getHL7MessageConfirmationClass()
        {

            string certificatStore = "";
            string certificatPassword = "";
            string proxyUsername = "";
            string proxyPassword = "";


            try
            {
                //L'objet hl7 est paramétrisé selon le type soit Certificate ou Http
                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation hl7MessageConfirmation = new SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation();

                hl7MessageConfirmation.Url = this.WebServiceUrl;

                if (CertificateEnabled)
                {
                    // OpenSubKey returns null when the key is absent; the GetValue call then
                    // throws and control moves to the catch.
                    certificatStore = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\CERTIFICAT").GetValue("CERTIFICAT_Store");
                    certificatPassword = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\CERTIFICAT").GetValue("CERTIFICAT_Password");
                    certificatPassword = ZALNEZA.TELNORIA.Util.CrypthographyHelper.DecryptString(certificatPassword, "<certificate-passphrase>");
                    string str = certificatStore;

                    // Each build replaces the process-wide callback, so the last assignment
                    // applies to every HTTPS request made afterwards.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new System.Net.Security.RemoteCertificateValidationCallback(validationCallback);

                    // X509Certificate(string, string) loads a certificate file from that path with
                    // the password, so the registry value must be a file name.
                    hl7MessageConfirmation.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate(str, certificatPassword));
                }
                return hl7MessageConfirmation;
            }
            catch (System.Exception ex)
            {
                StringBuilder b = new StringBuilder();
                b.Append("Erreur dans getHL7MessageConfirmationClass(), il s'agit probablement d'un problème de sécurité ou ");
                b.Append("d'une addresse URL mal défini en configuration. La méthode tente d'accéder à l'URL " + this.WebServiceUrl + ".");

                if (CertificateEnabled)
                {
                    b.Append(" la certification est activé avec les paramètres suivants: ");
                    b.Append(" Certificat utilisé: " + certificatStore);
                }
                else
                    b.Append(" la certification n'est pas activé. ");

                this.eventLog.logError(b.ToString() + ex.ToString());

                return null;
            }
        }

        //Créé un objet proxifié avec les serveurs de WebSService TELNORIA
        //Le Web Service retourne dans son unique méthode le ticket de confirmation
        private SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation getHL7MessageConfirmationTicketClass()
        {

            string certificatStore = "";
            string certificatPassword = "";
            string proxyUsername = "";
            string proxyPassword = "";


            // Builds the client the same way as getHL7MessageConfirmationClass; only the wording
            // of the error entry differs, so keep both in step when changing how the client is
            // made.
            try
            {
                //L'objet hl7 est paramétrisé selon le type soit Certificate ou Http
                SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation hl7MessageConfirmation = new SHL7MessageConfirmation.WSSHL7MessageConfirmation.HL7MessageConfirmation();

                hl7MessageConfirmation.Url = this.WebServiceUrl;

                if (CertificateEnabled)
                {
                    certificatStore = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\CERTIFICAT").GetValue("CERTIFICAT_Store");
                    certificatPassword = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\CERTIFICAT").GetValue("CERTIFICAT_Password");
                    certificatPassword = ZALNEZA.TELNORIA.Util.CrypthographyHelper.DecryptString(certificatPassword, "<certificate-passphrase>");
                    string str = certificatStore;

                    System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new System.Net.Security.RemoteCertificateValidationCallback(validationCallback);

                    hl7MessageConfirmation.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate(str, certificatPassword));
                }
                return hl7MessageConfirmation;
            }
            catch (System.Exception ex)
            {
                StringBuilder b = new StringBuilder();
                b.Append("Erreur dans getHL7MessageConfirmationTicketClass(), il s'agit probablement d'un problème de sécurité ou ");
                b.Append("d'une addresse URL mal défini en configuration. La méthode tente d'accéder à l'URL " + this.WebServiceUrl + ".");

                if (CertificateEnabled)
                {
                    b.Append(" la certification est activé avec les paramètres suivants: ");
                    b.Append(" Certificat utilisé: " + certificatStore);
                }
                else
                    b.Append(" la certification n'est pas activé. ");

                this.eventLog.logError(b.ToString() + ex.ToString());

                return null;
            }
        }

        private string on2Digit(string str)
        {           
          // Example: "7" becomes "07" and "12" stays "12".
          return onNDigit(2, str);
        }

        private string onNDigit(int n, string str)
        {
            // PadLeft only adds zeros and never cuts: onNDigit(3, "42") gives "042", and
            // onNDigit(2, "123") stays "123".
            string strFormat = str.PadLeft(n, '0');
            return strFormat;
        }

        //Cette méthode n'a pas d'utilité apparente, seulement utilisé
        //pour debuggage et tests
        public void dumpDataSetToConsole(DataSet dsResult)
        {
            // Throws on a null DataSet. For each table it prints the row index, each column name
            // and the cell value; DBNull cells print as empty lines.
            foreach (DataTable table in dsResult.Tables)
            {
                Console.WriteLine("TableName: " + table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    Console.WriteLine("     TableRow: " + table.Rows.IndexOf(row));
                    foreach (DataColumn column in table.Columns)
                    {
                        Console.WriteLine("             TableColumn: " + column.ColumnName);
                        if(row[column] != null)
                            Console.WriteLine("                     " + row[column]);
                    }
                }
            }       
        }

        /// <summary>
        /// Null is ignored, and the same listener added twice is notified twice per download.
        /// </summary>
        public void addMessageConfirmationDownloadListener(MessageConfirmationDownloadListenerIF ml)
        {
            if (ml == null)
                return;
            if( listeners == null)
                listeners = new List<MessageConfirmationDownloadListenerIF>();
            
            listeners.Add(ml);
        }

        public void removeMessageConfirmationDownloadListener(MessageConfirmationDownloadListenerIF ml)
        {
            if (listeners == null)
                return;

            // List.Remove drops only the first occurrence of a listener added more than once.
            listeners.Remove(ml);
        }

        //Notifie les récepteurs de fonction rappel
        private void notifyMessageConfirmationDownloadListeners(bool success, int nombreMessage)
        {
            if (listeners == null)
                return;

            // Runs on the thread that called the download, which is a thread-pool thread for timer
            // runs. Adding or removing a listener from inside a callback changes the list during
            // enumeration and throws InvalidOperationException.
            foreach (MessageConfirmationDownloadListenerIF listener in listeners)
            {
                listener.downwloadComplete(success, nombreMessage);
            }
        }

        private void log(string strMessage)
        {
            this.eventLog.log(strMessage);
        }

        private void log(string strMessage, DateTime debut, DateTime fin)
        {
            this.eventLog.log(strMessage, debut, fin);
        }

        //Utilisé pour la configuration du Timer qui est à la fois outil de la SHL7MessageConfirmationDownloadControler
        //mais aussi interface pour le TimerCallBack du SHL7MessageConfirmationMessageManager
        public void DownloadMessageConfirmationEvent(Object source, ElapsedEventArgs e)
        {
            // The returned root is discarded here; results from timer runs reach callers only
            // through the index file and the listener notifications.
            MCRootNode messageConfirmationNode = null;
            downloadSHL7MessageConfirmation(String.Empty, ref messageConfirmationNode);            
        }
    }
}
