using System;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;

using SYMPHONIA3ENGINELib;

using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Symphonia;
using ZALNEZA.TELNORIA.Util;

namespace ZALNEZA.TELNORIA.Pipeline
{
    /// <summary>
    /// Elément de pipe servant à créer un message d'acquittement à partir d'un message de requête
    /// </summary>
    public class PipeAck : IPipelineElement, ISetting, ITracing, IErrors, ISymphoniaFactory
    {
        /// <summary>
        /// Conteneur de la configuration
        /// </summary>
        private PipeSettings m_dsConfig = new PipeSettings();

        /// <summary>
        /// Constante indiquant la colonne servant
        /// de clé pour rechercher la configuration "Configuration_Principale"
        /// </summary>
        private const string CE_MAINCONFIG = "Configuration_Principale";

        /// <summary>
        /// Constante indiquant la clé pour rechercher
        /// la configuration "Active_Trace"
        /// </summary>
        private const string CE_ENABLETRACING = "Active_Trace";

        /// <summary>
        /// Constante indiquant la colonne servant
        /// de clé pour rechercher la configuration "Attachement"
        /// </summary>
        private const string CE_MESSAGEMAPPING = "Attachement";

        /// <summary>
        /// Constante indiquant la clé servant à rechercher la valeur source
        /// dans la configuration "Attachement"
        /// </summary>
        private const string CE_MESSAGEMAPPING_SOURCE = "Source";

        /// <summary>
        /// Constante indiquant la clé servant à rechercher la valeur de destination
        /// dans la configuration "Attachement"
        /// </summary>
        private const string CE_MESSAGEMAPPING_DESTI = "Destination";

        /// <summary>
        /// Constante indiquant la clé servant à rechercher la valeur par défaut
        /// dans la configuration "Attachement"
        /// </summary>
        private const string CE_MESSAGEMAPPING_DEFAU = "ValeurParDefaut";

        /// <summary>
        /// Objet d'utilitaires de Symphonia
        /// </summary>
        private MessageFactory m_factory = null;

        /// <summary>
        /// Objet d'utilitaires de Symphonia
        /// </summary>
        public MessageFactory FactoryObject
        {
            get { return m_factory; }
            set { m_factory = value; }
        }

        /// <summary>
        /// Objet utilisé pour la gestion des trace
        /// </summary>
        private EventLog m_objEvent = null;

        /// <summary>
        /// Objet utilisé pour la gestion des trace
        /// </summary>
        public EventLog EventObject
        {
            set { m_objEvent = value; }
            get { return m_objEvent; }
        }

        /// <summary>
        /// Objet servant a connaître les erreurs des messages
        /// </summary>
        private Errors m_objErrors = null;

        /// <summary>
        /// Objet servant à connaître les erreurs des messages
        /// </summary>
        public Errors ErrorsObject
        {
            set { m_objErrors = value; }
        }

