/*
 * Loads a settings object by reflection and reads typed values from one section of it, plus a user
 * name from the local machine registry. Callers set the assembly file, type name and file location
 * first. The object is created on the first getFileConfigObject call and cached;
 * reInitializeConfigObjects rebuilds it whenever called. Each getter reads through
 * getFileConfigObject, so the first read triggers loading.
 */
using System;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Pipeline;
using System.Xml.Serialization;
using System.Reflection;
using Microsoft.Win32;


namespace ZALNEZA.TELNORIA.Server
{
    public class ConfigHelper
    {
        /// <summary>
        /// Section name used for every GetConfigKey lookup in this class.
        /// </summary>
        public const String CE_MAINCONFIG_MESSAGE_CONFIRMATION = "Configuration_MessageConfirmation";
        public const string CE_WEBSERVICEURL = "WebServiceURL";
        public const string CE_ENABLECERTIFICATE = "Active_Certificate";
        public const string CE_ENABLE_DOWNLOAD = "Enable_Download";
        public const string CE_DOWNLOAD_INTERVAL = "Download_Interval";
        public const string CE_ACTIVE_TRACE = "Active_Trace";
        public const string CE_CONFIRMATION_ROOT = "Message_Root";
        public const string CE_ENABLEHISTORY = "Enable_History";

        /// <summary>
        /// Handed to the pipeline processor in savePipeLineProcessor.
        /// </summary>
        private ConfigDictionary m_objConfig;
        public ConfigDictionary ObjConfig
        {
            get { return m_objConfig; }
            set { m_objConfig = value; }
        }

        private String m_strLogicalName;
        public String StrLogicalName
        {
            get { return m_strLogicalName; }
            set { m_strLogicalName = value; }
        }

        private String m_strConfigObjectName;
        public String StrConfigObjectName
        {
            get { return m_strConfigObjectName; }
            set { m_strConfigObjectName = value; }
        }

        private String m_strConfigObjectAssemblyFile;
        public String StrConfigObjectAssemblyFile
        {
            get { return m_strConfigObjectAssemblyFile; }
            set { m_strConfigObjectAssemblyFile = value; }
        }

        private String m_strFileLocation;
        public String StrFileLocation
        {
            get { return m_strFileLocation; }
            set { m_strFileLocation = value; }
        }


        /// <summary>
        /// Cached settings instance; stays null until the first load.
        /// </summary>
        private ISetting m_obj = null;

        public ConfigHelper()
        {

        }

        private void initialize()
        {
            reInitializeConfigObjects();
        }

        public void reInitializeConfigObjects()
        {
            // If the type name is not found, GetType returns null and CreateInstance throws. The
            // type needs a parameterless constructor and must implement ISetting, or the cast
            // fails.
            Assembly assembly = Assembly.LoadFrom(m_strConfigObjectAssemblyFile);
            Type type = assembly.GetType(m_strConfigObjectName);

            m_obj = (ISetting)Activator.CreateInstance(type);

            // Every '@' is stripped from the path before reading, so "@C:\cfg.xml" becomes
            // "C:\cfg.xml".
            m_obj.Setting.Depersist(m_strFileLocation.Replace("@", ""));
        }

        public ISetting getFileConfigObject()
        {
            if (m_obj == null)
                initialize();
            return m_obj;
        }

        public void savePipeLineProcessor()
        {
            // The loaded type must also implement IPipelineProcessor. The dictionary is assigned
            // before InitComponentColumn runs.
            IPipelineProcessor customObject = (IPipelineProcessor)getFileConfigObject();
            customObject.ComponentDictionnary = m_objConfig;
            customObject.InitComponentColumn();
        }

        public string getUsername()
        {
            // If the key is absent, OpenSubKey returns null and the GetValue call throws. A
            // missing value makes the method return null.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANRITIA\\TELNORIA\\DBSIMASS"))
            {
                return (string)key.GetValue("DBSIMASS_UserName");
            }
        }

        public String getExceptionsWebServiceUrl()
        {
            return getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_WEBSERVICEURL).ToString();
        }

        public Boolean getExceptionsActiveTrace()
        {
            // Boolean.Parse accepts only "true" or "false", in any case and with surrounding
            // whitespace. Any other text throws FormatException.
            return Boolean.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ACTIVE_TRACE).ToString());
        }

        public Boolean getExceptionsEnableCertificate()
        {
            return Boolean.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLECERTIFICATE).ToString());
        }

        public Boolean getExceptionsActiveDownload()
        {
            return Boolean.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLE_DOWNLOAD).ToString());
        }

        public Double getExceptionsRefreshRate()
        {
            // Double.Parse uses the current culture, so whether "1.5" or "1,5" parses depends on
            // the machine's locale.
            return Double.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_DOWNLOAD_INTERVAL).ToString());
        }

        public Boolean isConfigForMessageConfirmationException()
        {
            // Case-sensitive exact match. A null StrLogicalName throws here.
            return StrLogicalName.Equals("Webservice");
        }

        public String getConfirmationRoot()
        {
            return getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_CONFIRMATION_ROOT).ToString();
        }

        public Boolean getExceptionsEnableHistory()
        {
            return Boolean.Parse(getFileConfigObject().Setting.GetConfigKey(CE_MAINCONFIG_MESSAGE_CONFIRMATION, CE_ENABLEHISTORY).ToString());
        }
    }
}
