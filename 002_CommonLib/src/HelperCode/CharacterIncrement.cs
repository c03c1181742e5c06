/*
 * Converts between 1-based column numbers and spreadsheet-style letter names in bijective base 26,
 * so 1 is A, 26 is Z and 27 is AA.
 */
using System;

namespace CommonLib.HelperCode
{
    public class CharacterIncrement
    {
        public static string GetColNameFromIndex(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            while (dividend > 0)
            {
                // Subtracting 1 makes the digits run 0–25. For 28, the modulo is 1, giving B, and
                // the dividend becomes 1; that then gives A, for "AB". Zero or a negative number
                // yields an empty string.
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        public static int GetColNumberFromName(string columnName)
        {
            char[] characters = columnName.ToUpperInvariant().ToCharArray();
            int sum = 0;
            for (int i = 0; i < characters.Length; i++)
            {
                sum *= 26;
                // For "AB": the sum is 1, then 1×26+2 = 28. An empty name gives 0.
                sum += (characters[i] - 65 + 1);
            }
            return sum;
        }
    }
}
