/*
 * Loads, on first use, the XML document named by the dictionnaryConfigFile application setting and
 * keeps it for reuse. Current lazily creates one shared instance, and its Factory getter reads the
 * setting, loads the file and logs an information entry on the local host. Both getters lock one
 * static object, so creation and loading never overlap.
 */
using System;
using System.Xml.Xsl;

using System.Diagnostics;
using System.Web;
using System.Net.Mail;
using System.Net;
using System.Configuration;
using System.Xml;



using System.IO;

using System.Data;


namespace SHL7Library
{
    public class DictionnaryConfig
    {
        private XmlDocument _factory = null;
        private static object _synch = new object();
        private static DictionnaryConfig _current = null;

        public static DictionnaryConfig Current
        {
            get
            {
                lock (DictionnaryConfig._synch)
                {
                    if (_current == null)
                    {
                        _current = new DictionnaryConfig();

                    }
                    return _current;
                }
            }
        }

        public XmlDocument Factory
        {

            get
            {
                lock (_synch)
                {
                    if (_factory == null)
                    {
                        // Kept only once loaded, so a failed load is tried again on the next call.
                        XmlDocument factory = new XmlDocument();

                        AppSettingsReader objAppSettingsReader = new AppSettingsReader();
                        // GetValue throws if the key is absent from the configuration.
                        string lPath = (string)objAppSettingsReader.GetValue("dictionnaryConfigFile", typeof(String));
                       factory.Load(lPath);
                       _factory = factory;

                        // The event source here is sRelaisWebService-TELNORIA, not the
                        // orchestration source the other loaders use.
                        EventLog l = new EventLog("TELNORIA", Dns.GetHostName(), "sRelaisWebService-TELNORIA");
                        // This runs after _factory is set, so if writing the entry throws, the
                        // caller gets the exception but later calls return the cached document
                        // without logging.
                        l.WriteEntry("Dictionnary Config File Loading..", EventLogEntryType.Information);
                    }
                    return _factory;
                }
            }
        }

    }
}
