/*
 * The culvert window's texts are kept by number. cm returns the number's own invariant text, so
 * the window shows the ids where the texts would stand.
 */
using System.Globalization;

namespace CulvertBuilder
{
    public static class LocalizedStrings
    {
        public static string cm(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
