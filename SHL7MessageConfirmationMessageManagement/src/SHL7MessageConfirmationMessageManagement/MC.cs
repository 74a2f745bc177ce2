using SHL7MessageConfirmationMessageManagement;
using System;
using System.Linq;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using SHL7MessageConfirmation;

namespace SHL7MessageConfirmationMessageManagement
{
    public class MC
    {
        [XmlIgnore]
        private MCHeader header;                        //Header de la confirmation ou l'erreur

        private String t;                               //Type du message MFI_S31, MFI_S32, MFE_MFR
        private DateTime da;                            //Date d'archive
        private String nr;                              //No de requête
        private String s;                               //Statut
        private String mcid;                            //MessageControlID
        private String id;                              //ID de base de données de la confirmaton ou de l'erreur
        [XmlIgnore]
        private String statutID;             //ID de base de données du statut, null dans le cas d'un MFE     
        [XmlIgnore]
        private String statutLongDescription;//Détail du statut reçu, null dans le cas d'une erreur
        [XmlIgnore]
        private String edfn;                            //Error description file name, null dans le cas d'un MFI
        [XmlIgnore]
        private String mcfn;                            //Message confirmation file name, null dans le cas d'un MFE
        [XmlIgnore]
        private String dfn;                             //Demande file name
        [XmlIgnore]
        private String erreurDescription;               //Le message d'erreur, null dans le cas d'un MFI, il est au format Xml à partir des attributs suivants:
        // ex: <Errors><Error><ErrorCode>0</ErrorCode><ErrorDescription>blablabls</ErrorDescription></Error></Errors>  
        [XmlIgnore]
        private String demande;                         //La demande au format xml                               
        [XmlIgnore]
        private String confirmation;                    //La confirmation                            
        /// <summary>
        /// Only this tag is searched for the request number. It is not serialized because it has no
        /// public property.
        /// </summary>
        private String noRequeteTag = "cReq";           //le noRequeteTag est configurable, il s'agit du TAG encapsulant le numéro de requête

        [XmlIgnore]
        public MCHeader Header
        {
            get { return header; }
            set { header = value; }
        }

        public String T
        {
            get { return t; }
            set { t = value; }
        }
        public DateTime DA
        {
            get { return da; }
            set { da = value; }
        }
        public String NR
        {
            get { return nr; }
            set { nr = value; }
        }

        public String S
        {
            get { return s; }
            set { s = value; }
        }
        public String MCID
        {
            get { return mcid; }
            set { mcid = value; }
        }
        public String ID
        {
            get { return id; }
            set { id = value; }
        }
        [XmlIgnore]
        public String StatutID
        {
            get { return statutID; }
            set { statutID = value; }
        }
        [XmlIgnore]
        public String StatutLongDescription
        {
            get { return statutLongDescription; }
            set { statutLongDescription = value; }
        }
        [XmlIgnore]
        public String Edfn
        {
            get { return edfn; }
            set { edfn = value; }
        }
        [XmlIgnore]
        public String Mcfn
        {
            get { return mcfn; }
            set { mcfn = value; }
        }
        [XmlIgnore]
        public String Dfn
        {
            get { return dfn; }
            set { dfn = value; }
        }
        [XmlIgnore]
        public String ErreurDescription
        {
            get { return erreurDescription; }
            set { erreurDescription = value; }
        }
        [XmlIgnore]
        public String Demande
        {
            get { return demande; }
            set { demande = value; }
        }
        [XmlIgnore]
        public String Confirmation
        {
            get { return confirmation; }
            set { confirmation = value; }
        }

        public MC()
        {
        }
        /// <summary>
        /// Every row of every table is copied into the same fields, so when the DataSet holds
        /// several rows the last non-null value of each column wins. DBNull cells are skipped and
        /// leave the field as it was, which is null for a new instance.
        /// </summary>
        public MC(DataSet ds)
        {
            foreach (DataTable table in ds.Tables)
            {
                foreach (DataRow dr in table.Rows)
                {
                    foreach (DataColumn dc in table.Columns)
                    {
                        if (dr[dc] != null && !dr[dc].GetType().ToString().Equals("System.DBNull"))
                        {
                            switch (dc.ColumnName)
                            {
                                case "ID":
                                    ID = dr[dc].ToString();
                                    break;
                                case "ArchiveDate":
                                    // This cast throws InvalidCastException if the column is not a
                                    // DateTime, which aborts the constructor.
                                    DA = (DateTime)dr[dc];
                                    break;
                                case "MessageType":
                                    T = dr[dc].ToString();
                                    break;
                                case "StatutDescription":
                                    S = dr[dc].ToString();
                                    break;
                                case "StatutID":
                                    StatutID = dr[dc].ToString();
                                    break;
                                case "LongDescription":
                                    StatutLongDescription = dr[dc].ToString();
                                    break;
                                case "MessageControlID":
                                    MCID = dr[dc].ToString();
                                    break;
                                case "ConfirmationAsXml":
                                    Confirmation = dr[dc].ToString();
                                    break;
                                case "DemandeServiceAsXml":
                                    Demande = dr[dc].ToString();
                                    break;
                                case "ErrorDescriptionAsXml":
                                    // This assigns the field directly, while the other cases go
                                    // through their properties, but the effect is the same.
                                    erreurDescription = dr[dc].ToString();
                                    break;
                            }
                        }
                    }
                }
            }
        }

