using System;

namespace ZALNEZA.TELNORIA.Util
{
    //===========================================================
    //= Error collection class (strongly typed)
    public class Errors : Exception
    {
        /// <summary>
        /// Each add passes the current Count as key, so the indexes Item takes follow insertion
        /// order.
        /// </summary>
        private ErrorsCollection colEr = new ErrorsCollection();

        public Errors()
        { }

        /// <summary>
        /// Returns a new collection with a's errors, then b's. Neither operand changes, and the
        /// Error objects are shared, not copied. A null operand throws NullReferenceException.
        /// </summary>
        public static Errors operator +(Errors a, Errors b)
        {
            Errors operationResult = new Errors();

            for (int i = 0; i < a.Count(); ++i) {
                operationResult.AddError(a.Item(i));
            }

            for (int i = 0; i < b.Count(); ++i) {
                operationResult.AddError(b.Item(i));
            }
            return operationResult;
        }

        /// <summary>
        /// Message and Source are XML-escaped. Code is written as a number and MessageLevel as the
        /// enum name, e.g. &lt;MessageLevel&gt;errError&lt;/MessageLevel&gt;. An empty collection
        /// gives &lt;Errors&gt;&lt;/Errors&gt;.
        /// </summary>
        public static string GetErrorAsXml(Errors errors)
        {
            string retVal = "<Errors>";
            for (int i = 0; i < errors.Count(); ++i) {
                retVal += "<Error>";
                retVal += "<Code>" + errors.Item(i).Code + "</Code>";
                retVal += "<Message>" + System.Security.SecurityElement.Escape(errors.Item(i).Message) + "</Message>";
                retVal += "<MessageLevel>" + errors.Item(i).MessageLevel + "</MessageLevel>";
                retVal += "<Source>" + System.Security.SecurityElement.Escape(errors.Item(i).Source) + "</Source>";
                retVal += "</Error>";
            }
            retVal += "</Errors>";

            return retVal;
        }


        public Errors(long lngCode, string strMessage,
                  Error.ErrorLevel errLevel, string strSource)
        {
            colEr.Add(colEr.Count, new Error(lngCode, strMessage,
                          errLevel, strSource));
        }

        //add a error
        public void AddError(long lngCode, string strMessage,
                  Error.ErrorLevel errLevel, string strSource)
        {
            colEr.Add(colEr.Count, new Error(lngCode, strMessage,
                      errLevel, strSource));

        }
        //add a error object
        public void AddError(Error errOb)
        {
            colEr.Add(colEr.Count, errOb);
        }

        public int Count()
        {
            return colEr.Count;
        }
        //return error object for a given key
        public Error Item(int index)
        {
            // Any failure of the lookup or the cast gives null rather than an exception, so
            // callers must check for null.
            try {
                return (Error)colEr[index];
            } catch {
                return null;

            }
        }
    }



    //=============================================================
    //= Error class
    public class Error
    {
        //Define the error levels
        public enum ErrorLevel
        {
            /// <summary>
            /// Values are numbered by position, from errMinorError = 0 to Semisevere = 7.
            /// GetErrorAsXml writes the name, so renaming a value changes the XML output.
            /// </summary>
            errMinorError, errMajorError, errError, errDebug, ERROR_LVL_CRITICAL, Low, Medium, Semisevere
        }

        private ErrorLevel m_errLevel; //level of error - major or minor
        private long m_lngCode;  //actual error number
        private string m_strMessage; //actual error message
        private string m_strSource; //where the error was raised

        //Class constructor
        public Error(long lngCode, string strMessage,
                     ErrorLevel errLevel, string strSource)
        {
            m_errLevel = errLevel;
            m_lngCode = lngCode;
            m_strMessage = strMessage;
            m_strSource = strSource;
        }

        //Return error message of the actual error
        public string Message
        {
            get { return m_strMessage; }
        }

        //Return where the actual error was raised
        public string Source
        {
            get { return m_strSource; }
        }

        //return the number of the actual error
        public long Code
        {
            get { return m_lngCode; }
        }

        //Return information - whether a minor or major error
        public ErrorLevel MessageLevel
        {
            get { return m_errLevel; }
        }
    }
}
