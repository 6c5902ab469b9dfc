using System.Text;
using System.Text.RegularExpressions;

namespace VfpDocs;

/// <summary>
/// Makes a help page's stray '&lt;' characters (as in <c>IF a&lt;b</c>) safe for the HTML parser.
/// </summary>
public static class HtmlText
{
    // What opens markup: a comment, a DOCTYPE, a processing instruction, or a whole start or end
    // tag up to its '>'.
    static readonly Regex Markup = new Regex(
        @"\G(?:<!--|<!DOCTYPE|<\?|</?[A-Za-z][A-Za-z0-9:_-]*(?:\s+(?:[^<>""']|""[^""]*""|'[^']*')*)?/?>)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string EscapeStrayLessThan(string html)
    {
        int n;
        return EscapeStrayLessThan(html, out n);
    }

    /// <summary>Every '&lt;' that does not open markup becomes &amp;lt;; count says how many.</summary>
    public static string EscapeStrayLessThan(string html, out int count)
    {
        count = 0;
        if (string.IsNullOrEmpty(html) || html.IndexOf('<') < 0) return html ?? "";
        StringBuilder sb = new StringBuilder(html.Length + 16);
        for (int i = 0; i < html.Length; i++)
        {
            if (html[i] == '<' && !Markup.IsMatch(html, i))
            {
                sb.Append("&lt;");
                count++;
            }
            else
            {
                sb.Append(html[i]);
            }
        }
        return sb.ToString();
    }
}