        /// <summary>
        /// Méthode principale utilisée pour l'exécution du code de l'élément de pipe
        /// </summary>
        /// <param name="strInMessage">Message d'entrée</param>
        /// <param name="strOutMessage">Message de sortie</param>
        public void ExecPipeline(ref string strInMessage,
            ref string strOutMessage)
        {
            MessageElementClass objMsaResponse = null;
            MessageElementClass objMsaRequest = null;
            string strErrorMessage = null;
            int intIndex = 0;
            string strValeurIdentificateur = null;
            string strValeur = null;
            string strValeurGeneree = null;
            string strValeurSource = null;
            DateTime dateCoute;

            try
            {
                // Configuration de la trace
                m_blnTraceEnable =
                    m_dsConfig.GetConfigKey(CE_MAINCONFIG,
                    CE_ENABLETRACING).ToString().ToUpper() == "TRUE";

                // Création du message d'acquittement
                objMsaResponse = (MessageElementClass)m_factory.CreateMessage("ACK");

                // Création d'un objet message Symphonia en entrée
                try
                {
                    objMsaRequest = (MessageElementClass)m_factory.Parse(strInMessage);
                }
                catch
                {
                    // When typed parsing fails, the factory is switched to generic messages and
                    // the parse retried; the switch stays on for later calls on this factory.
                    m_factory.CreateGenericMessages = true;
                    objMsaRequest = (MessageElementClass)m_factory.Parse(strInMessage);
                }

                strErrorMessage = "";

                // Code d'acquittement
                if (m_objErrors.Count() > 0)
                {
                    // Any pipeline errors make the acknowledgement "AE" (application error); with
                    // none it is "AA" (accepted), set in the else branch.
                    objMsaResponse.GetElementAt("MSA/AcknowledgementCode").SetValue("AE");
                    // strErrorMessage was just set to "" so this truncation never applies here;
                    // the 80-character cut that takes effect is the one after the identifier is
                    // prepended.
                    if (strErrorMessage.Length >= 80)
                        strErrorMessage = strErrorMessage.Substring(0, 80);

                    for (intIndex = 0; intIndex < m_objErrors.Count(); intIndex++)
                    {
                        // Each error is appended as "code, message" with no separator between
                        // entries, so two errors read like "12, Bad field34, Missing value".
                        strErrorMessage += m_objErrors.Item(intIndex).Code.ToString() +
                            ", " + m_objErrors.Item(intIndex).Message;
                    }
                }
                else
                {
                    objMsaResponse.GetElementAt("MSA/AcknowledgementCode").SetValue("AA");
                }

                //Get identifier value
                strValeurIdentificateur = "";

                try
                {
                    strValeurIdentificateur =
                        objMsaRequest.GetElementAt("PID/PatientIdentifierList[0]/IDNumber").GetValue();
                }
                catch
                {
                    // "-1" marks a request whose PID patient identifier could not be read, so the
                    // ack text still starts with an identifier field.
                    strValeurIdentificateur = "-1";
                }

                // The text always begins with the identifier and a comma, e.g. "12345," for an
                // accepted message or "12345,7, Invalid date" for one with an error.
                strErrorMessage = strValeurIdentificateur + "," + strErrorMessage;

                // Message d'erreur Symphonia ne doit pas dépasser 80 charactères
                strErrorMessage = strErrorMessage.Replace('\n', ' ').Replace('\r', ' ');
                // Line breaks are replaced first so the cut counts visible characters; a
                // 95-character text keeps its first 80, and exactly 80 is left unchanged by
                // Substring(0, 80).
                if (strErrorMessage.Length >= 80)
                    strErrorMessage = strErrorMessage.Substring(0, 80);

                objMsaResponse.GetElementAt("MSA/TextMessage").SetValue(strErrorMessage);

                // Gestion des assignations
                foreach (DataRow objRow in m_dsConfig.Tables[CE_MESSAGEMAPPING].Rows)
                {
                    // La valeur à assigner
                    strValeur = "";
                    strValeurGeneree = "";
                    // La source de la valeur
                    strValeurSource = objRow[CE_MESSAGEMAPPING_SOURCE].ToString();

                    try
                    {
                        // Si c'est une valeur générée
                        if (Regex.IsMatch(strValeurSource, @"^[_]{3}([\w\W]{1,}){0,1}[_]{3}$"))
                        {
                            // Lire la valeur entre délimiteurs
                            strValeurSource = Regex.Matches(strValeurSource,
                                @"^[_]{3}([\w\W]{1,}){0,1}[_]{3}$")[0].Groups[1].Value;

                            // Si la valeur contient des délimiteurs de génération de valeur
                            if (Regex.IsMatch(strValeurSource, @"^[\|]{3}([\w\W]{1,})[\|]{3}$"))
                            {
                                // Lire la valeur spéciale
                                strValeurGeneree = Regex.Matches(strValeurSource,
                                    @"^[\|]{3}([\w\W]{1,})[\|]{3}$")[0].Groups[1].Value;

                                switch (strValeurGeneree)
                                {
                                    case "DATE":
                                        dateCoute = DateTime.Now;
                                        // The stamp is built without separators, year first; at
                                        // 2:05:09.7 with 7 ms on 3 March the tail reads
                                        // ...0302050900 07 padded to "0007", so milliseconds take
                                        // four digits and the whole value is 18 digits long.
                                        strValeur = dateCoute.Year + dateCoute.Month.ToString().PadLeft(2, '0') +
                                            dateCoute.Day.ToString().PadLeft(2, '0') +
                                            dateCoute.Hour.ToString().PadLeft(2, '0') +
                                            dateCoute.Minute.ToString().PadLeft(2, '0') +
                                            dateCoute.Second.ToString().PadLeft(2, '0') +
                                            dateCoute.Millisecond.ToString().PadLeft(4, '0');
                                        break;
                                    default:
                                        strValeur = "";
                                        break;
                                }
                            }
                            else // Sinon c'est juste une constante
                            {
                                strValeur = strValeurSource;
                            }
                        }
                        else // Sinon on a une source en Symphonia
                        {
                            // Lire la valeur dans le message de requête
                            strValeur = objMsaRequest.GetElementAt(objRow[CE_MESSAGEMAPPING_SOURCE].ToString()).GetValue().ToString();
                        }

                        // Mettre la valeur à la quel destination
                        objMsaResponse.GetElementAt(objRow[CE_MESSAGEMAPPING_DESTI].ToString()).SetValue(strValeur);
                    }
                    catch
                    {
                        // When reading the source or writing the destination fails, the row's
                        // default value is written instead; if the destination itself is invalid
                        // this second write throws and aborts the whole acknowledgement through
                        // the outer catch.
                        // Sinon on met la valeur par défaut à la destination
                        strValeur = objRow[CE_MESSAGEMAPPING_DEFAU].ToString();
                        objMsaResponse.GetElementAt(objRow[CE_MESSAGEMAPPING_DESTI].ToString()).SetValue(strValeur);
                    }
                }

                // Get response message content
                strOutMessage = objMsaResponse.GetValue().ToString();

            }
            catch (Exception ex)
            {
                // Si la trace est activée écriture d'une trace d'erreur
                if (m_blnTraceEnable)
                    m_objEvent.WriteEntry("PipeAck: Erreur: " + ex.ToString(), EventLogEntryType.Error);
                // Envoyer un message d'erreur en sortie
                strOutMessage = ex.Message;
            }
        }

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        public PipeAck()
        {
            // Initialisation de la configuration
            m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ENABLETRACING);
            // The trace key is typed Boolean, so its string form is "True" or "False", which is
            // why the value is compared in upper case.
            m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLETRACING].DataType =
                System.Type.GetType("System.Boolean");

