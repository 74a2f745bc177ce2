/*
 * Runs a TCP relay server driven by a configuration dataset that has a main table (port, main PCF
 * file, acknowledgement component, tracing and synchronous settings) and a per-version table
 * (message version, PCF file, component name, active flag). Start builds the pipeline, opens the
 * port and starts confirmation downloads. Building the pipeline loads the main message factory and
 * creates one reflection-loaded component per active version row, each with its own factory, keyed
 * by version. Each received message is parsed by the main factory, and the version read from it
 * selects the component that produces the reply. Failures go to the event log and are turned into
 * a reply by the acknowledgement component. In synchronous mode one message at a time is held in
 * WaitingMessage.LastMessage and handed to SynchronousMessageWaiter, which sends the reply later.
 * Stop undoes Start in reverse order and leaves the configuration in place.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using ZALNEZA.TELNORIA.Pipeline;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Symphonia;
using ZALNEZA.TELNORIA.Util;
using PelroRen;
using SYMPHONIA3ENGINELib;

namespace ZALNEZA.TELNORIA.Server
{
    public partial class Listener : ISetting, IPipelineProcessor
    {
        #region ' DECLARATION '

        #region ' Private Constants '

        /// <summary>
        /// Column of the main table that names the dictionary entry of the component building error
        /// replies in ManageError; the Setting setter also checks its values against the
        /// dictionary.
        /// </summary>
        private const string CE_ACKCOMPONENT = "ACKComponent";
        /// <summary>
        /// Element path read from every parsed message; its value is the version key used to look
        /// up m_PipeInstances and m_FactoryInstances.
        /// </summary>
        private const string CE_PCFVERSIONPATH = "MSH/VersionID/VersionID";
        /// <summary>
        /// Full interface name every created component must carry; a component without it stops
        /// InitializePipelineObjects at that row.
        /// </summary>
        private const string CE_MANDATORYINTERFACE = "ZALNEZA.TELNORIA.Pipeline.IPipelineElement";
        /// <summary>
        /// Port column of the main table, converted with StringUtilities.StringToInt when listening
        /// starts.
        /// </summary>
        private const string CE_PORTNUMBER = "Port";
        /// <summary>
        /// Main table; ManageError reads its values from Rows[0], so that table needs at least one
        /// row before any error reply can be built.
        /// </summary>
        private const string CE_MAINCONFIG = "Configuration_Principale";
        private const string CE_PCFFILE = "Fichier_PCF";
        private const string CE_VERSION = "Version_Message";
        /// <summary>
        /// Per-version table: one row per message version, with its PCF file, component name and
        /// active flag; the constructor makes the version column unique.
        /// </summary>
        private const string CE_CONFIGFILES = "Configuration_Par_Version";
        private const string CE_PIPELINEACTIVE = "Active_Pipeline";
        private const string CE_LOGSOURCE = "Application TELNORIA Relais";
        private const string CE_COMPONENT = "Composante";
        private const string CE_ENABLETRACING = "Active_Trace";
        private const string CE_CLASSSOURCE = "TELNORIA Relais - Listener";

        /// <summary>
        /// Synchronous settings. The timeout is compared with elapsed minutes in NewMessage, and
        /// the two delays are copied onto each waiting message.
        /// </summary>
        private const string CE_MODESYNCHRONOUS = "Mode_Synchronous";
        private const string CE_SYNCHRONOUSPREMIERDELAI = "Synchronous_Premier_Delai";
        private const string CE_SYNCHRONOUSDELAISUIVANT = "Synchronous_Delai_Suivant";
        private const string CE_SYNCHRONOUSMESSAGETIMEOUT = "Synchronous_Message_Timeout";

        #endregion

        #region ' Private Members '

        /// <summary>
        /// Opens and closes the listening port; the field is readonly, so the same factory serves
        /// every Start and Stop.
        /// </summary>
        private readonly TCPConnectionFactory m_ConnFac = new TCPConnectionFactoryClass();

        /// <summary>
        /// One loaded message factory per version, filled during pipeline initialisation and
        /// emptied by StopPipeline.
        /// </summary>
        private SymphoniaFactoryInterfaceDictionary m_FactoryInstances = new SymphoniaFactoryInterfaceDictionary();

        /// <summary>
        /// Pipeline elements keyed by version; only components that also implement
        /// IPipelineProcessor are added, and NewMessage dispatches through this dictionary alone.
        /// </summary>
        private PipelineElementInterfaceDictionary m_PipeInstances = new PipelineElementInterfaceDictionary();

        /// <summary>
        /// Configuration dataset, loaded or created by the constructors and replaced only by a
        /// Setting value that passes validation.
        /// </summary>
        private PipeSettings m_dsConfig = new PipeSettings();

        /// <summary>
        /// Maps a component name to its assembly, class and settings path; used for pipeline
        /// components, the acknowledgement component and the "Webservice" entry.
        /// </summary>
        private ConfigDictionary m_mainConfigDictionary = new ConfigDictionary();

        /// <summary>
        /// Column whose values the Setting setter checks against the component dictionary; it is
        /// assigned by InitComponentColumn.
        /// </summary>
        private DataColumn m_ComponentColumn;
        /// <summary>
        /// Factory loaded from the main PCF file; it parses each incoming message only to read its
        /// version, and it is also passed to the acknowledgement component and the synchronous
        /// waiter.
        /// </summary>
        private IMessageFactory m_MainFactory;

        /// <summary>
        /// When true, each step is also written to the custom log through DoWriteEntryCustom.
        /// </summary>
        private bool m_blnTraceEnable;

        /// <summary>
        /// Starts as stop; Start returns at once when it is started and Stop returns at once when
        /// it is stop, so repeated calls do nothing.
        /// </summary>
        private ServerMode m_serverMode = ServerMode.stop;
        /// <summary>
        /// Incremented by OnNewConnection, decremented by NewConnection, and reset to zero when the
        /// pipeline is initialised.
        /// </summary>
        private long m_lngConnectionCount;
        private long m_lngCountMessage;
        /// <summary>
        /// False by default. It chooses between a direct reply and the waiting path in NewMessage,
        /// and it sets the order of listening and download in Start.
        /// </summary>
        private bool m_modeSynchronous = false;
        /// <summary>
        /// Created on first use by getSHL7MessageConfirmationMessageManagerConfigHelper and then
        /// reused for the life of this Listener.
        /// </summary>
        private ConfigHelper hl7MessageConfirmConfigHelper;

        /// <summary>
        /// Selects which event log GetLog opens: the Application log or the relay's own log.
        /// </summary>
        private enum logType
        {
            application = 1,
            custom = 2
        }

        #endregion

        #region ' Public Objects '

        #region ' Error Type '

        public enum ServerMode
        {
            started = 1,
            stop = 2
        }

        #endregion

        #endregion

        #region ' Public Properties '

        /// <summary>
        /// Write-only; the new dictionary is used by later lookups, including the next pipeline
        /// initialisation.
        /// </summary>
        public ConfigDictionary ComponentDictionnary
        {
            set
            {
                m_mainConfigDictionary = value;
            }
        }

        public DataColumn ComponentColumn
        {
            set
            {
                m_ComponentColumn = value;
            }
        }

        #endregion

        #region ' Public Methods '

        /// <summary>
        /// Needs the per-version table and its component column to exist already, so it must run
        /// after a constructor has loaded or built the configuration.
        /// </summary>
        public void InitComponentColumn()
        {
            ComponentColumn = m_dsConfig.Tables[CE_CONFIGFILES].Columns[CE_COMPONENT];
        }

        #endregion

        #endregion

        #region ' Event handling methods '

        #region ' Server Events '

        /// <summary>
        /// Counts the connection and traces the peer's name and address when tracing is on.
        /// </summary>
        private void OnNewConnection(TCPConnection connection)
        {
            m_lngConnectionCount++;

            // Trace des evenements d'acknowledgement
            if (m_blnTraceEnable)
                DoWriteEntryCustom("Nouvelle connection " + connection.PeerName + "," + connection.PeerAddress, EventLogEntryType.Information);
        }
        /// <summary>
        /// The reply or the wait is handled first, so the trace entry is written after NewMessage
        /// returns.
        /// </summary>
        private void OnNewMessage(TCPConnection connection)
        {
            NewMessage(connection);

            // Trace des evenements d'acknowledgement
            if (m_blnTraceEnable)
                DoWriteEntryCustom("Nouveau message", EventLogEntryType.Information);
        }
        /// <summary>
        /// Detaches the closing connection from the waiting message; a later resend of the same
        /// text sees a null connection and attaches its new one in NewMessage.
        /// </summary>
        private void OnCloseConnection(TCPConnection connection)
        {
            if (WaitingMessage.LastMessage != null && WaitingMessage.LastMessage.Connection == connection)
                WaitingMessage.LastMessage.Connection = null;
            connection.Disconnect();

            // Trace des evenements d'acknowledgement
            if (m_blnTraceEnable)
                DoWriteEntryCustom("Fin de connection", EventLogEntryType.Information);
        }

        #endregion

        #endregion

        #region ' Private Methods '

        #region ' Generic Routines '

        #region ' DoWriteEntryError '

        /// <summary>
        /// Handles the thread's event log generation.
        /// </summary>
        /// <param name="strMessage">The message that will be logged</param>
        /// <param name="EvType">The event type, ex: EventLogEntryType.Information</param>
        private void DoWriteEntryCustom(string strMessage, EventLogEntryType EvType)
        {
            // Each call opens its own EventLog, writes one entry and closes it, so no log handle
            // is shared between calls.
            EventLog ev = GetLog(logType.custom);

            ev.WriteEntry(strMessage, EvType);
            ev.Close();
        }

        /// <summary>
        /// Static so it can be called without an instance; the event source is created the first
        /// time it is missing.
        /// </summary>
        internal static void DoWriteEntryApp(string strMessage, EventLogEntryType EvType)
        {
            EventLog ev = GetLog(logType.application);

            ev.WriteEntry(strMessage, EvType);
            ev.Close();
        }
        #endregion

        #region ' DoWriteEntryApp '

        /// <summary>
        /// Creates the matching event source on first use, then opens either the Application log or
        /// the relay's own log on the local host name. The caller owns the returned log and must
        /// close it.
        /// </summary>
        private static EventLog GetLog(logType lgType)
        {
            EventLog objLogFile;

            if (lgType == logType.application)
            {
                if (!(EventLog.SourceExists("Application-TELNORIARelais")))
                {
                    EventLog.CreateEventSource("Application-TELNORIARelais", "Application");
                }
                objLogFile = new EventLog("Application", System.Net.Dns.GetHostName(), "Application-TELNORIARelais");
                return objLogFile;
            }
            else
            {
                if (!(EventLog.SourceExists("Listener-TELNORIARelais")))
                {
                    EventLog.CreateEventSource("Listener-TELNORIARelais", "TELNORIARelais");
                }
                objLogFile = new EventLog("TELNORIARelais", System.Net.Dns.GetHostName(), "Listener-TELNORIARelais");
                return objLogFile;
            }
        }

        #endregion

        #region ' ManageError '

        /// <summary>
        /// Handles an error Collection.
        /// </summary>
        /// <param name="objErrors">The Minimal Errors collection</param>
        private void ManageError(Errors objErrors)
        {
            // Writes each error as one warning entry in the form "code : message"; an empty
            // collection writes nothing.
            for (int i = 0; i < objErrors.Count(); i++)
                DoWriteEntryApp(objErrors.Item(i).Code + " : " + objErrors.Item(i).Message, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Logs the errors like the single-argument overload, then runs the acknowledgement
        /// component so that strOutMessage receives a reply describing the failure.
        /// </summary>
        private void ManageError(Errors objErrors, string strInMessage, ref string strOutMessage)
        {
            for (int i = 0; i < objErrors.Count(); i++)
                DoWriteEntryApp(objErrors.Item(i).Code + " : " + objErrors.Item(i).Message, EventLogEntryType.Warning);

            // The acknowledgement component's name comes from the first row of the main table and
            // is resolved through the component dictionary to its assembly, class and settings
            // path.
            ConfigDictionary.ConfigStruct config = m_mainConfigDictionary.GetConfigStruct(m_dsConfig.Tables[CE_MAINCONFIG].Rows[0][CE_ACKCOMPONENT].ToString());

            string strAssemblyFilePath = config.Assembly;
            string strClassName = config.Class;
            string strConfigPath = config.Path;


            // Create Error Element and associate it to this
            object objNewPipe = ReflectionHelper.CreateInstance(strAssemblyFilePath, strClassName);
            // These casts are not checked first, so the acknowledgement class must implement all
            // five interfaces or an InvalidCastException is thrown.
            IPipelineElement objElem = (IPipelineElement)objNewPipe;
            ISetting objSettings = (ISetting)objNewPipe;
            ITracing objTracing = (ITracing)objNewPipe;
            ISymphoniaFactory objSymphonia = (ISymphoniaFactory)objNewPipe;
            IErrors objErrorsRetriever = (IErrors)objNewPipe;
            // Open Log with the current Listener Log file
            EventLog objLog = GetLog(logType.application);
            // Configure the Error element
            objSettings.Setting.Depersist(strConfigPath);
            objTracing.EventObject = objLog;
            // The main factory is given rather than a per-version one, because the failed message
            // may have no known version.
            objSymphonia.FactoryObject = (MessageFactory)m_MainFactory;
            // Hands the collected errors to the component so it can describe them in the reply.
            objErrorsRetriever.ErrorsObject = objErrors;
            try
            {
                // Launch the Error Element
                objElem.ExecPipeline(ref strInMessage, ref strOutMessage);
            }
            finally
            {
                // Close Log Only
                objLog.Close();
            }
        }

        #endregion

        #endregion

        #region ' Configuration Storage Routines '

        /// <summary>
        /// Leaves the configuration empty and does not call InitListener.
        /// </summary>
        public Listener()
        {
        }

        /// <summary>
        /// With blnClearExistingConfig true, builds an empty configuration schema and saves it to
        /// strConfigFilePath. With false, nothing is loaded from the file, and only InitListener
        /// runs.
        /// </summary>
        public Listener(bool blnClearExistingConfig, string strConfigFilePath, string strMainDictionnaryPath)
        {
            if (blnClearExistingConfig)
            {
                // Each call declares a column in the named table; the column indexers below depend
                // on these calls coming first.
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_PORTNUMBER);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_PCFFILE);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ACKCOMPONENT);

                m_dsConfig.SetConfigKeyStruct(CE_CONFIGFILES, CE_VERSION);
                m_dsConfig.SetConfigKeyStruct(CE_CONFIGFILES, CE_PCFFILE);
                m_dsConfig.SetConfigKeyStruct(CE_CONFIGFILES, CE_COMPONENT);
                m_dsConfig.SetConfigKeyStruct(CE_CONFIGFILES, CE_PIPELINEACTIVE);


                // Unique versions keep the version-keyed dictionaries from receiving two entries
                // for one version.
                m_dsConfig.Tables[CE_CONFIGFILES].Columns[CE_VERSION].Unique = true;

                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ENABLETRACING);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_MODESYNCHRONOUS);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_SYNCHRONOUSPREMIERDELAI);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_SYNCHRONOUSDELAISUIVANT);
                m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_SYNCHRONOUSMESSAGETIMEOUT);

                // Column types are set before Persist, so the saved schema records boolean and
                // integer columns.
                m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLETRACING].DataType = Type.GetType("System.Boolean");
                m_dsConfig.Tables[CE_CONFIGFILES].Columns[CE_PIPELINEACTIVE].DataType = Type.GetType("System.Boolean");
                m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_MODESYNCHRONOUS].DataType = Type.GetType("System.Boolean");
                m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_SYNCHRONOUSPREMIERDELAI].DataType = Type.GetType("System.Int32");
                m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_SYNCHRONOUSDELAISUIVANT].DataType = Type.GetType("System.Int32");
                m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_SYNCHRONOUSMESSAGETIMEOUT].DataType = Type.GetType("System.Int32");

                m_dsConfig.Persist(strConfigFilePath);
                DoWriteEntryApp("Sauvegarde de config du listener", EventLogEntryType.Information);
            }
            InitListener(strMainDictionnaryPath);
        }

        public Listener(string strConfigFilePath, string strMainDictionnaryPath)
        {
            // Loads an existing configuration before InitListener uses it.
            m_dsConfig.Depersist(strConfigFilePath);
            InitListener(strMainDictionnaryPath);
        }

        /// <summary>
        /// The setter checks the new dataset in two steps: component names must be in the
        /// dictionary (third argument true), then the acknowledgement component column (false). A
        /// failure logs a warning and throws, and m_dsConfig is left unchanged.
        /// </summary>
        PipeSettings ISetting.Setting
        {
            get { return m_dsConfig; }
            set
            {
                bool blnValidate;

                // Validate Component Name
                blnValidate = m_mainConfigDictionary.ValidateColumn(value, m_ComponentColumn, true);

                if (!blnValidate)
                {
                    ManageError(new Errors(-1, "Valeur invalide", Error.ErrorLevel.Semisevere, ToString()));
                    throw new System.Exception("Valeur Invalide");
                }

                blnValidate = m_mainConfigDictionary.ValidateColumn(value, m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ACKCOMPONENT], false);

                if (!blnValidate)
                {
                    ManageError(new Errors(-1, "Valeur invalide", Error.ErrorLevel.Semisevere, ToString()));
                    throw new System.Exception("Valeur Invalide");
                }
                m_dsConfig = value;
                // Store into log file
                DoWriteEntryApp("Changement aux configurations du Serveur", EventLogEntryType.Information);
            }
        }
        #endregion

        #region ' Pipeline '

        #region ' InitializePipelineObjects '

        /// <summary>
        /// Rebuilds the per-version components. Each failure is logged and ends the method without
        /// an exception, so entries added for earlier rows stay in the dictionaries and Start still
        /// goes on to listen.
        /// </summary>
        private void InitializePipelineObjects()
        {
            m_lngConnectionCount = 0;
            m_lngCountMessage = 0;
            string strInitAssemblyFilePath, strInitClassName, strInitConfigPath, strFilePath, strComponentName;

            object objNewPipe;

            IPipelineElement objElem;
            ISetting objSettings;
            ITracing objTracing;
            ISymphoniaFactory objSymphonia;
            IPipelineProcessor objProcessor;
            MessageFactoryClass objFactory;
            ConfigDictionary.ConfigStruct configComponent;
            string version;
            bool blnProccessPipeline;

            try
            {
                if (m_blnTraceEnable)
                    DoWriteEntryCustom("Initialisation du pipeline - debut", EventLogEntryType.Information);

                // Charge la definition principale
                try
                {
                    // Main Configuration Load
                    m_MainFactory = new MessageFactoryClass();
                    // A missing or invalid main PCF file stops initialisation before any component
                    // is created.
                    m_MainFactory.LoadDefinition(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_PCFFILE));

                    if (m_blnTraceEnable)
                        DoWriteEntryCustom("Chargement de definition - " + m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_PCFFILE), EventLogEntryType.Information);
                }
                catch
                {
                    // This failure is logged twice, as an information entry and again as a
                    // warning.
                    DoWriteEntryApp("Fichier PCF principal de configuration erroné", EventLogEntryType.Information);
                    ManageError(new Errors(-1, "Fichier PCF principal de configuration erroné", Error.ErrorLevel.Semisevere, ToString()));
                    return;
                }

                // Instancie les classes de traitement de message alias Pipeline
                foreach (DataRow drPipeRow in m_dsConfig.Tables[CE_CONFIGFILES].Rows)
                {
                    if (m_blnTraceEnable)
                        DoWriteEntryCustom("Chargement de l'objet - " + drPipeRow[CE_COMPONENT], EventLogEntryType.Information);

                    // The active flag is compared as upper-case text, so a boolean true or the
                    // string "true" both enable the row, and DBNull gives "" and skips it.
                    if (drPipeRow[CE_PIPELINEACTIVE].ToString().ToUpper() == "TRUE")
                        blnProccessPipeline = true;
                    else
                        blnProccessPipeline = false;

                    if (blnProccessPipeline)
                    {
                        // Met a jour les parametres a a lire a partir du dictionnaire
                        strFilePath = drPipeRow[CE_PCFFILE].ToString();
                        strComponentName = drPipeRow[CE_COMPONENT].ToString();
                        // The component name is resolved through the dictionary into the assembly,
                        // class and settings path used to build the instance.
                        configComponent = m_mainConfigDictionary.GetConfigStruct(strComponentName);

                        strInitAssemblyFilePath = configComponent.Assembly;
                        strInitClassName = configComponent.Class;
                        strInitConfigPath = configComponent.Path;
                        // This version string is the key under which the factory and element are
                        // stored.
                        version = drPipeRow[CE_VERSION].ToString();

                        try
                        {
                            // Crée une instance de l'objet
                            objNewPipe = ReflectionHelper.CreateInstance(strInitAssemblyFilePath, strInitClassName);
                        }
                        catch
                        {
                            ManageError(new Errors(-1, "Impossible de creer l'instance IPipeline", Error.ErrorLevel.Semisevere, ToString()));
                            return;
                        }

                        // Configure l'objet
                        if (!ReflectionHelper.HasInterface(objNewPipe.GetType(), CE_MANDATORYINTERFACE))
                        {
                            ManageError(new Errors(-1, "Les objets du Pipeline doivent implementer IPipelineElement : Erreur " + objNewPipe, Error.ErrorLevel.Semisevere, ToString()));
                            return;
                        }

                        objElem = (IPipelineElement)objNewPipe;

                        // Interface Setting
                        if (ReflectionHelper.HasInterface(objNewPipe.GetType(), "ZALNEZA.TELNORIA.Setting.ISetting"))
                        {
                            objSettings = (ISetting)objNewPipe;
                            // An empty settings path skips Depersist, so the component keeps its
                            // own default settings.
                            if (strInitConfigPath != "")
                            {
                                objSettings.Setting.Depersist(strInitConfigPath);
                            }
                        }
                        // Interface Tracing
                        if (ReflectionHelper.HasInterface(objNewPipe.GetType(), "ZALNEZA.TELNORIA.Util.ITracing"))
                        {
                            objTracing = (ITracing)objNewPipe;
                            // Each component gets its own custom log object, and this method does
                            // not close it.
                            objTracing.EventObject = GetLog(logType.custom);
                        }

                        // Interface Symphonia
                        if (ReflectionHelper.HasInterface(objNewPipe.GetType(), "ZALNEZA.TELNORIA.Symphonia.ISymphoniaFactory"))
                        {
                            objSymphonia = (ISymphoniaFactory)objNewPipe;
                            objFactory = new MessageFactoryClass();
                            // Load exceptions are ignored here; the IsDefinitionLoaded check below
                            // decides whether the PCF file was usable.
                            try
                            {
                                objFactory.LoadDefinition(strFilePath);
                            }
                            catch
                            {
                            }
                            // Any non-zero result counts as loaded here.
                            if (!(objFactory.IsDefinitionLoaded() != 0))
                            {
                                ManageError(new Errors(-1, "Invalid PCF File", Error.ErrorLevel.Semisevere, ToString()));
                                return;
                            }
                            // Adding the factory under the version key happens before the
                            // processor check, so a component without IPipelineProcessor still
                            // gets a factory entry but no element entry.
                            m_FactoryInstances.Add(version, objFactory);
                            objSymphonia.FactoryObject = (MessageFactory)objFactory;
                            if (m_blnTraceEnable)
                                DoWriteEntryCustom("Association de factory complété", EventLogEntryType.Information);
                        }

                        // Liste processeurs de message
                        if (ReflectionHelper.HasInterface(objNewPipe.GetType(), "ZALNEZA.TELNORIA.Pipeline.IPipelineProcessor"))
                        {
                            objProcessor = (IPipelineProcessor)objNewPipe;
                            objProcessor.ComponentDictionnary = m_mainConfigDictionary;
                            // The element is registered before Initialize runs, so an element
                            // whose Initialize throws stays in m_PipeInstances after the method
                            // returns.
                            m_PipeInstances.Add(version, objElem);
                            try
                            {
                                objElem.Initialize();
                            }
                            catch (Errors err)
                            {
                                // An Errors exception is logged with its own codes; any other
                                // exception is wrapped into a single error.
                                ManageError(err);
                                return;
                            }
                            catch (Exception ext)
                            {
                                ManageError(new Errors(-1, "sss" + ext.Message, Error.ErrorLevel.Semisevere, ToString()));
                                return;
                            }
                            if (m_blnTraceEnable)
                                DoWriteEntryCustom("Processeur " + strComponentName + " chargé", EventLogEntryType.Information);
                        }
                    }
                }
            }
            catch (Exception ext)
            {
                ManageError(new Errors(-1, ext.Message, Error.ErrorLevel.Semisevere, ToString()));
            }
        }

        #endregion

        #region ' StartListening '

        /// <summary>
        /// Opens the configured port. A failure is logged and rethrown, so Start skips the rest of
        /// its steps and the server stays marked stop.
        /// </summary>
        private void StartListening()
        {
            try
            {
                // Instanciate socket
                // Redirect all Socket messages to monitor
                m_ConnFac.Listen(StringUtilities.StringToInt(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_PORTNUMBER)));
                // Trace des evenements d'acknowledgement
                if (m_blnTraceEnable)
                    DoWriteEntryCustom("Debut d'écoute sur " + m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_PORTNUMBER), EventLogEntryType.Information);
            }
            catch
            {
                // Start fails with it, so the server is not marked started.
                ManageError(new Errors(-1, "Impossible d'ecoute", Error.ErrorLevel.Semisevere, ToString()));
                throw;
            }
        }

        #endregion

        #region ' StopPipeline '

        /// <summary>
        /// Start calls this before listening, so the version dictionaries are filled before the
        /// first message can arrive.
        /// </summary>
        private void StartPipeline()
        {
            // Instancie les processeurs de message
            InitializePipelineObjects();
        }

        /// <summary>
        /// The dictionaries are emptied, so a later Start fills them again through
        /// InitializePipelineObjects; the component dictionary stays for that Start.
        /// </summary>
        private void StopPipeline()
        {
            m_PipeInstances.Clear();
            m_FactoryInstances.Clear();

            if (m_blnTraceEnable)
                DoWriteEntryCustom("Fin du pipeline ", EventLogEntryType.Information);
        }

        #endregion

        #region ' StopListening '

        private void StopListening()
        {
            // Closes the port on the shared factory; the pipeline dictionaries are left for
            // StopPipeline.
            m_ConnFac.StopListening();
            if (m_blnTraceEnable)
                DoWriteEntryCustom("Fin de l'ecoute", EventLogEntryType.Information);
        }

        #endregion 
        #endregion

        /// <summary>
        /// Builds the helper from the dictionary's "Webservice" entry the first time it is needed;
        /// every later call returns the same instance.
        /// </summary>
        private ConfigHelper getSHL7MessageConfirmationMessageManagerConfigHelper()
        {

            // instantiate new Confighelper if its not created
            if (hl7MessageConfirmConfigHelper == null)
            {
                hl7MessageConfirmConfigHelper = new ConfigHelper();
                ConfigDictionary.ConfigStruct configComponent = m_mainConfigDictionary.GetConfigStruct("Webservice");
                hl7MessageConfirmConfigHelper.StrConfigObjectAssemblyFile = configComponent.Assembly;
                hl7MessageConfirmConfigHelper.StrConfigObjectName = configComponent.Class;
                hl7MessageConfirmConfigHelper.StrFileLocation = configComponent.Path;
                hl7MessageConfirmConfigHelper.StrLogicalName = "Webservice";
                hl7MessageConfirmConfigHelper.ObjConfig = m_mainConfigDictionary;

            }
            return hl7MessageConfirmConfigHelper;
        }

        private void StartDownloadMessageConfirmation()
        {
            // The config objects are re-read on every start, so the manager values set below
            // follow the current settings file. Each getter call reuses the cached helper.
            getSHL7MessageConfirmationMessageManagerConfigHelper().reInitializeConfigObjects();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.setDownloadIntervalMinutes(getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsRefreshRate());
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.WebServiceUrl = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsWebServiceUrl();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.LogEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsActiveTrace();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.Username = getSHL7MessageConfirmationMessageManagerConfigHelper().getUsername();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.setDownloadEnable(getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsActiveDownload());
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.MessageRoot = getSHL7MessageConfirmationMessageManagerConfigHelper().getConfirmationRoot();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.CertificateEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableCertificate();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.HistoryEnabled = getSHL7MessageConfirmationMessageManagerConfigHelper().getExceptionsEnableHistory();

            // Starts empty and is passed by reference to the one-off download below.
            SHL7MessageConfirmationMessageManagement.MCRootNode messagesResult = default(SHL7MessageConfirmationMessageManagement.MCRootNode);

            // In synchronous mode one download is run immediately and the periodic download is
            // then switched off.
            if (m_modeSynchronous)
            {
                SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.downloadSHL7MessageConfirmation(string.Empty, ref messagesResult);
                SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.setDownloadEnable(false);
            }
        }

        private void StopDownloadMessageConfirmation()
        {
            // Re-reads the config objects, then turns the periodic download off.
            getSHL7MessageConfirmationMessageManagerConfigHelper().reInitializeConfigObjects();
            SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.setDownloadEnable(false);
        }

        #region ' Start '
        /// <summary>
        /// Does nothing when already started. In synchronous mode the download finishes before the
        /// port opens; otherwise the port opens first. Any exception is logged without rethrowing,
        /// and the state stays stop, so Start can be called again.
        /// </summary>
        public void Start()
        {
            try
            {
                if (State == ServerMode.started)
                    return;
                // Start the pipeline objects
                StartPipeline();
                // Demarre l'ecoute
                if (m_modeSynchronous)
                {
                    StartDownloadMessageConfirmation();
                    StartListening();
                }
                else
                {
                    StartListening();
                    StartDownloadMessageConfirmation();
                }
                m_serverMode = ServerMode.started;
                // Store into log file
                DoWriteEntryApp("Serveur démarré", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                ManageError(new Errors(-1, ex.Message, Error.ErrorLevel.Semisevere, ToString()));
            }
        }
        #endregion

        #region ' Stop '
        /// <summary>
        /// Does nothing when already stopped. Listening ends before the dictionaries are cleared,
        /// so no new message reaches an emptied pipeline; errors are logged and the state then
        /// stays started.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (State == ServerMode.stop)
                {
                    return;
                }
                // Stop listening
                StopListening();
                // Stop pipeline
                StopPipeline();
                // Stop download of SHL7MessageConfirmation
                StopDownloadMessageConfirmation();

                m_serverMode = ServerMode.stop;
                // Store into log file
                DoWriteEntryApp("Serveur stoppé", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                ManageError(new Errors(-1, ex.Message, Error.ErrorLevel.Semisevere, ToString()));
            }
        }
        #endregion

        #region ' ConnectionCount '
        /// <summary>
        /// Reflects increments in OnNewConnection, decrements in NewConnection and the reset at
        /// pipeline initialisation.
        /// </summary>
        public long ConnectionCount
        {
            get { return m_lngConnectionCount; }
        }
        #endregion

        #region ' ListeningMode '
        public ServerMode State
        {
            get { return m_serverMode; }
        }
        #endregion

        #region ' MessageCount '
        /// <summary>
        /// Counts every call to NewMessage(IConnection) since the last pipeline initialisation,
        /// including reads that returned null.
        /// </summary>
        public long MessageCount()
        {
            return m_lngCountMessage;
        }
        #endregion

        #region " MessageContainsError "
        /// <summary>
        /// Treats a reply as an error when it contains the substring "|AE|"; for example
        /// "MSA|AE|42" gives true and "MSA|AA|42" gives false. An empty string gives false.
        /// </summary>
        public bool MessageContainsError(string message)
        {

            // it may be possible that this oversimplification will cause issues at some point.
            if (message.Contains("|AE|"))
            {
                return true;
            }
            return false;

        }
        #endregion

        #region ' Acknowledgement Callback '
        /// <summary>
        /// Decrements the count that OnNewConnection increments.
        /// </summary>
        public void NewConnection(IConnection connection)
        {
            m_lngConnectionCount--;
        }

        public void NewMessage(IConnection connection)
        {
            string strReturn = "";

            string message;

            // The count rises before the read, so messages whose read fails are counted too.
            m_lngCountMessage++;

            message = connection.ReadMessage();
            // A null first read is retried once.
            if (message == null)
            {
                message = connection.ReadMessage();
            }

            // branch the actions and get rid of most of the complicated messagehandling.
            if (m_modeSynchronous)
            {

                if (WaitingMessage.LastMessage == null)
                {
                    // there is no waiting message, process this one.
                    Trace.WriteLine("New ASynch Message Received");
                    SendAsynchronousMessage(connection, message);
                }
                else
                {
                    // The same text was resent: in both branches the new connection replaces the
                    // old one, and SendAsynchronousMessage then replays the stored reply instead
                    // of running the pipeline again.
                    if (WaitingMessage.LastMessage.Message == message)
                    {
                        if (WaitingMessage.LastMessage.Connection == null)
                        {
                            Trace.WriteLine("Last message resent. restarting thread.");
                            WaitingMessage.LastMessage.Connection = connection;
                        }
                        else
                        {
                            Trace.WriteLine("Last message resent. Updating Connection.");
                            WaitingMessage.LastMessage.Connection = connection;
                        }
                        SendAsynchronousMessage(connection, message);

                    }
                    else
                    {
                        // what if there is already a message being waited for?
                        // if it is not timed out, then reject the second one.
                        if (string.IsNullOrEmpty(WaitingMessage.LastMessage.Message) || DateTime.Now.Subtract(WaitingMessage.LastMessage.SendDate).TotalMinutes >= Convert.ToInt32(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_SYNCHRONOUSMESSAGETIMEOUT)))
                        {
                            // (old message timed out. Caller may have already switched to contingency. whom ever sent the last message 
                            //  is probably dead, so lets process the new message.
                            Trace.WriteLine("Old message timed-out. Processing new message.");
                            SendAsynchronousMessage(connection, message);
                        }
                        else
                        {
                            // their is a message waiting. we cannot process another message at this time. 
                            Trace.WriteLine("Old message didn't timed-out. Ignore new message.");
                        }

                    }
                }


            }
            else
            {
                // Direct path: the reply is sent on the same connection unless it is null; an
                // empty string is still sent.
                NewMessage(message, ref strReturn);
                if (strReturn != null)
                {
                    connection.SendMessage(strReturn);
                }

            }


        }

        /// <summary>
        /// Runs the pipeline only for a text that differs from the waiting one, records the result
        /// in WaitingMessage, and then either answers at once or hands the wait to
        /// SynchronousMessageWaiter.
        /// </summary>
        private void SendAsynchronousMessage(IConnection connection, string strMess)
        {
            // If this message has been pipelined, don't pipeline it, just grab to send result again.
            // once we know this message has been pipelined, lets spawn up the new thread and ignore any further messages.
            string strReturn = string.Empty;

            if (WaitingMessage.LastMessage == null || WaitingMessage.LastMessage.Message != strMess)
            {

                NewMessage(strMess, ref strReturn);


                // Records the message, its reply and its connection so that resends and later
                // deliveries can find them.
                WaitingMessage.NewMessage(strMess, strReturn, connection);

                // Delays and timeout are read from the configuration for each new message, so a
                // changed configuration applies from the next message on.
                WaitingMessage.LastMessage.FirstDelay = Convert.ToInt32(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_SYNCHRONOUSPREMIERDELAI));
                WaitingMessage.LastMessage.NextDelay = Convert.ToInt32(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_SYNCHRONOUSDELAISUIVANT));
                WaitingMessage.LastMessage.MessageTimeout= Convert.ToInt32(m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_SYNCHRONOUSMESSAGETIMEOUT));

            }
            else
            {
                Trace.WriteLine("Old message re-sent. Skipping pipeline");
                strReturn = WaitingMessage.LastMessage.OutMessage;
            }

            // An error reply is sent at once and the waiting slot is cleared, so the next message
            // is accepted; otherwise the waiter delivers the reply later, using the helper and
            // main factory.
            if (MessageContainsError(strReturn))
            {
                connection.SendMessage(strReturn);
                WaitingMessage.LastMessage = null;
            }
            else
            {
                SynchronousMessageWaiter.WaitForResponse(WaitingMessage.LastMessage, getSHL7MessageConfirmationMessageManagerConfigHelper(), m_MainFactory);
            }
        }

        /// <summary>
        /// Parses with the main factory, reads the version, and runs the element registered for it.
        /// Each failure goes to the overload of ManageError that fills strOutMessage with an
        /// acknowledgement reply instead of throwing.
        /// </summary>
        public void NewMessage(string strMess, ref string strOutMessage)
        {
            MessageElementClass objMessage;

            try
            {
                string version;

                if (m_blnTraceEnable)
                    DoWriteEntryCustom("Nouveau message : " + strMess, EventLogEntryType.Information);
                try
                {
                    // If no definition Loaded
                    if (m_MainFactory.IsDefinitionLoaded() != 1)
                    {
                        ManageError(new Errors(-1, "Definition non chargee pour l'objet " + ToString(), Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
                        return;
                    }
                    // parse the HL7 Message
                    objMessage = (MessageElementClass)m_MainFactory.Parse(strMess);
                }
                catch (Exception ex)
                {
                    ManageError(new Errors(-1, "Erreur avec Symphonia " + ex.Message, Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
                    return;
                }
                // Obtain Version
                try
                {
                    // The value at the version path is the lookup key; for example, a message
                    // carrying 2.5 reaches the element of the per-version row whose version is
                    // 2.5.
                    version = ((IMessageElement)objMessage.GetElementAt(CE_PCFVERSIONPATH)).GetValue();
                }
                catch
                {
                    ManageError(new Errors(-1, "Version du message mal formattee", Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
                    return;
                }
                // Only versions whose component implements IPipelineProcessor are present, so a
                // configured but non-processor version falls to the unhandled-version reply.
                if (m_PipeInstances.Contains(version))
                {
                    // Here is the dynamic referencing of the mediator. The active Processor makes the staff for us.
                    if (m_blnTraceEnable)
                        DoWriteEntryCustom("Traitement du message" + strMess, EventLogEntryType.Information);
                    try
                    {
                        // strMess is passed by reference, so if the element changes it, the
                        // changed text is what ManageError receives on failure.
                        m_PipeInstances[version].ExecPipeline(ref strMess, ref strOutMessage);
                    }
                    catch (Exception ex)
                    {
                        ManageError(new Errors(-1, ex.Message, Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
                        return;
                    }
                }
                else
                {
                    ManageError(new Errors(-1, "Version de message non geree : " + version, Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner blocks did not, including exceptions raised by
                // ManageError inside them, and tries once more to build an error reply.
                ManageError(new Errors(-1, ex.Message, Error.ErrorLevel.Semisevere, ToString()), strMess, ref strOutMessage);
            }
        }
        #endregion

        #endregion
    }
}
