/*
 * Loads, on first use, FunctoidWorkingData.xml from the folder named by the FunctoidFolder
 * application setting and keeps the document for reuse. Current lazily creates one shared instance
 * and Factory performs the load, then logs an information entry. Both getters lock the same static
 * object, so creation and loading are serialized.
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


namespace SHL7Library
{
    public class FunctoidWorkingData
    {
        private XmlDocument _factory = null;
        private static object _synch = new object();
        private static FunctoidWorkingData _current = null;

        public static FunctoidWorkingData Current
        {
            get
            {
                lock (FunctoidWorkingData._synch)
                {
                    if (_current == null)
                    {
                        _current = new FunctoidWorkingData();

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
                        string lPath = (string)objAppSettingsReader.GetValue("FunctoidFolder", typeof(String));
                        // Path.Combine inserts a separator only when needed, so a setting of
                        // C:\Functoids or C:\Functoids\ both give
                        // C:\Functoids\FunctoidWorkingData.xml.
                        factory.Load(Path.Combine(lPath, "FunctoidWorkingData.xml"));
                        _factory = factory;

                        EventLog l = new EventLog("TELNORIA", Dns.GetHostName(), "sOrchestration-TELNORIA");
                        l.WriteEntry("Functoid Working Data Loading..", EventLogEntryType.Information);
                    }
                    // The same document instance is returned each time, not a copy.
                    return _factory;
                }
            }
        }

    }
}