            // Each mapping row needs a source, a destination and a default value; rows are applied
            // in table order, so a later row writing the same destination wins.
            m_dsConfig.SetConfigKeyStruct(CE_MESSAGEMAPPING, CE_MESSAGEMAPPING_SOURCE);
            m_dsConfig.SetConfigKeyStruct(CE_MESSAGEMAPPING, CE_MESSAGEMAPPING_DESTI);
            m_dsConfig.SetConfigKeyStruct(CE_MESSAGEMAPPING, CE_MESSAGEMAPPING_DEFAU);
        }

        /// <summary>
        /// Indication qu'il faut enregistrer la trace
        /// </summary>
        private bool m_blnTraceEnable = false;

        /// <summary>
        /// Méthode servant a l'initialisation de l'élément de pipe
        /// </summary>
        public void Initialize()
        {

        }

        /// <summary>
        /// Indication de continuer le pipe tout en ayant une erreur
        /// </summary>
        public bool ContinuOnError
        {
            get
            {
                // Always true: the pipeline continues after this element even when it has produced
                // an error text.
                return true;
            }
        }

        /// <summary>
        /// Retourne la configuration de l'élément
        /// </summary>
        PipeSettings ISetting.Setting
        {
            set { m_dsConfig = value; }
            get { return m_dsConfig; }
        }
    }
}
