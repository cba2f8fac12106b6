using System;

namespace JALVAVEL.QueryEngine
{
    internal static class StringHelper
    {
        /// <summary>
        /// True only for values that fit in Int32; "3.5" and "99999999999" give false.
        /// </summary>
        public static bool IsNumeric(this string input)
        {
            int IntValue;
            return int.TryParse(input, out IntValue);
        }

        /// <summary>
        /// Returns the last maxLength characters, e.g. "abcdef" with 3 gives "def". Null, empty or
        /// non-positive lengths give "".
        /// </summary>
        public static string Right(this string text, int maxLength)
        {
            //check if the text is valid
            if (string.IsNullOrEmpty(text) || maxLength <= 0)
            {
                return string.Empty;
            }

            //if the maxLenght is bigger then the text
            //return the whole text
            if (maxLength < text.Length)
            {
                return text.Substring(text.Length - maxLength);
            }

            return text;
        }

        /// <summary>
        /// Replace all non alphanumeric characters from string with underscores;
        ///  trim any surround spacing
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ReplaceSpecialCharacters(this string str)
        {
            var sb = new System.Text.StringBuilder();
            var trimmedStr = str.Trim();
            for (int i = 0; i < trimmedStr.Length; i++)
            {
                var c = trimmedStr[i];
                // Only ASCII letters and digits are kept, so accented letters become underscores
                // too; a null input throws.
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            return sb.ToString();
        }
    }
}
