/*
 * Loads a settings object from a plugin assembly whose path and type name are set through
 * properties, then reads typed values from it. reInitializeConfigObjects creates the object by
 * reflection and depersists it from StrFileLocation. getFileConfigObject caches it, loading it on
 * first use. The other getters read keys from the loaded object and parse them to string, bool or
 * double. savePipeLineProcessor passes ObjConfig to the same object viewed as a pipeline
 * processor, and getUsername reads a value from the local machine registry.
 */
using System;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Pipeline;
using System.Reflection;
using Microsoft.Win32;
using System.ServiceProcess;

namespace SHServiceManager
{
    public class ConfigHelper
    {
        public const string CE_MAINCONFIG_MESSAGE_CONFIRMATION = "Configuration_MessageConfirmation";
        public const string CE_WEBSERVICEURL = "WebServiceURL";
        public const string CE_ENABLECERTIFICATE = "Active_Certificate";
        public const string CE_ENABLE_DOWNLOAD = "Enable_Download";
        public const string CE_ENABLE_HISTORY = "Enable_History";
        public const string CE_DOWNLOAD_INTERVAL = "Download_Interval";
        public const string CE_ACTIVE_TRACE = "Active_Trace";
        public const string CE_CONFIRMATION_ROOT = "Message_Root";
        public const string CE_MODESYNCHRONOUS = "Mode_Synchronous";


        /// <summary>
        /// Handed to the loaded object by savePipeLineProcessor; nothing else in this class reads
        /// it.
        /// </summary>
        private ConfigDictionary m_objConfig;

        public ConfigDictionary ObjConfig
        {
            get { return m_objConfig; }
            set { m_objConfig = value; }
        }
        private string m_strLogicalName;

        public string StrLogicalName
        {
            get { return m_strLogicalName; }
            set { m_strLogicalName = value; }
        }
        private string m_strConfigObjectName;

        public string StrConfigObjectName
        {
            get { return m_strConfigObjectName; }
            set { m_strConfigObjectName = value; }
        }
        private string m_strConfigObjectAssemblyFile;

        public string StrConfigObjectAssemblyFile
        {
            get { return m_strConfigObjectAssemblyFile; }
            set { m_strConfigObjectAssemblyFile = value; }
        }
        private string m_strFileLocation;

        public string StrFileLocation
        {
            get { return m_strFileLocation; }
            set { m_strFileLocation = value; }
        }

        /// <summary>
        /// Cached settings object: null until getFileConfigObject or reInitializeConfigObjects
        /// loads it.
        /// </summary>
        private ISetting m_obj = null;

        public ConfigHelper()
        {
        }

        private void initialize() {

            reInitializeConfigObjects();
        }

        /// <summary>
        /// StrConfigObjectAssemblyFile, StrConfigObjectName and StrFileLocation must all be set
        /// first. The type is looked up by full name and built with its parameterless constructor.
        /// Every "@" is removed from the file path before depersisting. Calling this again replaces
        /// the cached object, so later getters read the newly loaded file.
        /// </summary>
        public void reInitializeConfigObjects()
        {
            Assembly adllConfigObject = Assembly.LoadFrom(m_strConfigObjectAssemblyFile);
            Type typeConfigObject = adllConfigObject.GetType(m_strConfigObjectName);
            m_obj = (ISetting)Activator.CreateInstance(typeConfigObject);
            m_obj.Setting.Depersist(m_strFileLocation.Replace("@", ""));
        }

        /// <summary>
        /// Loads only when nothing is cached, so later calls reuse one instance.
        /// </summary>
        public ISetting getFileConfigObject() {

            if (m_obj == null)
                initialize();

            return m_obj;
        }

        public void savePipeLineProcessor()
        {
            // The loaded type must implement both ISetting and IPipelineProcessor, or this cast
            // throws InvalidCastException.
            IPipelineProcessor fileObject = (IPipelineProcessor)getFileConfigObject();
            fileObject.ComponentDictionnary = m_objConfig;
            // Runs after the dictionary is assigned, so it sees ObjConfig.
            fileObject.InitComponentColumn();

        }

        public string getUsername()
        {
            // Opened read-only from HKEY_LOCAL_MACHINE and closed by the using block.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\DBSIMASS"))
            {
                return (string)key.GetValue("DBSIMASS_UserName");
            }
        }

        #region Exceptions informations
        /// <summary>
        /// Every getter below goes through getFileConfigObject, so the first call of any of them
        /// may load the file.
        /// </summary>
        public string getExceptionsWebServiceUrl()
        {
            return getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_WEBSERVICEURL).ToString();
        }

        public bool getExceptionsActiveTrace()
        {
            // bool.Parse ignores case and surrounding whitespace, so " TRUE " gives true; any
            // other text throws FormatException.
            return  bool.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ACTIVE_TRACE).ToString());
        }
        public bool getExceptionsEnableCertificate()
        {
            return  bool.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLECERTIFICATE).ToString());
        }

        public bool getExceptionsEnableHistory()
        {
            return  bool.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLE_HISTORY).ToString());
        }
        public bool getExceptionsActiveDownload()
        {
            return  bool.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLE_DOWNLOAD).ToString());
        }
        public double getExceptionsRefreshRate()
        {
            // Parsed with the current culture, so "1.5" reads as 1.5 only where "." is the decimal
            // separator.
            return double.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_DOWNLOAD_INTERVAL).ToString());
        }

        #endregion

        public bool isConfigForMessageConfirmationException()
        {
            // Exact, case-sensitive comparison: "webservice" gives false.
            return this.StrLogicalName.Equals("Webservice");
        }

        public string getConfirmationRoot()
        {
            return getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_CONFIRMATION_ROOT).ToString();
        }

        public bool getModeSynchronous()
        {
            // Unlike the other getters, this reads the "Configuration_Principale" section.
            return  bool.Parse(getFileConfigObject().Setting.GetConfigKey("Configuration_Principale", CE_MODESYNCHRONOUS).ToString());
        }
    }
}
