/*
 * Filters or replaces chars above 127 so that strings hold only ASCII.
 */
using System.Text;

namespace Universal.Common.Net.Http.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Drops every char above 127, so the result can be shorter than the input.
    /// </summary>
    internal static string RemoveNonAsciiCharacters(this string @string)
    {
        StringBuilder stringBuilder = new();
        for (int i = 0; i < @string.Length; i++)
        {
            char chr = @string[i];
            if (chr <= 127)
                stringBuilder.Append(chr);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Swaps each char above 127 for the given replacement, keeping the length.
    /// </summary>
    internal static string ReplaceNonAsciiCharacters(this string @string, char replacement)
    {
        StringBuilder stringBuilder = new();
        for (int i = 0; i < @string.Length; i++)
        {
            char chr = @string[i];
            if (chr > 127)
                chr = replacement;
            stringBuilder.Append(chr);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// With '_', "café" becomes "caf_".
    /// </summary>
    public static string ToHttpHeaderSafeString(this string @string)
    {
        return @string.ReplaceNonAsciiCharacters('_');
    }
}
