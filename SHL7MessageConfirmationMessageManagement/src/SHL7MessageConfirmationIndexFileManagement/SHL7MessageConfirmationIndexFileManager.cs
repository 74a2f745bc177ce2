/*
 * Lazily creates one shared instance, under a lock, that holds an index directory path and an
 * index file name as settable strings. The private helper joins the two with no separator, so
 * IndexPath must end with one: "data\" plus "index.xml" gives "data\index.xml", while "data" would
 * give "dataindex.xml".
 */
using SHL7MessageConfirmationMessageManagement;

namespace SHL7MessageConfirmationIndexFileManagement
{
    //Cette classe est un singleton
    public sealed class SHL7MessageConfirmationIndexFileManager
    {
        private static SHL7MessageConfirmationIndexFileManager instance = null;
        private static readonly object padlock = new object();
        private string indexPath;
		private string indexFileName;

        public string IndexPath
        {
            get { return this.indexPath; }
            set { this.indexPath = value; }
        }

        public string IndexFileName
        {
            get { return this.indexFileName; }
            set { this.indexFileName = value; }
        }

        private string getIndexPathFileName()
        {
            return this.indexPath + this.indexFileName;
        }

        private SHL7MessageConfirmationIndexFileManager() {}

        public static SHL7MessageConfirmationIndexFileManager Instance
        {
            get
            {
                // The lock is taken on every read, not just the first, so callers that arrive at
                // the same time still share a single instance.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new SHL7MessageConfirmationIndexFileManager();
                    }
                    return instance;
                }
            }
        }
    }
}
