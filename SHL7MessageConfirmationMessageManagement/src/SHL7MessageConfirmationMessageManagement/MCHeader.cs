using System;

namespace SHL7MessageConfirmationMessageManagement
{
    /// <summary>
    /// Header written once in index.xml: where the confirmation files go, when the last download
    /// ran and how many confirmations the index holds. The history folders (Type\Date\) are made
    /// under RootPath, and every confirmation is also written flat under MessagesPath.
    /// </summary>
    public class MCHeader
    {
        private String rootPath;
        private String messagesPath;
        private DateTime dernierTelechargement;
        private int nombreDeMessages;

        public String RootPath
        {
            get { return rootPath; }
            set { rootPath = value; }
        }

        public String MessagesPath
        {
            get { return messagesPath; }
            set { messagesPath = value; }
        }

        public DateTime DernierTelechargement
        {
            get { return dernierTelechargement; }
            set { dernierTelechargement = value; }
        }

        public int NombreDeMessages
        {
            get { return nombreDeMessages; }
            set { nombreDeMessages = value; }
        }

        //Les chemins suivent le MessageRoot du gestionnaire, qui se termine par un séparateur
        public void buildRootPath()
        {
            rootPath = SHL7MessageConfirmationMessageManager.Instance.MessageRoot;
            messagesPath = rootPath + "Messages\\";
        }
    }
}
