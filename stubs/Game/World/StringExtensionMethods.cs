/* Stand-in for the game's StringExtensionMethods: a deterministic string hash (the key of every ZDO value and
   prefab) and the removal of rich-text tags. */
using System.Text.RegularExpressions;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (two interleaved djb2 sums).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }

    static readonly Regex Tags = new Regex("<[^<>]*>");

    /// <summary>The text without its &lt;tags&gt;.</summary>
    public static string RemoveRichTextTags(this string input) => input == null ? null : Tags.Replace(input, "");
}
