/*
 * Wraps one HL7 message and its sender's details. It parses the message, validates it and runs
 * configured pipeline plugins over the text. It then builds an XML request from a per-type
 * template, sends it to a remote web service and archives the outcome in SQL Server through stored
 * procedures. InitMessage must run before any send method: it loads settings, captures the
 * credentials and creates the shared error collection. IsParsedMessage (or GetResultAsXml for a
 * type-dependent plugin) sets messageElement, which validation, MessageType, the XML builders and
 * RequeteExistante all read, so parsing must come first. Errors found along the way are kept as
 * XML in _Error, which IsValidMessage checks and ArchiveHL7Message stores.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

using System.Net.Security;


using ZALNEZA.TELNORIA.Symphonia;
using ZALNEZA.TELNORIA.Setting ;
using ZALNEZA.TELNORIA.Util;
using ZALNEZA.TELNORIA.Pipeline;
using SYMPHONIA3ENGINELib;

namespace SHL7Library
{
	/// <summary>
	/// Summary description for SHL7Message.
	/// </summary>
	[Serializable()]
	[Microsoft.XLANGs.BaseTypes.CustomFormatter(typeof(System.Runtime.Serialization.Formatters.Binary.BinaryFormatter))]
	public class SHL7Message
	{
		/// <summary>
		/// Fields keep their initial values here; settings, credentials and the error collection
		/// are loaded only later by InitMessage.
		/// </summary>
		public SHL7Message()
		{
		}

		/// <summary>
		/// GetResultAsXml overwrites this with the text each pipeline plugin hands back, so the
		/// saved and archived message is the text after all plugins ran.
		/// </summary>
		private string _HL7Msg = "";
		private string _IPClient = "";
		private string _Error = "";
		private string _UserName = "";
		/// <summary>
		/// Stored exactly as passed to SetPassword. GetPassword returns it through
		/// CrypthographyHelper.DecryptString, while SaveInMSMQ and ArchiveHL7Message send this
		/// stored form to the database.
		/// </summary>
		private string _Password = "";
		private string _PCFVersion = "";
		private string _RelaisVersion = "";
		/// <summary>
		/// Set by the caller and written by SaveInMSMQ; _MsmqOutDate is set to the current time by
		/// InitMessage.
		/// </summary>
		private DateTime _MsmqInDate;
		private DateTime _MsmqOutDate;
		/// <summary>
		/// Row key returned by SaveInMSMQ through its output parameter. SaveOutMSMQ and
		/// ArchiveHL7Message pass it back to address the same row, so it must be set (by SaveInMSMQ
		/// or SetID) before InitMessage.
		/// </summary>
		private int _ID;
        /// <summary>
        /// Fields marked NonSerialized are skipped by the binary formatter. After a round trip they
        /// hold null, zero or false rather than their initializers, so InitMessage must run again
        /// before they are used.
        /// </summary>
        [NonSerialized]
		private string TELNORIAWebService_URL = "";
        [NonSerialized]
		private string TELNORIAWebService_UserName = "";
        [NonSerialized]
		private string TELNORIAWebService_Password = "";
        [NonSerialized]
		private string SchemaMappingFolder = "";
        [NonSerialized]
        private System.Xml.XmlDocument SchemaMapping;
        
        /// <summary>
        /// Public and serialized. InitMessage and IsBanned both reload it from settings, while
        /// SaveInMSMQ and SaveOutMSMQ read the setting into a local variable of the same name.
        /// </summary>
        public String	ConnectionString = "";
        
        [NonSerialized]
		private string FunctoidFolder = "";
        [NonSerialized]
        private System.Xml.XmlDocument xmldictionnaryConfigFile;
        [NonSerialized]
        private System.Xml.XmlDocument FunctoidWorkingData;

        /// <summary>
        /// Created by InitMessage and never replaced elsewhere. The build and send methods append
        /// to it and then copy its whole XML into _Error, so errors pile up across calls on one
        /// instance.
        /// </summary>
        [NonSerialized]
        private Errors oErrors = null;

        [NonSerialized]
        private bool m_blnTraceEnable  = false ;
        /// <summary>
        /// Seconds that MessageType sleeps before returning the name of an ADTA21 or ADTA22
        /// message.
        /// </summary>
        [NonSerialized]
        private int m_ADT21Wait = 0 ;

        /// <summary>
        /// Parsed form of _HL7Msg; it is null until IsParsedMessage or GetResultAsXml assigns it.
        /// Methods that read it without a catch throw when it is null.
        /// </summary>
        [NonSerialized]
        MessageElement messageElement;
        
        public enum MessageStatus
		{
            Success = 1,
			Erreur_Message_Non_Valide = 2,
            Erreur_Message_Non_Reconnu = 3,
            Erreur_Message_Non_Parsable = 4,
            Erreur_Message_Non_Traite_Par_TELNORIA = 5,
            Erreur_Impossible_Contacter_TELNORIA = 6
		}
        /// <summary>
        /// Chooses which of the two event sources GetLog registers and opens; both sources write to
        /// the same custom log.
        /// </summary>
        private enum logType
        {
            application = 1,
            custom = 2
        }
        #region "Get/Set"
        public string GetMessage()
		{
			return _HL7Msg ; 
		}
		public void SetMessage(string HL7Msg)
		{
			_HL7Msg = HL7Msg;
		}
		public string GetIPClient()
		{
			return _IPClient ; 
		}
		public void SetIPClient(string IPClient)
		{
			_IPClient = IPClient;
		}
		public string GetError()
		{
			return _Error ; 
		}
		public void	SetError(string Error)
		{
			_Error    = Error;
		}
		public string GetUserName()
		{
			return _UserName ; 
		}
		public void SetUserName(string UserName)
		{
			_UserName = UserName;
		}
		public string GetPassword()
		{
			return CrypthographyHelper.DecryptString(_Password,"DECRYPTION_KEY_PLACEHOLDER");
		}
		public void SetPassword(string Password)
		{
			_Password = Password;
		}
		public string GetPCFVersion()
		{
			return _PCFVersion ; 
		}
		public void SetPCFVersion(string PCFVersion)
		{
			_PCFVersion = PCFVersion;
		}
		public string GetRelaisVersion()
		{
			return _RelaisVersion ; 
		}
		public void SetRelaisVersion(string RelaisVersion)
		{
			_RelaisVersion = RelaisVersion;
		}
		public DateTime GetMsmqInDate()
		{
			return _MsmqInDate ; 
		}
		public void SetMsmqInDate(DateTime MsmqInDate)
		{
			_MsmqInDate = MsmqInDate;
		}
		public DateTime GetMsmqOutDate()
		{
			return _MsmqOutDate ; 
		}
		public void SetMsmqOutDate(DateTime MsmqOutDate)
		{
			_MsmqOutDate = MsmqOutDate;
		}
        public int GetID()
		{
			return _ID ; 
		}
		public void SetID(int ID)
		{
			_ID = ID ;
		}
	    #endregion

		/// <summary>
		/// Order matters. The out date is stamped and SaveOutMSMQ runs first, using the current
		/// _ID, and that call can block for up to 30 seconds of retry sleeps. Settings are read
		/// next; AppSettingsReader throws if a key is missing. The credentials are copied from the
		/// getters at this point, so SetUserName and SetPassword must already have been called.
		/// </summary>
		public void InitMessage()
        {
			_MsmqOutDate = DateTime.Now;
			SaveOutMSMQ();
			AppSettingsReader appSettings = new AppSettingsReader();
            ConnectionString = (string)appSettings.GetValue("ConnectionString", typeof(string));
            // The comparison ignores case, so only a value of "true" in any casing enables
            // tracing; any other value turns it off.
            m_blnTraceEnable = (((string)appSettings.GetValue("TraceEnabled", typeof(string))).ToString().ToUpper() == "TRUE");
			// Convert.ToInt32 turns a null string into 0 but throws on text that is not an
			// integer.
			m_ADT21Wait = Convert.ToInt32((string)appSettings.GetValue("ADT21Wait", typeof(string)));
			TELNORIAWebService_URL = (string)appSettings.GetValue("TELNORIAWebService_URL", typeof(string));
			TELNORIAWebService_UserName = GetUserName();
			TELNORIAWebService_Password = GetPassword();
			SchemaMappingFolder = (string)appSettings.GetValue("SchemaMappingFolder", typeof(string));
            // The mapping document comes from a shared Current.Factory instance.
            // SchemaMappingFolder is used only to locate template files in BuildXMLData.
            this.SchemaMapping = SHL7Library.SchemaMapping.Current.Factory;
			FunctoidFolder = (string)appSettings.GetValue("FunctoidFolder", typeof(string));

            // A new collection on each call drops errors held from before, but _Error keeps
            // whatever XML was last stored.
            oErrors = new Errors();
		}

        /// <summary>
        /// Opens the application-source log only for the duration of the archive call and disposes
        /// it afterwards.
        /// </summary>
        public void ArchiveHL7Message(string TypeMessage, MessageStatus MessageStatutID, string DemandeServiceAsXml, string ConfirmationAsXml)
		{
            using (EventLog objEvent = GetLog(logType.application))
            {
                ArchiveHL7Message(objEvent, TypeMessage, MessageStatutID, DemandeServiceAsXml, ConfirmationAsXml);
            }
		}
        /// <summary>
        /// When TypeMessage is empty, the parsed message name is used instead, or "Unkown" if
        /// messageElement is null or its name cannot be read. The insert is attempted up to three
        /// times. After each failure the method logs the error and sleeps. After the third failure
        /// it logs a final entry and returns without throwing, so the caller never sees archive
        /// failures.
        /// </summary>
        public void ArchiveHL7Message(EventLog m_objEvent, string TypeMessage, MessageStatus MessageStatutID, string DemandeServiceAsXml, string ConfirmationAsXml)
        {
            if (TypeMessage == string.Empty)
            {
                try
                {
                    TypeMessage = messageElement.GetName();
                }
                catch (Exception e)
                {
                    TypeMessage = "Unkown";
                }
            }

            bool log = true;
            int i = 0;
            while (log && i < 3)
            {
                try
                {
                    using (SqlConnection sqlCn = new SqlConnection(ConnectionString))
                    {
                        sqlCn.Open();
                        SqlCommand sqlCmd = new SqlCommand("STP_ArchiveHL7Message", sqlCn);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        // DeriveParameters asks the server for the procedure's parameter list on
                        // every attempt. The names used below must match that list, or the indexer
                        // throws and the attempt counts as a failure.
                        SqlCommandBuilder.DeriveParameters(sqlCmd);

                        sqlCmd.Parameters["@ID"].Value = _ID;
                        sqlCmd.Parameters["@HL7Message"].Value = _HL7Msg;
                        sqlCmd.Parameters["@IPClient"].Value = _IPClient;
                        sqlCmd.Parameters["@UserName"].Value = _UserName;
                        sqlCmd.Parameters["@Password"].Value = _Password;
                        sqlCmd.Parameters["@MessageType"].Value = TypeMessage;
                        sqlCmd.Parameters["@MessageStatutID"].Value = MessageStatutID;
                        sqlCmd.Parameters["@PCFVersion"].Value = _PCFVersion;
                        sqlCmd.Parameters["@RelaisVersion"].Value = _RelaisVersion;
                        sqlCmd.Parameters["@MsmqInDate"].Value = _MsmqInDate;
                        sqlCmd.Parameters["@MsmqOutDate"].Value = _MsmqOutDate;
                        // Empty XML strings and an empty _Error leave the matching parameter
                        // without a value instead of sending an empty string.
                        if (DemandeServiceAsXml != string.Empty)
                        {
                            sqlCmd.Parameters["@DemandeServiceAsXml"].Value = DemandeServiceAsXml;
                        }
                        if (ConfirmationAsXml != string.Empty)
                        {
                            sqlCmd.Parameters["@ConfirmationAsXml"].Value = ConfirmationAsXml;
                        }
                        if (GetError() != string.Empty)
                        {
                            sqlCmd.Parameters["@ErrorDescription"].Value = GetError();
                        }
                        sqlCmd.ExecuteNonQuery();
                        // The loop ends only after ExecuteNonQuery has returned; a failure on any
                        // earlier line leaves log true.
                        log = false;
                    }
                }
                catch (Exception e)
                {
                    i++;
                    m_objEvent.WriteEntry("Erreur lors de l'archivage du message No :" + _ID.ToString() + ",Essaie No :" + i.ToString() + "," + e.Message, EventLogEntryType.Information);
                    // The delay grows with the attempt number: 5000 ms after the first failure,
                    // 10000 after the second and 15000 after the third, which is 30 seconds in
                    // total before giving up.
                    Thread.Sleep(5000 * i);
                    if (i == 3)
                    {
                        m_objEvent.WriteEntry("Erreur lors de l'archivage du message :" + e.Message, EventLogEntryType.Information);
                    }
                }
            }
        }

		/// <summary>
		/// Sends the message text and client IP to a procedure. Any failure is written to the log
		/// and swallowed, and nothing is returned to the caller.
		/// </summary>
		public void CheckBanie()
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                try
                {
                    using (SqlConnection sqlCn = new SqlConnection(ConnectionString))
                    {
                        sqlCn.Open();
                        SqlCommand sqlCmd = new SqlCommand("STP_Process_Banie", sqlCn);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        SqlCommandBuilder.DeriveParameters(sqlCmd);

                        sqlCmd.Parameters["@Message"].Value = _HL7Msg;
                        sqlCmd.Parameters["@IPClient"].Value = _IPClient;
                        sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors  du bannissement du client :" + e.Message, EventLogEntryType.Information);
                }
            }
		}

		/// <summary>
		/// The connection string is reread here, so this works before InitMessage. The procedure's
		/// first column is cast to bool. A null or non-boolean result throws, and that is caught
		/// like any other failure: every error path returns false.
		/// </summary>
		public bool IsBanned()
        {
            //get log in system
            using (EventLog objEvent = GetLog(logType.application))
            {
                try
                {
                    AppSettingsReader appSettings = new AppSettingsReader();
                    ConnectionString = (string)appSettings.GetValue("ConnectionString", typeof(string));
                    
                    using (SqlConnection sqlCn = new SqlConnection(ConnectionString))
                    {
                        sqlCn.Open();
                        SqlCommand sqlCmd = new SqlCommand("STP_Is_Banned", sqlCn);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        SqlCommandBuilder.DeriveParameters(sqlCmd);
                        sqlCmd.Parameters["@IPClient"].Value = _IPClient;
                        return (bool)sqlCmd.ExecuteScalar();
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors de la verification si le client est bannie :" + e.Message, EventLogEntryType.Information);
                    return false;
                }
            }
		}

		/// <summary>
		/// On success the parsed element is stored for the later steps. On failure it writes to the
		/// event log through the static WriteEntry with a source name and returns false, leaving
		/// messageElement as it was, which is null if no parse has succeeded yet.
		/// </summary>
		public bool IsParsedMessage()
		{
			try
			{
                messageElement = SHL7Factory.Current.Factory.Parse(_HL7Msg) ;
				return true ;
			}
            catch (Exception e)
			{
				EventLog.WriteEntry("TELNORIABiztalkLogEvent" , "Error Parsing Message :"+e.Message,EventLogEntryType.Information);
				return false ;
			}
		}

		/// <summary>
		/// Returns true only when the parsed message reports zero validation errors and _Error is
		/// empty. Errors recorded earlier, for example by path lookups in BuildXMLData or by a
		/// caller storing pipeline output with SetError, therefore make a structurally valid
		/// message invalid. An exception, including a null messageElement, also gives false.
		/// </summary>
		public bool IsValidMessage()
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                // With tracing on, the accumulated error XML is logged before validation runs.
                if (m_blnTraceEnable)
                {
                    objEvent.WriteEntry("All Pipeline Error :" + GetError(), EventLogEntryType.Information);
                }

                try
                {
                    IValidationErrorList validationError = messageElement.Validate();
                    if (validationError.Count == 0)
                    {
                        if (GetError() == string.Empty)
                        {
                            validationError = null;
                            return true;
                        }
                        else
                        {
                            validationError = null;
                            return false;
                        }
                    }
                    else
                    {
                        validationError = null;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur Validatation Message :" + e.Message, EventLogEntryType.Information);
                    return false;
                }
            }
		}
		
		/// <summary>
		/// Blocks the calling thread for ADTA21 and ADTA22 messages: with ADT21Wait set to 3 it
		/// sleeps 3000 ms before returning the name. Other names return at once. messageElement
		/// must be set.
		/// </summary>
		public string MessageType()
		{
			if ((messageElement.GetName() == "ADTA21")||(messageElement.GetName() == "ADTA22"))
			{
				Thread.Sleep(1000 * m_ADT21Wait);
			}
			return messageElement.GetName();
		}

        /// <summary>
        /// Runs each component listed in the shared dictionary document in order. For each active
        /// one it creates the plugin by reflection, wires the optional interfaces and calls
        /// ExecPipeline with the message and result by reference. It returns the error XML of the
        /// first plugin that throws Errors. Otherwise it returns "&lt;Errors /&gt;", even if
        /// plugins wrote something into resultAsXml. Exceptions other than Errors propagate, and
        /// the custom log is disposed in the finally block either way.
        /// </summary>
        public string GetResultAsXml()
        {

            string strResult = "<Errors />";
            AppSettingsReader appSettings = new AppSettingsReader();
            string sPlugin;
            string sPluginAssembly;
            string sPluginType;
            bool blnValidation;
            bool blnNoDependant;
            string sPluginSettingFilePath;
            ISetting setting;
            // This one collection is handed to every plugin that implements IErrors, so plugins
            // can add to a shared list.
            Errors errors = new Errors();
            string sHl7Msg;
            string sDictionnaryConfigFilePath;
            ITracing et;
            ISymphoniaFactory esff;
            Object cPipeline;
            IPipelineElement ppp;
            EventLog m_objEvent = GetLog(logType.custom);
            string resultAsXml = "";

            try
            {
                sHl7Msg = _HL7Msg;
                sDictionnaryConfigFilePath = (string)appSettings.GetValue("dictionnaryConfigFile", typeof(string));

                xmldictionnaryConfigFile = DictionnaryConfig.Current.Factory;

                foreach(XmlNode  TELNORIAConfig in xmldictionnaryConfigFile.SelectNodes("NewDataSet/Configuration_Composante"))
                {
                    sPlugin = TELNORIAConfig.SelectSingleNode("NomLogique").InnerText;
                    sPluginAssembly = TELNORIAConfig.SelectSingleNode("Assembly").InnerText;
                    sPluginType = TELNORIAConfig.SelectSingleNode("Class").InnerText;
                    blnValidation = (TELNORIAConfig.SelectSingleNode("Active_Validation").InnerText.ToUpper() == "TRUE");
                    // For a type-dependent component, the message is parsed here (replacing
                    // messageElement). Its uppercased name then selects a Configuration_ADT row
                    // with the same NomLogique and ADTType: a component "X" with an ADTA01 message
                    // reads Configuration_ADT[NomLogique = 'X' and ADTType = 'ADTA01']. If no row
                    // matches, SelectSingleNode returns null and the NullReferenceException leaves
                    // the method.
                    blnNoDependant = (TELNORIAConfig.SelectSingleNode("ADT_Config_Dependence").InnerText.ToUpper() == "TRUE");
                    sPluginSettingFilePath = "";
                    if (blnNoDependant)
                    {
                        messageElement = SHL7Factory.Current.Factory.Parse(_HL7Msg);
                        string sADTType = messageElement.GetName().ToUpper();
                        sPluginSettingFilePath = xmldictionnaryConfigFile.SelectSingleNode("NewDataSet/Configuration_ADT[NomLogique = '"+sPlugin+"' and ADTType = '"+sADTType+"']/Emplacement_config").InnerText;
                    }
                    else
                    {
                        sPluginSettingFilePath = TELNORIAConfig.SelectSingleNode("Emplacement_config").InnerText;
                    }

                    // Inactive components are not instantiated, but their settings path has
                    // already been looked up above, so a missing configuration row still throws
                    // for them.
                    if (blnValidation)
                    {
                        
                        try
                        {
                            // A failure to create the plugin surfaces as Errors and ends
                            // processing at once with that error as XML; later components do not
                            // run.
                            cPipeline = ReflectionHelper.CreateInstance(sPluginAssembly, sPluginType);
                        }
                        catch (Errors e)
                        {
                            errors = e;
                            resultAsXml = Errors.GetErrorAsXml(errors);
                            return resultAsXml;
                        }

                        // Each capability is optional and is detected by full interface name.
                        // Settings are loaded from the path chosen above before execution. The
                        // custom log handed to ITracing is disposed when this method returns.
                        if (ReflectionHelper.HasInterface(cPipeline.GetType(), "ZALNEZA.TELNORIA.Util.IErrors"))
                        {
                            IErrors sErrors = (IErrors)cPipeline;
                            sErrors.ErrorsObject = errors;
                        }

                        if (ReflectionHelper.HasInterface(cPipeline.GetType(), "ZALNEZA.TELNORIA.Setting.ISetting"))
                        {
                            setting = (ISetting)cPipeline;
                            setting.Setting.Depersist(sPluginSettingFilePath);
                        }

                        if (ReflectionHelper.HasInterface(cPipeline.GetType(), "ZALNEZA.TELNORIA.Util.ITracing"))
                        {
                            et = (ITracing)cPipeline;
                            et.EventObject = m_objEvent;
                        }

                        if (ReflectionHelper.HasInterface(cPipeline.GetType(), "ZALNEZA.TELNORIA.Symphonia.ISymphoniaFactory"))
                        {
                            esff = (ISymphoniaFactory)cPipeline;
                            // The message factory is handed over only when the shared instance
                            // exists; otherwise the plugin's FactoryObject is left untouched.
                            if (SHL7Factory.Current.Factory != null)
                                esff.FactoryObject = (MessageFactory)SHL7Factory.Current.Factory;
                        }

                        // This cast has no interface check, so a configured class that does not
                        // implement IPipelineElement throws InvalidCastException, which the Errors
                        // catch below does not handle.
                        ppp = (IPipelineElement)cPipeline;

                        try
                        {
                            ppp.ExecPipeline(ref sHl7Msg, ref resultAsXml);
                            // The possibly rewritten text is kept so the next component, and later
                            // saving and archiving, see it.
                            _HL7Msg = sHl7Msg;
                        }
                        catch (Errors e)
                        {
                            errors = e;
                            resultAsXml = Errors.GetErrorAsXml(errors);
                            return resultAsXml;
                        }
                    }
                }
                return strResult;
            }
            finally
            {
                if (m_objEvent != null) ((IDisposable)m_objEvent).Dispose();
            }


        }

		public void SaveInMSMQ()
        {
            //get log in system
            using (EventLog objEvent = GetLog(logType.custom))
            {
                AppSettingsReader appSettings;
                string ConnectionString;

                try
                {
                    _ID = 0;
                    appSettings = new AppSettingsReader();
                    ConnectionString = (string)appSettings.GetValue("ConnectionString", typeof(string));

                    using (SqlConnection sqlCn = new SqlConnection(ConnectionString))
                    {
                        sqlCn.Open();
                        SqlCommand sqlCmd = new SqlCommand("STP_MSMQInSaveHL7Message", sqlCn);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        SqlCommandBuilder.DeriveParameters(sqlCmd);

                        sqlCmd.Parameters["@ID"].Direction = ParameterDirection.Output;
                        sqlCmd.Parameters["@HL7Message"].Value = _HL7Msg;
                        sqlCmd.Parameters["@userName"].Value = _UserName;
                        sqlCmd.Parameters["@IPClient"].Value = _IPClient;
                        sqlCmd.Parameters["@Password"].Value = _Password;
                        sqlCmd.Parameters["@PCFVersion"].Value = _PCFVersion;
                        sqlCmd.Parameters["@RelaisVersion"].Value = _RelaisVersion;
                        sqlCmd.Parameters["@MsmqInDate"].Value = _MsmqInDate;
                        sqlCmd.ExecuteNonQuery();
                        _ID = Convert.ToInt32(sqlCmd.Parameters["@ID"].Value);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors de l'archivage du message MSMQ In" + e.Message, EventLogEntryType.Information);
                }
            }
		}

		/// <summary>
		/// Writes _MsmqOutDate to the row identified by _ID, with the same three-attempt,
		/// 5/10/15-second retry as ArchiveHL7Message. After the last failure it logs and returns
		/// without throwing. InitMessage calls it before anything else.
		/// </summary>
		public void SaveOutMSMQ()
		{
			//get log in system
            using (EventLog objEvent = GetLog(logType.application))
            {
                AppSettingsReader appSettings;
                string ConnectionString;
                bool log = true;
                int i = 0;

                while (log && i < 3)
                {
                    try
                    {
                        appSettings = new AppSettingsReader();
                        ConnectionString = (string)appSettings.GetValue("ConnectionString", typeof(string));
                        using (SqlConnection sqlCn = new SqlConnection(ConnectionString))
                        {
                            sqlCn.Open();
                            SqlCommand sqlCmd = new SqlCommand("STP_MSMQOutSaveHL7Message", sqlCn);
                            sqlCmd.CommandType = CommandType.StoredProcedure;
                            SqlCommandBuilder.DeriveParameters(sqlCmd);

                            sqlCmd.Parameters["@ID"].Value = _ID;
                            sqlCmd.Parameters["@MsmqOutDate"].Value = _MsmqOutDate;
                            sqlCmd.ExecuteNonQuery();
                            log = false;
                        }

                    }
                    catch (Exception e)
                    {
                        i++;
                        objEvent.WriteEntry("Erreur lors de l'archivage du message No :" + _ID.ToString() + " MSMQ Out, Essaie No :" + i.ToString() + "," + e.Message, EventLogEntryType.Information);
                        Thread.Sleep(5000 * i);
                        if (i == 3)
                        {
                            objEvent.WriteEntry("Erreur lors de l'archivage du message MSMQ Out" + e.Message, EventLogEntryType.Information);
                        }
                    }
                }
            }
		}

	    /// <summary>
	    /// Makes sure the chosen source exists, creating it in the custom log when absent. It then
	    /// returns a new EventLog bound to the local host name. Every caller owns the returned
	    /// object and disposes it.
	    /// </summary>
	    private EventLog GetLog(logType lgType)
		{
			if (lgType == logType.application)
			{
                // create event logger and indicate the source
                //make sure the log exist
                if (!EventLog.SourceExists("sOrchestration-TELNORIA"))
                {
                    // Registering a source needs administrative rights the first time. Both
                    // sources write to the same TELNORIA log on the local machine.
                    EventLog.CreateEventSource("sOrchestration-TELNORIA", "TELNORIA");
                }
                return new EventLog("TELNORIA", Dns.GetHostName(), "sOrchestration-TELNORIA");
			}
			else 
			{
                //make sure the log exist
                if (!EventLog.SourceExists("sRelaisWebService-TELNORIA"))
                {
                    EventLog.CreateEventSource("sRelaisWebService-TELNORIA", "TELNORIA");
                }
                return new EventLog("TELNORIA", Dns.GetHostName(), "sRelaisWebService-TELNORIA");
			} 
		}
        /// <summary>
        /// Looks up the MessagesType entry whose name attribute equals MessageType and reads four
        /// attributes; a missing one throws. It loads the template at SchemaMappingFolder plus the
        /// schema value plus ".xml", so schema "A01" gives A01.xml in that folder. Steps then run
        /// in a fixed order: add functoid data, expand repeats, fill values, evaluate functoids,
        /// trim empties, optionally set the namespace. Failures are logged, added to oErrors,
        /// stored in _Error and rethrown, and the send methods archive that as a contact failure.
        /// </summary>
        private string BuildXMLData(EventLog m_objEvent, string MessageType, bool bAddxmlnsXSD)
        {
            string strSchemaFilePath = "";
            try
            {
                strSchemaFilePath = SchemaMapping.SelectSingleNode("//MessagesType[@name = '" + MessageType + "']/@schema").InnerText + ".xml";
                strSchemaFilePath = Path.Combine(SchemaMappingFolder, strSchemaFilePath);
                bool HL7PATHRaiseError = (SchemaMapping.SelectSingleNode("//MessagesType[@name = '" + MessageType + "']/@HL7PATHRaiseError").InnerText.ToUpper() == "TRUE");
                bool bRemoveEmptyElement = (SchemaMapping.SelectSingleNode("//MessagesType[@name = '" + MessageType + "']/@RemoveEmptyElement").InnerText.ToUpper() == "TRUE");
                string XSD = SchemaMapping.SelectSingleNode("//MessagesType[@name = '" + MessageType + "']/@XSD").InnerText;
                XmlDocument XmlData = XMLFiles.GetXmlFile(strSchemaFilePath);
                AddFunctoidWorkingData(XmlData);
                // Repeating groups must be expanded before values are filled, because each copy's
                // paths carry a concrete index instead of "[*]" and CleanIteration turns the
                // remaining ones into "[0]".
                IterateDemandeService(XmlData);
                RecursiveBuildXMLData(m_objEvent, HL7PATHRaiseError, MessageType, XmlData.SelectSingleNode("."));
                // Functoids run only after every path has been replaced by its value, so their
                // transforms read resolved data.
                EvaluateFunctoid(m_objEvent, XmlData);
                RemoveEmptyElement(XmlData, bRemoveEmptyElement);
                string sFulldatasheet = XmlData.DocumentElement.OuterXml;
                if (bAddxmlnsXSD)
                {
                    XmlData = null;
                    return AddxmlnsXSD(sFulldatasheet, XSD);
                }
                else
                {
                    XmlData = null;
                    GC.Collect();
                    return sFulldatasheet;
                }
            }
            catch (Exception e)
            {
                m_objEvent.WriteEntry("Erreur lors de la construction du schema :" + strSchemaFilePath + "-->" + e.Message, EventLogEntryType.Information);
                oErrors.AddError(-1, "Erreur lors de la construction du schema " + strSchemaFilePath + "-->" + e.Message, Error.ErrorLevel.errError, ToString());
                SetError(Errors.GetErrorAsXml(oErrors));
                throw e;
            }
        }
        /// <summary>
        /// Walks the template depth-first. Every text node that has no children and is not empty is
        /// taken as a path expression and replaced by its resolved value. Attributes are not part
        /// of ChildNodes, so attribute values are left as written.
        /// </summary>
        private void RecursiveBuildXMLData(EventLog m_objEvent, bool HL7PATHRaiseError, string MessageType, XmlNode Parent)
		{
			foreach (XmlNode Child in Parent.ChildNodes ) 
			{
				if (Child.ChildNodes.Count >=1 ) 
				{
					RecursiveBuildXMLData(m_objEvent, HL7PATHRaiseError, MessageType, Child) ;
				} 
				else 
				{
					if (Child.NodeType == XmlNodeType.Text)
					{
						string tmpString =  Child.InnerText;
						if (tmpString != "") 
						{
							Child.InnerText = ParseHL7Path(m_objEvent, HL7PATHRaiseError, tmpString);
						}
					}
				}

			}
		}
		/// <summary>
		/// Returns the value at the path, or "" when the value is null or the lookup throws. On a
		/// failed lookup it logs only when tracing is on. It records a debug-level error, and
		/// rewrites _Error, only when HL7PATHRaiseError is set, which then makes a later
		/// IsValidMessage return false.
		/// </summary>
		private string GetValueFromHL7Message(EventLog m_objEvent, bool HL7PATHRaiseError, string HL7Path) 
		{
            string sResult = "";
			try 
			{
				sResult = messageElement.GetElementAt(HL7Path).GetValue();
				if (sResult == null) 
				{
					sResult = "";
				}
			} 
			catch (Exception e) 
			{
                if (m_blnTraceEnable)
                {
                    m_objEvent.WriteEntry("Erreur lors de la lecture d'un element HL7, Element :" + HL7Path + ":" + e.Message, EventLogEntryType.Information);
                }
				if (HL7PATHRaiseError)
				{
                    oErrors.AddError(-1, "Erreur lors de la lecture d'un element HL7, Element :" + HL7Path + ":" + e.Message, Error.ErrorLevel.errDebug, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
				}
			}        
			return sResult;
		}
		/// <summary>
		/// Alternatives are separated by '%' and tried in order; the first whose result is not
		/// blank wins. Each alternative is split on '|', and its parts are appended one after
		/// another. A part contributes only if it carries a type marker at a position after 0, so a
		/// part with no marker, or one starting with it, adds nothing. With "A [xs:string]%B
		/// [xs:string]" and an empty A, the first result is " ", which is blank, so B is used. A
		/// thrown error is logged and the partial result is returned.
		/// </summary>
		private string ParseHL7Path(EventLog m_objEvent, bool HL7PATHRaiseError, string HL7Path) 
		{
            string sPath = HL7Path;
            string[] spaths = sPath.Split('%');
            string sResult = "";

            try
            {

                for (int i = 0; i < spaths.Length; i++)
                {
                    string sPathI = spaths[i];
                    string[] spathsI = sPathI.Split('|');
                    sResult = "";

                    for (int j = 0; j < spathsI.Length; j++)
                    {
                        string sPathIJ = spathsI[j];
                        string sTmp = "";

                        if (sPathIJ.IndexOf("[xs:string]") > 0)
                        {
                            sPathIJ = sPathIJ.Replace("[xs:string]", "").Trim(); ;

                            // String values get a trailing space so consecutive parts stay
                            // separated; the final TrimEnd removes the last one.
                            sResult += GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ) + " ";
                        }

                        // Builds year-month-day with the month and day padded to two digits: 2020,
                        // 3 and 7 give "2020-03-07". The result must be exactly 10 characters, so
                        // an empty year gives "-00-00" (6 characters) and is dropped to "". No
                        // trailing space is added for this type.
                        if (sPathIJ.IndexOf("[xs:date]") > 0)
                        {
                            sPathIJ = sPathIJ.Replace("[xs:date]", "").Trim();
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Year") + "-";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Month").PadLeft(2, '0') + "-";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Day").PadLeft(2, '0');
                            if (sTmp.Length != 10)
                            {
                                sTmp = "";
                            }
                            sResult += sTmp;
                        }

                        if (sPathIJ.IndexOf("[xs:dateTime]") > 0)
                        {
                            sPathIJ = sPathIJ.Replace("[xs:dateTime]", "").Trim();
                            string sOffset = GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/GmtOffset");
                            // When the offset is empty, "05:00" is used. The offset always follows
                            // a '-' sign. Year 2021, month 1, day 2, time 3:4:5 and 6 ms give
                            // "2021-01-02T03:04:05.006-05:00 ". Only the part before 'T' is
                            // length-checked; an empty year blanks the whole value.
                            if (sOffset == "")
                            {
                                sOffset = "05:00";
                            }
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Year") + "-";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Month").PadLeft(2, '0') + "-";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Day").PadLeft(2, '0') + "T";

                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Hours").PadLeft(2, '0') + ":";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Minutes").PadLeft(2, '0') + ":";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Seconds").PadLeft(2, '0') + ".";
                            sTmp = sTmp + GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ + "/Time/Millis").PadLeft(3, '0') + "-" + sOffset + " ";
                            string[] sTmpPath = sTmp.Split('T');
                            if (sTmpPath[0].Length != 10)
                            {
                                sTmp = "";
                            }
                            sResult += sTmp;
                        }


                        // Empty, "0", "N", "NON" and "FALSE" (in any case) become "false"; every
                        // other value, such as "1" or "Y", becomes "true". A field absent from the
                        // message therefore yields "false" rather than nothing.
                        if (sPathIJ.IndexOf("[xs:boolean]") > 0)
                        {
                            sPathIJ = sPathIJ.Replace("[xs:boolean]", "").Trim();
                            string sValue = GetValueFromHL7Message(m_objEvent, HL7PATHRaiseError, sPathIJ);

                            if ((sValue == "") || (sValue == "0") || (sValue.ToUpper() == "N") || (sValue.ToUpper() == "NON") || (sValue.ToUpper() == "FALSE"))
                            {
                                sResult += "false ";
                            }
                            else
                            {
                                sResult += "true ";
                            }
                        }
                    }

                    // Reaching a non-blank result stops the search, so later alternatives are
                    // never read.
                    if (sResult.Trim() != "")
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                m_objEvent.WriteEntry("Erreur Parsing HL7Path :" + HL7Path + ":" + e.Message, EventLogEntryType.Warning);
            }
			return sResult.TrimEnd();
		}
		/// <summary>
		/// Reads the three codes from the given XML into the ref arguments. A missing node throws a
		/// NullReferenceException, which is logged and rethrown, so the caller must handle it.
		/// </summary>
		private void DemandeInfo(EventLog m_objEvent, string v_strXMLData, ref string v_strCodeEtablissement,
			ref string v_strCodeInstallation, ref string v_strReqInterne) 
		{
			try 
			{
				XmlDocument XmlDocument = new XmlDocument();
				XmlDocument.LoadXml (v_strXMLData);
				v_strCodeEtablissement = XmlDocument.SelectSingleNode("//cCode_etablissement").InnerText ; 
				v_strCodeInstallation = XmlDocument.SelectSingleNode("//cCode_installation").InnerText ; 
				v_strReqInterne = XmlDocument.SelectSingleNode("//cReq_interne").InnerText ; 
			} 
			catch (Exception e) 
			{
                m_objEvent.WriteEntry("Erreur lors de l'operation Demande Info :" + e.Message, EventLogEntryType.Warning);
				throw e ;
			}
		}
		/// <summary>
		/// Renaming "xmlns" before loading removes any default namespace, so the unprefixed
		/// //cCode_erreur query can still match. Prefixing "0" makes an empty code read as 0.
		/// "1002" becomes 1002, which is 1000 or more, so the result is true. "" gives 0 and false.
		/// Unparsable XML, a missing node or a non-numeric code throws and is caught as true.
		/// </summary>
		private bool IsErrorInTelnoriaConfirmation(EventLog m_objEvent, string ConfirmationAsXml) 
		{

			XmlDocument XmlDocument = new XmlDocument();

			try 
			{
                ConfirmationAsXml = ConfirmationAsXml.Replace("xmlns", "xxxx");
                XmlDocument.LoadXml(ConfirmationAsXml);
                ConfirmationAsXml = XmlDocument.DocumentElement.OuterXml.Replace("xxxx", "xmlns");

				if (Convert.ToInt32("0"+XmlDocument.SelectSingleNode("//cCode_erreur").InnerText) >= 1000) 
                {
                    XmlDocument = null;
					return true ; 
				} 
				else
				{
                    XmlDocument = null;
					return false; 
				}
			} 
			catch (Exception e) 
			{
                m_objEvent.WriteEntry("Erreur lors de Check Telnoria Confirmation :" + e.Message, EventLogEntryType.Warning);
				XmlDocument = null;
				return true ;
			}
	
		}
		/// <summary>
		/// Number of repetitions at the path, or 0 when the lookup throws, which includes a null
		/// messageElement.
		/// </summary>
		private int GetIterationCount(string HL7IterationPath)
		{
			int iCount ;
			try 
			{
				iCount = messageElement.GetElementAt(HL7IterationPath).GetElementCount();
			}
			catch 
			{
				iCount = 0; 
			}
			return iCount ;
		}
		
		/// <summary>
		/// Template elements carrying minOccurs '1' or '0' must also carry HL7IterationPath, or
		/// reading it throws. For n repetitions, copies numbered n-1 down to 1 are each inserted
		/// right after the original, which gives the order original, 1, ..., n-1; for n = 3 that is
		/// original, 1, 2. The original keeps "[*]", later read as "[0]". minOccurs '1' elements
		/// stay even when n is 0, while minOccurs '0' elements are removed. If neither marker
		/// exists, nothing runs, CleanIteration included.
		/// </summary>
		private void IterateDemandeService(XmlDocument XmlDocument) 
		{

			if ((XmlDocument.SelectSingleNode("//*[@minOccurs = '1']") == null) && (XmlDocument.SelectSingleNode("//*[@minOccurs = '0']") == null)) {
			} 
			else 
			{
				foreach (XmlNode Node in XmlDocument.SelectNodes("//*[@minOccurs = '1']")) 
				{
					string HL7IterationPath = Node.Attributes["HL7IterationPath"].Value;
					int HL7IterationPathCount = GetIterationCount(HL7IterationPath);
					for (int i = HL7IterationPathCount-1 ; i >= 1 ; i--) 
					{
						InsertNode(XmlDocument, Node, i, HL7IterationPath);
					}
				}

                foreach (XmlNode Node in XmlDocument.SelectNodes("//*[@minOccurs = '0']"))
				{
					string HL7IterationPath = Node.Attributes["HL7IterationPath"].Value;
					int HL7IterationPathCount = GetIterationCount(HL7IterationPath);
					if (HL7IterationPathCount == 0) 
					{
						XmlNode ParentNode = Node.ParentNode;
						ParentNode.RemoveChild(Node);
					} 
					else 
					{
						for (int i = HL7IterationPathCount-1 ; i >= 1 ; i--) 
						{
							InsertNode(XmlDocument, Node, i, HL7IterationPath);
						}
					}
					
				}
				CleanIteration(XmlDocument);
			}
		}
		/// <summary>
		/// Deep-copies the node, rewrites the index in its children, and places the copy directly
		/// after the original node, not after earlier copies.
		/// </summary>
		private void InsertNode(XmlDocument XmlDoc, XmlNode Node, int Index, string HL7IterationPath)
		{
			XmlNode SiblingNode = Node.CloneNode(true);
			SetIteration(SiblingNode, Index, HL7IterationPath);
			XmlNode ParentNode = Node.ParentNode;
			XmlNode NextSibling = Node ;
			ParentNode.InsertAfter(SiblingNode , NextSibling);
		}

		/// <summary>
		/// Only direct children are rewritten: "PID/X[*]/Y" with index 2 becomes "PID/X[2]/Y".
		/// Assigning InnerText replaces a child's whole content with one text node, so a child that
		/// holds nested elements is reduced to their joined text.
		/// </summary>
		private void SetIteration(XmlNode Node, int Index, string HL7IterationPath) 
		{
			foreach (XmlNode ChildrenNodes in Node.ChildNodes) 
			{
				ChildrenNodes.InnerText = ChildrenNodes.SelectSingleNode(".").InnerText.Replace("[*]" , "[" + Index + "]");
			}
		}

		/// <summary>
		/// Serializes the document and, while any tag still holds a minOccurs, HL7IterationPath or
		/// xsi attribute (optionally with a ':' suffix), strips those name="value" pairs from that
		/// tag. Every "[*]" left anywhere becomes "[0]". Resetting InnerXml reparses the document,
		/// so node references taken before this call no longer belong to it.
		/// </summary>
		private void CleanIteration(XmlDocument  XmlDocument) 
		{
			string strData = XmlDocument.InnerXml;
			Regex BlankAttribValuePattern = new Regex(@"<[^>]*((minOccurs(:\w+)?)|(HL7IterationPath(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")[^>]*>");
			Regex ValueOnlyPattern = new Regex(@"((minOccurs(:\w+)?)|(HL7IterationPath(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")");
			Match match = BlankAttribValuePattern.Match(strData);
			while(match.Success)
			{
				strData = strData.Replace(match.Value,ValueOnlyPattern.Replace(match.Value, ""));
				match = BlankAttribValuePattern.Match(strData);
			}
			XmlDocument.InnerXml = strData.Replace(@"[*]","[0]");
		}

		/// <summary>
		/// Leaves whose text is exactly '' or "" are emptied, so values resolved as two quotes
		/// count as empty for the nillable removal that follows.
		/// </summary>
		private void NullEvaluation(XmlDocument XmlData, XmlNode Parent) 
		{
			foreach (XmlNode Child in Parent.ChildNodes ) 
			{
				if (Child.ChildNodes.Count >=1 ) 
				{
					NullEvaluation(XmlData, Child) ;
				} 
				else 
				{
					if ((Child.NodeType == XmlNodeType.Text )||
                        ((Child.NodeType == XmlNodeType.Element) && ( Child.InnerText == "")))
					{
						string tmpString =  Child.InnerText;
						if ((tmpString == "''") || (tmpString == "\"\"") )
						{
							Child.InnerText = "" ;
						}
					}
				}

			}
		}

		/// <summary>
		/// With the flag off, only the nillable and xsi attributes are stripped. With it on,
		/// quoted-empty values are cleared first. Then every element with no child nodes and
		/// nillable='true' is removed, last in document order first. A parent left empty is also
		/// removed only when it is named Telephones. Whitespace counts as a child node, so such
		/// elements stay.
		/// </summary>
		private void RemoveEmptyElement(XmlDocument XmlData, bool bRemoveEmptyElement)
		{
			if (bRemoveEmptyElement == false) 
			{
				CleanNillable(XmlData) ;
			} 
			else 
			{
				XmlNode XmlData_ = XmlData.DocumentElement.SelectSingleNode(".");
				NullEvaluation(XmlData, XmlData_ );
				XmlNodeList  nodelst = XmlData.SelectNodes("//*[not(node()) and @nillable='true']");
				for (int i = nodelst.Count-1 ; i >-1 ; i--) 
				{
					XmlNode Node = nodelst[i];
					XmlNode ParentNode = Node.ParentNode;
					Node.ParentNode.RemoveChild(Node);
                    try
                    {
                        if (ParentNode.ChildNodes.Count == 0 && ParentNode.Name == "Telephones")
                        {
                            ParentNode.ParentNode.RemoveChild(ParentNode);
                        }
                    }
                    catch { }
				}
				nodelst = null;
				CleanNillable(XmlData) ;
			}
		}
		/// <summary>
		/// Same repeated regex stripping as CleanIteration, here for nillable and xsi attributes.
		/// The document is reparsed from the edited text.
		/// </summary>
		private void CleanNillable(XmlDocument  XmlData) 
		{
			string strData = XmlData.InnerXml;
			Regex BlankAttribValuePattern = new Regex(@"<[^>]*((nillable(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")[^>]*>");
			Regex ValueOnlyPattern = new Regex(@"((nillable(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")");
			Match match = BlankAttribValuePattern.Match(strData);
			while(match.Success)
			{
				strData = strData.Replace(match.Value,ValueOnlyPattern.Replace(match.Value, ""));
				match = BlankAttribValuePattern.Match(strData);
			}
			XmlData.InnerXml = strData;
		}

		/// <summary>
		/// Works on the text only: every empty default namespace declaration is dropped when XSD is
		/// empty, or replaced by the XSD value, so XSD "urn:a" yields xmlns="urn:a".
		/// </summary>
		private string AddxmlnsXSD(string XmlData, string XSD)
		{
			if (XSD == "") 
			{
				XmlData = XmlData.Replace(@"xmlns=""""" ,"") ; 
			}
			else 
			{
				XmlData = XmlData.Replace(@"xmlns=""""" ,@"xmlns=""" + XSD + @"""" ) ; 
			}
			return XmlData;
		}

		/// <summary>
		/// Each element with a functoid attribute, in document order, gets a running count written
		/// to the working data's Index attribute before its transform runs, so the transform knows
		/// which occurrence it serves. The count restarts at 1 when functoidindex changes. It goes
		/// up when the name is found by substring search in the remembered names. Nodes (Calc,1),
		/// (Calc,1), (Fmt,2) get counts 1, 2, 1. Each element's content is replaced by the
		/// transform's result; the working data and functoid attributes are then removed.
		/// </summary>
		private void EvaluateFunctoid(EventLog m_objEvent, XmlDocument  XmlData) 
		{
			if (XmlData.SelectNodes("//*[@functoid]") == null) 
			{
			} 
			else 
			{
				string tempFunctoidIndex = "";
				string tempFunctoidName = ""; 
				int iCount = 1 ;

				foreach (XmlNode Node in XmlData.SelectNodes("//*[@functoid]")) 
				{
					string FunctoidName = Node.SelectSingleNode("@functoid").InnerText;
					string FunctoidIndex = Node.SelectSingleNode("@functoidindex").InnerText;
					if (FunctoidIndex != tempFunctoidIndex) 
					{
						iCount = 1; 
						tempFunctoidIndex = FunctoidIndex;
					}
					if (tempFunctoidName.IndexOf(FunctoidName) >= 0) 
					{
						iCount++ ; 
						tempFunctoidName = FunctoidName;
					} 
					else 
					{
						tempFunctoidName = tempFunctoidName + "," + FunctoidName;
					}
					XmlData.SelectSingleNode("//Functoids/@Index").InnerText = iCount.ToString() ;
					string strResult = ExecuteFunctoid(m_objEvent, XmlData, FunctoidName);
					Node.InnerText = strResult ;
				}
			}
			RemoveFunctoidWorkingData(XmlData);
			CleanFunctoid(XmlData);
		}

		/// <summary>
		/// Applies FunctoidFolder plus the name plus ".xslt" (Calc gives Calc.xslt) to the whole
		/// document, working data included, and returns the text of the first Result element in the
		/// output. Any failure, such as a missing file or no Result element, is logged as a warning
		/// and returns "".
		/// </summary>
		private string ExecuteFunctoid(EventLog m_objEvent, XmlDocument  XmlData, string FunctoidName) 
		{
			try 
			{
                XslTransform myXslTransform = XSLFiles.GetXslFile(Path.Combine(FunctoidFolder, FunctoidName) + ".xslt");

                using (Stream str = new MemoryStream())
                {
                    using (XmlTextWriter xtw = new XmlTextWriter(str, null))
                    {
                        myXslTransform.Transform(XmlData, null, xtw);
                        xtw.Flush();
                        str.Position = 0;

                        XmlDocument dataDocument = new XmlDocument();
                        using (StreamReader strRd = new StreamReader(str))
                        {
                            dataDocument.LoadXml(strRd.ReadToEnd());
                        }

                        string strResult = dataDocument.SelectSingleNode("//Result").InnerText;

                        dataDocument = null;

                        return strResult;
                    }
                }
			} 
			catch (Exception e) 
			{
				m_objEvent.WriteEntry("Erreur lors de l'Execution du Functoid :"+e.Message, EventLogEntryType.Warning);
				return "" ;
			}
		}

		/// <summary>
		/// A deep copy of the shared Functoids element is imported and appended to the template's
		/// root, so transforms can read it while the shared document stays unchanged.
		/// </summary>
		private void AddFunctoidWorkingData(XmlDocument  XmlData) 
		{
            FunctoidWorkingData = SHL7Library.FunctoidWorkingData.Current.Factory;
            XmlNode Functoids = FunctoidWorkingData.SelectSingleNode("//Functoids").CloneNode(true);
			XmlData.DocumentElement.AppendChild(XmlData.ImportNode(Functoids, true));
			Functoids = null;
		}
		/// <summary>
		/// Removes the first Functoids element, which must be a direct child of the root as
		/// AddFunctoidWorkingData placed it, or RemoveChild throws.
		/// </summary>
		private void RemoveFunctoidWorkingData(XmlDocument  XmlData) 
		{
			XmlNode Functoids = XmlData.SelectSingleNode("//Functoids");
			XmlData.DocumentElement.RemoveChild(Functoids);
			Functoids = null;
		}
		/// <summary>
		/// Same repeated regex stripping as CleanNillable, for the functoid, functoidindex and xsi
		/// attributes, followed by a reparse.
		/// </summary>
		private void CleanFunctoid(XmlDocument  XmlData) 
		{
			string strData = XmlData.InnerXml;
			Regex BlankAttribValuePattern = new Regex(@"<[^>]*((functoid(:\w+)?)|(functoidindex(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")[^>]*>");
			Regex ValueOnlyPattern = new Regex(@"((functoid(:\w+)?)|(functoidindex(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")");
			Match match = BlankAttribValuePattern.Match(strData);
			while(match.Success)
			{
				strData = strData.Replace(match.Value,ValueOnlyPattern.Replace(match.Value, ""));
				match = BlankAttribValuePattern.Match(strData);
			}
			XmlData.InnerXml = strData;
		}
	
		/// <summary>
		/// Reloads the credentials from the getters, so it does not depend on InitMessage, and asks
		/// the service at the given URL whether the account is valid for this client IP. Any
		/// exception returns false.
		/// </summary>
		public bool ValideCompte(string URL) 
		{
			TELNORIAWebService_Password = GetPassword();
			TELNORIAWebService_UserName = GetUserName();
			try 
			{
				SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
				telnoriaWebService.Url = URL;
                // ServerCertificateValidationCallback is static on ServicePointManager, so this
                // assignment affects every HTTPS call in the application domain, not only this
                // client.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
				return telnoriaWebService.CompteValide(TELNORIAWebService_UserName ,TELNORIAWebService_Password ,GetIPClient());
			} 
			catch (Exception e) 
			{
				return false ;
			}
		}

		/// <summary>
		/// Shared pattern of the send methods: build the request, call one service operation, then
		/// archive. A confirmation whose error code is 1000 or more, or that cannot be read, is
		/// archived with the not-processed status; otherwise it is archived as Success. Any
		/// exception, including a failed build, is recorded in _Error and archived with the
		/// cannot-contact status. In that case the request XML may still be empty, so it is left
		/// out of the archive.
		/// </summary>
		public void CreationDemandeService(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    using (SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria())
                    {
                        telnoriaWebService.Url = TELNORIAWebService_URL;
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                        // Building inside the try means a template or mapping failure is reported
                        // as the cannot-contact status rather than escaping to the caller.
                        DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                        ConfirmationAsXml = telnoriaWebService.CreationDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                        if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                        {
                            ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                        }
                        else
                        {
                            ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                        }
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Creation Demande Service :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Creation Demande Service :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
		}
        /// <summary>
        /// Same flow as CreationDemandeService, sent through the ModificationDemande operation.
        /// </summary>
        public void ModificationDemandeService(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    using (SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria())
                    {
                        telnoriaWebService.Url = TELNORIAWebService_URL;
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                        DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                        ConfirmationAsXml = telnoriaWebService.ModificationDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                        if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                        {
                            ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                        }
                        else
                        {
                            ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                        }
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Modification Demande Service :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Modification Demande Service :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService, sent through AnnulationDemande.
        /// </summary>
        public void AnnulationDemandeService(string MessageType) 
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.AnnulationDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Annulation Demande Service :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Annulation Demande Service :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService, sent through FusionDossier.
        /// </summary>
        public void FusionDossiers(string MessageType) 
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.FusionDossier(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Fusion Dossiers :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Fusion Dossiers :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService, sent through FermetureDemande.
        /// </summary>
        public void FermetureDemandeService(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.FermetureDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Fermeture Demande Service :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Fermeture Demande Service :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService, sent through RenumerotationDossier.
        /// </summary>
        public void RenumerotationDossier(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.RenumerotationDossier(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Renumerotation Dossier :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Renumerotation Dossier :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService. The request goes through the ModificationDemande
        /// operation, and the archive records the MessageType passed in.
        /// </summary>
        public void DebutNonDisponibilite(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.ModificationDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Debut Non Disponibilite Dossier :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Debut Non Disponibilite Dossier :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as DebutNonDisponibilite, also sent through ModificationDemande.
        /// </summary>
        public void FinNonDisponibilite(string MessageType)
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.ModificationDemande(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Fin Non Disponibilite Dossier :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Fin Non Disponibilite Dossier :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Same flow as CreationDemandeService, sent through ModificationPatient.
        /// </summary>
        public void ModificationPatient(string MessageType) 
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);
                    DemandeServiceAsXml = BuildXMLData(objEvent, MessageType, true);
                    ConfirmationAsXml = telnoriaWebService.ModificationPatient(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), DemandeServiceAsXml);
                    if (IsErrorInTelnoriaConfirmation(objEvent, ConfirmationAsXml))
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Message_Non_Traite_Par_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                    else
                    {
                        ArchiveHL7Message(objEvent, MessageType, MessageStatus.Success, DemandeServiceAsXml, ConfirmationAsXml);
                    }
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors Modification Patient :" + e.Message, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors Modification Patient :" + e.Message, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    ArchiveHL7Message(objEvent, MessageType, MessageStatus.Erreur_Impossible_Contacter_TELNORIA, DemandeServiceAsXml, ConfirmationAsXml);
                }
            }
        }
        /// <summary>
        /// Builds no XML and archives nothing. It reads three fields straight from the parsed
        /// message and returns the service's answer. Any failure is logged and recorded in _Error,
        /// and the method returns false.
        /// </summary>
        public bool RequeteExistante(string MessageType) 
        {
            using (EventLog objEvent = GetLog(logType.application))
            {
                string ConfirmationAsXml = string.Empty;
                string DemandeServiceAsXml = string.Empty;
                try
                {
                    SHL7Library.TelnoriaWebService.Telnoria telnoriaWebService = new SHL7Library.TelnoriaWebService.Telnoria();
                    telnoriaWebService.Url = TELNORIAWebService_URL;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(validationCallback);

                    string cCodeEtablissement = "";
                    string cCodeInstallation = "";
                    string cReqInterne = "";
                    // The raise flag is false, so a missing field is sent as "" and never touches
                    // _Error. The fields are the sending facility namespace, the first patient
                    // identifier's assigning facility namespace and the pre-admit number.
                    cCodeEtablissement = GetValueFromHL7Message(objEvent, false, "MSH/SendingFacility/NamespaceID");
                    cCodeInstallation = GetValueFromHL7Message(objEvent, false, "PID/PatientIdentifierList[0]/AssigningFacility/NamespaceID");
                    cReqInterne = GetValueFromHL7Message(objEvent, false, "PV1/PreadmitNumber/IDNumber");

                    return telnoriaWebService.RequeteExistante(TELNORIAWebService_UserName, TELNORIAWebService_Password, GetIPClient(), cCodeEtablissement, cCodeInstallation, cReqInterne);
                }
                catch (Exception e)
                {
                    objEvent.WriteEntry("Erreur lors de l'operation Requete Existante :" + DemandeServiceAsXml + e.Message + ":" + e.Source, EventLogEntryType.Warning);
                    oErrors.AddError(-1, "Erreur lors de l'operation Requete Existante :" + e.Message + ":" + e.Source, Error.ErrorLevel.errError, ToString());
                    SetError(Errors.GetErrorAsXml(oErrors));
                    return false;
                }
            }
        }

        /// <summary>
        /// Accepts the server certificate only when the TLS handshake reports no policy errors.
        /// </summary>
        private bool validationCallback(object o, X509Certificate cert, X509Chain chain, SslPolicyErrors error) 
		{
			return error == SslPolicyErrors.None ;
		}
	}
}