        //builds a date string in the dd_MM_yyyy format from the da attribute
        public String GetDateArchiveString()
        {
            return GetDateArchiveString(da);
        }

        public String GetDateArchiveString(DateTime dateArchive)
        {
            return SHL7MessageConfirmationMessageManager.Instance.GetDateArchiveString(dateArchive);
        }

        //builds a time string in the HH_mm_ss_fff format from the da attribute
        public String GetTimeArchiveString()
        {
            return SHL7MessageConfirmationMessageManager.Instance.GetTimeArchiveString(da, false);
        }


        /*
        * Cette méthode doit être appelée de l'extérieur de la sérialisation pour ne pas que les fichiers soient écrits dur le disque 
        * pour une confirmation externe
        */
        public void prepareForSerialization()
        {
            //obtenir le numéro de requête ?
            buildNoRequete();

            //préparer les noms de fichiers
            buildFileNames();

            //faire le write to disc
            writeFilesToDisc();
        }

        private void writeFilesToDisc()
        {
            // The archive copy is written only when history is enabled, but the copy in the
            // messages folder is always written. buildFileNames must have run first, because Mcfn
            // is used on both paths.
            if (SHL7MessageConfirmationMessageManager.Instance.HistoryEnabled)
            {
                //Create subfolders in the RootPath, with the format BasePath + Type + _ + Date
                Directory.CreateDirectory(header.RootPath + getRelativePath());
                //write the message confirmation complete filepath
                writeFileToDisc(Confirmation, header.RootPath, Mcfn);
            }

            // Mcfn has the form "Type\Date\FileName", so splitting on the backslash puts the bare
            // file name at index 2. For example
            // "RSP_K22\26_11_2009\RSP_K22_..._Confirmation_5.xml" gives index 2. If T itself
            // contained a backslash, index 2 would point to the wrong segment.
            String[] splitted = Mcfn.Replace("\\", "?").Split('?');
            string fileName = splitted[2];
            writeFileToDisc(Confirmation, header.MessagesPath, fileName);

        }

        private void writeFileToDisc(String content, String filepath, String relativePathFilename)
        {
            StreamWriter sw = null;
            try
            {
                if (content != null)
                {
                   // This creates only the base folder. The subfolders inside relativePathFilename
                   // must already exist, as writeFilesToDisc makes sure for the archive path.
                   Directory.CreateDirectory(filepath);
                    sw = File.CreateText(filepath + relativePathFilename);
                    sw.WriteLine(content);
                    sw.Close();

                }
            }
            catch (Exception e)
            {
                if (sw != null)
                    sw.Close();
                Console.Out.WriteLine(e.ToString());
                throw;
            }
        }

        //get a relative path from the message type and the message archive date
        //exemple : "RSP_K22\26_11_2009\"
        private String getRelativePath()
        {
            return t + "\\" + GetDateArchiveString() + "\\";
        }
        //gets the common part between the error description, demande and confirmation files
        private String getRelativeBasePathFileNames()
        {
            // Example: type RSP_K22, archive date 24/11/2009 15:25:00.357 and control id MC1 give
            // "RSP_K22\24_11_2009\RSP_K22_24_11_2009_15_25_00_357_MC1". The "_mcid" suffix is left
            // out when MessageControlID is null or empty.
            return getRelativePath() + t + "_" + GetDateArchiveString() + "_" + GetTimeArchiveString() //RSP_K22_24_11_2009_15_25_357
                            + ((mcid != null && !mcid.Equals("")) ? "_" + mcid : ""); //_MC1_
        }

        private void buildFileNames()
        {
            String relBaseFN = getRelativeBasePathFileNames();
            // All three names share the same base, so a confirmation, its request and its error
            // description sort together. Only the confirmation name carries the database ID.
            Mcfn = relBaseFN + "_Confirmation_" + ID + GetfileExtention();
            Dfn = relBaseFN + "_Demande" + GetfileExtention();
            Edfn = relBaseFN + "_ErrDesc" + GetfileExtention();

        }

        private void buildNoRequete()
        {
            if (confirmation != null && !confirmation.Equals(""))
            {
                // The pattern is greedy, so if the tag appears more than once it captures
                // everything from the first opening tag to the last closing tag. If nothing
                // matches, Groups[1] is empty and NR becomes "", not null.
                Match m = Regex.Match(confirmation, getDebutNoRequeteTag() + "(.*)" + getFinNoRequeteTag());
                nr = m.Groups[1].ToString();
            }
        }

