/*
 * Reads an XML file into a fresh XmlDocument on each call, under a static lock so loads run one at
 * a time.
 */
using System.Collections.Generic;
using System.Xml.Xsl;

using System.Web;
using System.Net.Mail;
using System.Xml;
using System.IO;


namespace SHL7Library
{
    public class XMLFiles
    {
        private static object _synch = new object();
        private static Dictionary<string, XmlDocument> _XmlFiles = new Dictionary<string, XmlDocument>();

        public static XmlDocument GetXmlFile(string Path)
        {
            lock (XMLFiles._synch)
            {
                XmlDocument xDoc = new XmlDocument();
                // This is set before Load so external DTDs and entities are not fetched.
                xDoc.XmlResolver = null;
                xDoc.Load(Path);
                return xDoc;
            }
        }

    }
}
