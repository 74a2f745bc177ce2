/*
 * Creates, on first use, one SYMPHONIA3ENGINELib message factory and loads its definition from the
 * path in the SYMPHONIAFactoryDefinition application setting. Current lazily builds the single
 * shared instance, and Factory builds and configures the engine object, then logs an information
 * entry on the local host. Both getters lock the same static object, so only one thread at a time
 * can create or load.
 */
using System;
using System.Xml.Xsl;

using System.Diagnostics;
using System.Web;
using System.Net.Mail;
using System.Net;
using System.Configuration;


using SYMPHONIA3ENGINELib; 



namespace SHL7Library
{
    public class SHL7Factory
    {
        private SYMPHONIA3ENGINELib.IMessageFactory _factory = null;
        private static object _synch = new object();
        private static SHL7Factory _current = null;

        public static SHL7Factory Current
        {
            get
            {
                lock (SHL7Factory._synch)
                {
                    if (_current == null)
                    {
                        _current = new SHL7Factory();

                    }

                    return _current; 
                }
            }
        }


        public SYMPHONIA3ENGINELib.IMessageFactory Factory
        {

            get
            {
                lock (_synch)
                {
                    if (_factory == null)
                    {
                        // Kept only once its definition is loaded, so a failed load is tried
                        // again on the next call.
                        SYMPHONIA3ENGINELib.IMessageFactory factory = new SYMPHONIA3ENGINELib.MessageFactoryClass();

                        AppSettingsReader objAppSettingsReader = new AppSettingsReader();
                        string lPath = (string)objAppSettingsReader.GetValue("SYMPHONIAFactoryDefinition", typeof(String));
                        // If LoadDefinition throws, the new engine object is dropped and _factory
                        // stays null, so the next call builds a fresh one.
                        factory.LoadDefinition(lPath);
                        _factory = factory;

                        EventLog l = new EventLog("TELNORIA", Dns.GetHostName(), "sOrchestration-TELNORIA");
                        l.WriteEntry("SYMPHONIA Factory Definition Loading..", EventLogEntryType.Information);
                    }
                    // The object is cast to the engine's MessageFactory type before being returned
                    // as IMessageFactory.
                    return (SYMPHONIA3ENGINELib.MessageFactory) _factory;
                }
            }
        }

    }
}
