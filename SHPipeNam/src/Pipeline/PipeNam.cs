/*
 * Validates the insurance-plan identifier in a parsed message against the patient's family name,
 * given name, birth date and sex, as one element of a pipeline. ExecPipeline reads two Boolean
 * keys from the settings dataset that the constructor declares. When validation is on, it parses
 * strInMessage with the factory supplied through FactoryObject, and only checks messages whose
 * first insurance has no company ID, RAMQ or 1. It builds the expected prefix, matches the
 * identifier with a regex, then recomputes a check digit through RAMQDecomposition, GetIndex and
 * the two tables in RAMQValidator. On success the identifier is kept, the company ID is set to 1
 * and both messages are rewritten; mismatches raise critical Errors. FactoryObject, and
 * EventObject when tracing is on, must be assigned before ExecPipeline runs.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using SYMPHONIA3ENGINELib;

namespace ZALNEZA.TELNORIA.Pipeline
{
    /// <summary>
    /// Interface de pipeline
    /// </summary>
	public class PipeNam : ZALNEZA.TELNORIA.Pipeline.IPipelineElement, ZALNEZA.TELNORIA.Setting.ISetting, ZALNEZA.TELNORIA.Symphonia.ISymphoniaFactory, ZALNEZA.TELNORIA.Util.ITracing
    {
        /// <summary>
        /// Section and key names in the settings dataset; the constructor declares both keys under
        /// the main section and ExecPipeline reads them on every call.
        /// </summary>
        const string CE_MAINCONFIG = "Configuration_Principale";
        const string CE_ENABLETRACING = "Active_Trace";
        const string CE_ENABLEVALIDATION = "Active_ValidationNam";

        /// <summary>
        /// The ISetting setter can replace this dataset, and any replacement must still hold both
        /// keys, since ExecPipeline looks them up on each call.
        /// </summary>
        ZALNEZA.TELNORIA.Setting.PipeSettings m_dsConfig = new ZALNEZA.TELNORIA.Setting.PipeSettings();

        /// <summary>
        /// Parser that turns strInMessage into an element tree; it stays null until FactoryObject
        /// is set.
        /// </summary>
        MessageFactoryClass m_FactoryObject;
        System.Diagnostics.EventLog m_objEvent;

        /// <summary>
        /// Refreshed from the settings at the start of every ExecPipeline call rather than fixed at
        /// construction.
        /// </summary>
        bool m_blnTraceEnable = false;

        public PipeNam()
        {

            // Declares both keys and types their columns as Boolean; ExecPipeline still reads the
            // values back as text and compares them case-insensitively with TRUE.
            m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ENABLETRACING);
            m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ENABLEVALIDATION);

            m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLETRACING].DataType = System.Type.GetType("System.Boolean");
            m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLEVALIDATION].DataType = System.Type.GetType("System.Boolean");

        }
        /// <summary>
        /// Gestion hote des évènements Windows
        /// </summary>
        public System.Diagnostics.EventLog EventObject
        {
            // Written to only when the tracing key is true, so it is needed only then.
            get { return m_objEvent; }
            set { m_objEvent = value; }
        }
        /// <summary>
        /// Exécution du pipeline
        /// </summary>
        /// <param name="strInMessage">Message entrant</param>
        /// <param name="strOutMessage">Message sortant</param>
        public void ExecPipeline(ref string strInMessage, ref string strOutMessage)
        {

            // Any casing of TRUE enables tracing; every other value leaves it off.
            m_blnTraceEnable = m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_ENABLETRACING).ToString().ToUpper() == "TRUE" ? true : false;

            bool blnEnableValidation;

            if (m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_ENABLEVALIDATION).ToUpper() == "TRUE")
            {
                blnEnableValidation = true;
                if (m_blnTraceEnable == true) m_objEvent.WriteEntry("PipeNam: Le pipe est Actif", System.Diagnostics.EventLogEntryType.Information);
            }
            else
            {
                blnEnableValidation = false;
                if (m_blnTraceEnable == true) m_objEvent.WriteEntry("PipeNam: Le pipe n'est pas Actif", System.Diagnostics.EventLogEntryType.Information);
            }

            // With validation off, the method returns with both messages unchanged; strOutMessage
            // is written only on the full success path at the end.
            if (blnEnableValidation)
            {

                MessageElementClass objMessageElement;

                TELNORIA.Util.Errors errsIntegrity = new TELNORIA.Util.Errors();

                try
                {
                    // A parse failure becomes a critical Errors exception, while the missing-field
                    // checks below return quietly instead.
                    objMessageElement = (MessageElementClass)m_FactoryObject.Parse(strInMessage);
                }
                catch
                {
                    throw new TELNORIA.Util.Errors(-1, "Impossible de parser le message", TELNORIA.Util.Error.ErrorLevel.ERROR_LVL_CRITICAL, this.ToString());
                }


                string strInsuranceCode = "";
                try
                {
                    // If the first insurance segment cannot be read, the method returns and the
                    // message passes through untouched.
                    strInsuranceCode = ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1")).GetValue().ToString();
                }
                catch
                {
                    return;
                }

                string strInsuranceIDNumber;
                try
                {
                    strInsuranceIDNumber = ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsuranceCompanyID[0]/IDNumber")).GetValue().ToString();
                    // Only an empty company ID, RAMQ in any casing, or 1 is checked further; any
                    // other company ends the method with no change, while an unreadable ID falls
                    // through to the checks.
                    if (strInsuranceIDNumber != "" && strInsuranceIDNumber.ToUpper() != "RAMQ" && strInsuranceIDNumber != "1")
                    {
                        return;
                    }
                }
                catch
                {
                    // Il n'y a pas de compagnie d'assurance
                }

                string strNam;
                try
                {
                    // Without a plan identifier there is nothing to validate, so the method
                    // returns without changes.
                    strNam = ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Identifier")).GetValue().ToString();
                }
                catch
                {
                    return;
                }

                // Decompose
                string sex, month, day, year, nomRamq, prenomRamq, yearLuhnCheck;
                try
                {
                    // The birth date is read as text starting YYYYMMDD: 19650315 gives
                    // yearLuhnCheck 1965, year 65, month 03 and day 15. A shorter date, or a
                    // missing sex or name element, throws and sends control to the catch.
                    yearLuhnCheck = ((IMessageElement)objMessageElement.GetElementAt("PID/DateTimeOfBirth")).GetValue().ToString().Substring(0, 4);
                    sex = ((IMessageElement)objMessageElement.GetElementAt("PID/Sex")).GetValue().ToString();
                    year = ((IMessageElement)objMessageElement.GetElementAt("PID/DateTimeOfBirth")).GetValue().ToString().Substring(2, 2);
                    month = ((IMessageElement)objMessageElement.GetElementAt("PID/DateTimeOfBirth")).GetValue().ToString().Substring(4, 2);
                    day = ((IMessageElement)objMessageElement.GetElementAt("PID/DateTimeOfBirth")).GetValue().ToString().Substring(6, 2);
                    // The family name is cut to 3 characters and the given name to 1, e.g.
                    // Sainte-Marie gives STM and Élise gives E.
                    nomRamq = FormatNomForNam(((IMessageElement)objMessageElement.GetElementAt("PID/PatientName[0]/FamilyName")).GetValue().ToString(), 3);
                    prenomRamq = FormatPrenomForNam(((IMessageElement)objMessageElement.GetElementAt("PID/PatientName[0]/GivenName")).GetValue().ToString(), 1);
                }
                catch
                {
                    // Les informations démographique sont incomplètent
                    ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Identifier")).SetValue("");
                    ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Text")).SetValue(strNam);
                    // After the identifier is moved into Text and cleared, the edited message
                    // replaces strInMessage; strOutMessage is left as it was and no exception is
                    // raised.
                    strInMessage = objMessageElement.GetValue();
                    return;
                }

                // Correcteur de mois
                if (sex == "F")
                    month = (System.Convert.ToInt32(month) + 50).ToString();

                // 1) Validation "de base", est-ce bon selon le format RAMQ?
                string strRAMQCheck;
                // For female patients, 50 has just been added to the month, so March becomes 53.
                // The expected prefix is family name, initial, year, month and day, e.g. GAR, M,
                // 65, 53 and 15 give GARM655315.
                string regEx = nomRamq + prenomRamq + year + month + day;
                // The identifier must be that prefix, then one character from the listed set, then
                // a final digit: 12 characters in all, e.g. GARM65531518. Case is ignored because
                // both sides are uppercased.
                if (System.Text.RegularExpressions.Regex.IsMatch(strNam.ToUpper(), "^" + regEx.ToUpper() + "[1-9QWERTYUPASDFGHJKLZXCVBNM][0-9]$"))
                {
                    // 2) Charvalidator
                    strRAMQCheck = strNam.ToUpper().Substring(strNam.Length - 1, 1);

                    // 3) Validation du validateur
                    if (RAMQValidator(strNam.ToUpper(), yearLuhnCheck, strRAMQCheck))
                    {
                        ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Identifier")).SetValue(strNam);

                        ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Text")).SetValue("");
                        ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsuranceCompanyID[0]/IDNumber")).SetValue("1");
                    }
                    else
                    {
                        // A well-formed identifier whose check digit does not match stops the
                        // pipeline with a critical error; no message field is changed on this
                        // path.
                        throw new TELNORIA.Util.Errors(-1, "Erreur Validation RAMQ (validateur), Nam :" + strNam, TELNORIA.Util.Error.ErrorLevel.ERROR_LVL_CRITICAL, this.ToString());
                    }
                }
                else
                {
                    ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Identifier")).SetValue("");
                    ((IMessageElement)objMessageElement.GetElementAt("Insurance[0]/IN1/InsurancePlanID/Text")).SetValue(strNam);
                    // A prefix mismatch moves the identifier into Text and clears it on the parsed
                    // element, then raises a critical error.
                    throw new TELNORIA.Util.Errors(-1, "Erreur Validation de base du Nam, Nam :" + strNam, TELNORIA.Util.Error.ErrorLevel.ERROR_LVL_CRITICAL, this.ToString());
                }

                // Both messages receive the serialized tree, with the identifier kept, Text
                // cleared and the company ID set to 1.
                strOutMessage = objMessageElement.GetValue();
                strInMessage = objMessageElement.GetValue();
            }

        }

        /// <summary>
        /// Returns the position of a single-character string in A to Z followed by 0 to 9: A gives
        /// 0, Z gives 25, 0 gives 26 and 9 gives 35. Any other string, including lowercase, gives
        /// -1. The 36 positions line up with the 36 entries of the weight table in RAMQValidator.
        /// </summary>
        private int GetIndex(string schar)
        {
            string[] CharCodes = new string[]{"A", "B", "C", "D", "E", "F", "G", "H", 
            "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X",
            "Y", "Z", "0", "1", "2", "3", "4", "5", 
            "6", "7", "8", "9"};

            for (int ix = 0; ix < CharCodes.Length; ix++)
            {
                if (CharCodes[ix] == schar)
                {
                    return ix;
                }
            }
            return -1;
        }
        /// <summary>
        /// Applique l'algoritme NAM/RAMQ
        /// </summary>
        /// <param name="Nam">NAM</param>
        /// <param name="YearOfBirth">Année de naissance</param>
        /// <param name="charValidator">Caractère de validation du NAM</param>
        /// <returns></returns>
        private bool RAMQValidator(string Nam, string YearOfBirth, string charValidator)
        {
            // One weight per GetIndex position, so a character's weight is weight[GetIndex(c)],
            // e.g. G is at position 6 and takes 199.
            int[] weight = new int[]{ 193, 194, 195, 196, 197, 198, 199,200, 
        	     201, 209, 210, 211, 212, 213,214,215,216,217, 226, 227, 228, 229,230,231, 232,233,
        	     240, 241,242, 243, 244, 245, 246, 247,248,249 };

            // One multiplier per character of the 14-character string built by RAMQDecomposition,
            // applied by position.
            int[] multiplier = new int[]{1,3,7,9,1,7,1,3,4,5,7,6,9,1};

            // For GARM65531518 with birth year 1965, this gives GARM1965F03151.
            string strNamClean = RAMQDecomposition(Nam, YearOfBirth);

            // Appliquer l'algorithme à la chaine
            int Test = 0;


            for (int i = 0; i < strNamClean.Length; i++)
            {
                int tmp = GetIndex(strNamClean.Substring(i, 1));
                // Builds a weighted sum, e.g. the leading G adds 199 × 1; the string length must
                // not exceed the 14 multipliers.
                Test += weight[tmp] * multiplier[i];
            }

            // Only the last decimal digit of the sum is compared with the identifier's final
            // character, which ExecPipeline passes in.
            string CharValidator = Test.ToString().Substring(Test.ToString().Length - 1, 1);
            if (charValidator == CharValidator)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Décomposition du NAM
        /// </summary>
        /// <param name="Nam">NAM</param>
        /// <param name="YearOfBirth">Année de naissance</param>
        /// <returns></returns>
        private string RAMQDecomposition(string Nam, string YearOfBirth)
        {
            // Exemple de match: GARM00000007 ou GARM19650090
            // Le code doit accepter 6 caractère pour la date, ex AAMMJJ

            string NameComposition = Nam.Substring(0, 4);
            // The century comes from the first two digits of the birth year and the year from
            // identifier positions 4 and 5, so 19 and 65 give 1965.
            string BirthDate = YearOfBirth.Substring(0, 2) + Nam.Substring(4, 2);
            // Positions 6 and 7 hold the month; a value over 12 is taken as female and has 50
            // removed, so 53 gives F03 and 03 gives M03.
            int intSex = System.Convert.ToInt16(Nam.Substring(6, 2));
            string Sex = "";
            if (intSex > 12)
            {
                intSex = intSex - 50;
                Sex = "F" + intSex.ToString().PadLeft(2, '0');

            }
            else
            {
                Sex = "M" + intSex.ToString().PadLeft(2, '0');
            }
            // Positions 8 to 10 are copied through as they are: the day digits and the character
            // before the final digit, e.g. 15 and 1. The final digit itself is not part of the
            // result.
            string qCheckers = Nam.Substring(8, 2);
            string CharValidator = Nam.Substring(10, 1);

            // A 12-character identifier yields 14 characters here, matching the multiplier table.
            return NameComposition + BirthDate + Sex + qCheckers + CharValidator;

        }

        private string FormatNomForNam(string input, int length)
        {
            // Prefix handling runs first on the uppercased name; then punctuation and spaces are
            // dropped, accents are removed, and XXX pads short names so Substring stays in range
            // for lengths up to 3. For example, Li gives LIX and an empty name gives XXX.
            string strResult = RemoveAccents(RemoveSpecialCaracters(RemoveST(input))) + "XXX";
            return strResult.Substring(0, length);
        }

        private string FormatPrenomForNam(string input, int length)
        {
            // Does the same cleanup without the saint-prefix handling or uppercasing; ExecPipeline
            // uppercases the whole prefix before matching.
            string strResult = RemoveAccents(RemoveSpecialCaracters(input)) + "XXX";
            return strResult.Substring(0, length);
        }
        /// <summary>
        /// Gérer les préfixe ST-, STE-, SAINT- et SAINTE- (avec tiret ou espace)
        /// </summary>
        /// <returns></returns>
        private string RemoveST(string input)
        {
            // Each check runs on the result of the previous ones, and the trailing hyphen or space
            // is required: SAINTONGE stays as it is, while ST-JEAN becomes STJEAN and SAINTE-FOY
            // becomes STFOY.
            string strResult = input.ToUpper();

            if (strResult.StartsWith("ST-") || strResult.StartsWith("ST "))
            {
                strResult = "ST" + strResult.Substring(3);
            }
            if (strResult.StartsWith("STE-") || strResult.StartsWith("STE "))
            {
                strResult = "ST" + strResult.Substring(4);
            }
            if (strResult.StartsWith("SAINT-") || strResult.StartsWith("SAINT "))
            {
                strResult = "ST" + strResult.Substring(6);
            }
            if (strResult.StartsWith("SAINTE-") || strResult.StartsWith("SAINTE "))
            {
                strResult = "ST" + strResult.Substring(7);
            }

            return strResult;
        }
        /// <summary>
        /// Enlève les occents
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string RemoveAccents(string input)
        {
            // Create instance of encoding for non-accent chars
            string strFormD = input.Normalize(System.Text.NormalizationForm.FormKD);
            // FormKD splits accented letters into a base letter plus combining marks. Encoding to
            // ASCII with an empty replacement then drops every non-ASCII character, so É becomes E
            // and characters with no ASCII base disappear.
            System.Text.Encoding encNonAccent = System.Text.Encoding.GetEncoding(
                System.Text.Encoding.ASCII.CodePage,
                new System.Text.EncoderReplacementFallback(""),
                new System.Text.DecoderReplacementFallback("")
            );

            // Convert string to byte array
            byte[] bytSansAccents = encNonAccent.GetBytes(strFormD);

            // Pull out the values. Will implicilty convert to ASCII.
            return System.Text.Encoding.ASCII.GetString(bytSansAccents);
        }
        /// <summary>
        /// Enlève les caractères spéciaux
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string RemoveSpecialCaracters(string input)
        {
            // Each Replace removes every occurrence of one character; spaces and apostrophes go
            // too, so D'Amour ends up giving DAM.
            input = input.Replace("!", "");
            input = input.Replace("@", "");
            input = input.Replace("#", "");
            input = input.Replace("$", "");
            input = input.Replace("%", "");
            input = input.Replace("^", "");
            input = input.Replace("&", "");
            input = input.Replace("*", "");
            input = input.Replace("(", "");
            input = input.Replace(")", "");
            input = input.Replace("_", "");
            input = input.Replace("-", "");
            input = input.Replace("=", "");
            input = input.Replace("+", "");
            input = input.Replace("}", "");
            input = input.Replace("]", "");
            input = input.Replace("[", "");
            input = input.Replace("{", "");
            input = input.Replace("'", "");
            input = input.Replace("\"", "");
            input = input.Replace(":", "");
            input = input.Replace(";", "");
            input = input.Replace("?", "");
            input = input.Replace("/", "");
            input = input.Replace(".", "");
            input = input.Replace(">", "");
            input = input.Replace("<", "");
            input = input.Replace(",", "");
            input = input.Replace(" ", "");
            return input;
        }


        //-----------------------------------------------------------------------------
        // Interface
        //-----------------------------------------------------------------------------
        public void Initialize()
        {
        }
        #region "IPipelineElement"

        public bool ContinuOnError
        {
            get { return false; }
        }
        #endregion

        #region "ISetting"
        // Lecture du Fichier .Config (Paramètres) 
        ZALNEZA.TELNORIA.Setting.PipeSettings ZALNEZA.TELNORIA.Setting.ISetting.Setting
        {
            get { return m_dsConfig; }
            set { m_dsConfig = value; }
        }
        #endregion

        #region "ISymphoniaFactory"
        // Pour trafiquer dans le message
        public MessageFactory FactoryObject
        {
            get { return m_FactoryObject; }
            // The cast means a MessageFactory of any other implementing type raises
            // InvalidCastException here rather than during parsing.
            set { m_FactoryObject = (MessageFactoryClass)value; }

        }
        #endregion

    }
}
