/*
 * Keeps compiled XSL transforms in a static dictionary keyed by path. Each path is loaded and
 * logged once, and later calls return the stored transform, all under one lock.
 */
using System.Collections.Generic;
using System.Xml.Xsl;

using System.Diagnostics;
using System.Web;
using System.Net.Mail;
using System.Net;

using System.IO;


namespace SHL7Library
{
    /// <summary>
    /// Cache to store el XslfILe
    /// </summary>
    public class XSLFiles
    {
        private static object _synch = new object();
        private static Dictionary<string, XslTransform> _XslFiles = new Dictionary<string, XslTransform>();

        public static XslTransform GetXslFile(string Path)
        {
          
            lock (XSLFiles._synch)
            {
                // Keys are compared as exact strings, so a relative and an absolute path to one
                // file get separate entries.
                if (XSLFiles._XslFiles.ContainsKey(Path))
                    return XSLFiles._XslFiles[Path];
                XslTransform lxsl = new XslTransform();
                lxsl.Load(Path);
                // The transform is added only after Load succeeds, so a failed load is retried on
                // the next call.
                XSLFiles._XslFiles.Add(Path, lxsl);

                // Log the event
                EventLog l = new EventLog("TELNORIA", Dns.GetHostName(), "sOrchestration-TELNORIA");
                l.WriteEntry("File :" + Path + " Loading..", EventLogEntryType.Information);
                return lxsl;
            }
        }
    }
}
