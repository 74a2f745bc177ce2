using System;
using System.Text.RegularExpressions;

namespace ZALNEZA.TELNORIA.Util
{
    /// <summary>
    /// Esta clase proporciona a TELNORIA los métodos para trabajar la cadenas 
    /// de mejor manera.
    /// </summary>
    public sealed class StringUtilities
    {
        /// <summary>
        /// Este método remueve las líneas de escape como "\n" y "\r"
        /// </summary>
        public static string RemoveEscapeCharacters(string str)
        {
            // Each character is removed on its own, so "\r\n" disappears entirely; tabs and spaces
            // stay.
            return Regex.Replace(str, @"[\n\r]", "");
        }

        /// <summary>
        /// Este método convierte un string en un integer, protegiéndose de posibles errores
        /// de parámetros. Si ocurre un error entregará 0.
        /// </summary>
        public static int StringToInt(string str)
        {
            try
            {
                // Surrounding whitespace and a leading sign are accepted.
                return Int32.Parse(str);
            }
            catch
            {
                // Null, empty, non-numeric and out-of-range text such as "3000000000" all give 0,
                // indistinguishable from "0".
                return 0;
            }
        }
    }
}