        //este methode ajouter les elements specifiques a une confirmation
        public void mergeConfirmationXMLFile()
        {
            if (confirmation == null)
                return;

            String messageTag = "Message";
            String messageControlIdTag = "MessageControlId";
            String messageRelaisTag = "MessageRelais";
            String statutIdTag = "StatutId";
            String statutDescriptionTag = "StatutDescription";
            String statutLongDescriptionTag = "StatutLongDescription";
            String demandeServiceTag = "DemandeService";
            String erreursTag = "Errors";


            /*inserer le message control id s'il n'est pas déjà présent
             n'est inséré généralement que dans les erreurs, mais ne devrait jamais apraitre dans cette executioon derrière cette condition
             ouf !*/
            if (confirmation.IndexOf("<" + messageControlIdTag) == -1)
                confirmation = insertBeforeTag(messageTag, encapsule(messageControlIdTag, MCID), confirmation);


            //inserer la demande de service
            //pout le moment (BuildHl7.parseConfirmationMessage() plaques) ce n'est pas saisie, il y aura possibilité  d'update l'objet par la suite
            if (confirmation.IndexOf("<" + demandeServiceTag) == -1)
            {
                // When there is no request, an empty <DemandeService/> is added so the element is
                // always present. Demande is inserted as-is, so it must already be a complete
                // DemandeService element.
                if (Demande == null || Demande.Equals(""))
                    confirmation = insertBeforeTag(messageTag, encapsule(demandeServiceTag), confirmation);
                else
                    confirmation = insertBeforeTag(messageTag, Demande, confirmation);
            }
            //inserer le message d'errreur s'il n'est pas déjà présent, seulement dans le cas d'un MFE généralment
            if (confirmation.IndexOf("<" + erreursTag) == -1)
            {
                // ErreurDescription is inserted verbatim and is expected to already be an <Errors>
                // block, as in the field example.
                if (ErreurDescription == null || ErreurDescription.Equals(""))
                    confirmation = insertBeforeTag(messageTag, encapsule(erreursTag), confirmation);
                else
                    confirmation = insertBeforeTag(messageTag, ErreurDescription, confirmation);
            }

            //inserer le MessageRelais
            if (confirmation.IndexOf("<" + messageRelaisTag) == -1)
            {
                // MessageRelais gets status details only when StatutID is set. Otherwise it is
                // left empty, which is the case for an MFE.
                if (StatutID == null || StatutID.Equals(""))
                    confirmation = insertBeforeTag(messageTag, encapsule(messageRelaisTag), confirmation);
                else
                {
                    String strMessageRelais = encapsule(messageRelaisTag, encapsule(statutIdTag, StatutID) + encapsule(statutDescriptionTag, S) + encapsule(statutLongDescriptionTag, StatutLongDescription));
                    confirmation = insertBeforeTag(messageTag, strMessageRelais, confirmation);

                }
            }

        }

        public String insertBeforeTag(String tag, String contentToAdd, String contentToReturn)
        {
            // A missing tag or empty content returns the input unchanged, with null turned into
            // "". The same null-to-"" rule applies when the target is null.
            if (tag == null || tag.Equals("") || contentToAdd == null || contentToAdd.Equals(""))
                if (contentToReturn == null)
                    return "";
                else
                    return contentToReturn;
            if (contentToReturn == null)
                return "";
            int debutClose = contentToReturn.LastIndexOf("</" + tag + ">");
            if (debutClose == -1)
                return contentToReturn;
            return contentToReturn.Insert(debutClose, contentToAdd);
        }
        //<tag/>
        public String encapsule(String tag)
        {
            return encapsule(tag, null);
        }
        //<tag>content</tag>
        public String encapsule(String tag, String content)
        {
            // Content is concatenated without escaping, so any '<' or '&' it contains becomes part
            // of the XML.
            if (content == null || content.Equals(""))
                return "<" + tag + "/>";
            else
                return "<" + tag + ">" + content + "</" + tag + ">";
        }

        private String getDebutNoRequeteTag()
        {
            return "<" + noRequeteTag + ">";
        }
        private String getFinNoRequeteTag()
        {
            return "</" + noRequeteTag + ">";
        }
        private String GetfileExtention()
        {
            return ".xml";
        }
        public override string ToString()
        {
            return "ID:            " + id +

            "\nType:          " + t +
            "\ndateArchive:   " + da +
            "\nnoRequete:     " + NR +
            "\nstatut:        " + s +

            "\nconfirmation:  " + confirmation +
            "\ndemande:       " + demande +

            "\nMessageCtrlId: " + mcid +
            "\nErreurDesc:    " + erreurDescription +

            "\nfnErreurDesc:  " + edfn +
            "\nfnDemande:     " + dfn +
            "\nfnConfirmation:" + mcfn +
            "\n";
        }
    }
}
