/*
 * Loads, on first use, SchemaMapping.xml from the folder in the SchemaMappingFolder application
 * setting and keeps the document for reuse. Current lazily creates the one shared instance, and
 * Factory does the load, then logs an information entry on the local host. Both getters lock a
 * single static object, so creation and loading are serialized.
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
    public class SchemaMapping
    {
        private XmlDocument _factory = null;
        private static object _synch = new object();
        private static SchemaMapping _current = null;

        public static SchemaMapping Current
        {
            get
            {
                lock (SchemaMapping._synch)
                {
                    if (_current == null)
                    {
                        _current = new SchemaMapping();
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
                        // GetValue throws if SchemaMappingFolder is missing from the
                        // configuration, before any file is read.
                        string lPath = (string)objAppSettingsReader.GetValue("SchemaMappingFolder", typeof(String));
                        factory.Load(Path.Combine(lPath, "SchemaMapping.xml"));
                        _factory = factory;


                        EventLog l = new EventLog("TELNORIA", Dns.GetHostName(), "sOrchestration-TELNORIA");
                        l.WriteEntry("Schema Mapping Definition Loading..", EventLogEntryType.Information);
                    }
                    // Callers share this one document and use it outside the lock.
                    return _factory;
                }
            }
        }

    }
}
