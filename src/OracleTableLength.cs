/*
 * Strings of more than 30 characters keep only their last 30 and get one space on each side; a
 * 35-character name becomes 32 characters.
 */
namespace JALVAVEL.QueryEngine
{
    internal static class OracleTableLength
    {
        public static string ToORALength(this string s)
        {
            var newName = s;
            if (newName.Length > 30)
            {
                newName = " " + newName.Substring(newName.Length - 30) + " ";
            }
            return newName;
        }
    }
}
