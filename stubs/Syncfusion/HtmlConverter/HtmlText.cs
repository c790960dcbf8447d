// Stand-in for the Blink renderer's text (paid, not served): the visible text of an HTML document, one block per line.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Syncfusion.HtmlConverter;

internal static class HtmlText
{
    private static readonly Regex Hidden = new(@"<!--.*?-->|<(script|style|head|template|noscript)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LineBreak = new(@"<br\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListItem = new(@"<li\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Paragraph = new(@"</?(p|h[1-6]|ul|ol|table|blockquote|pre|hr|dl|figure|form|fieldset|address)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Block = new(@"</?(div|li|tr|thead|tbody|tfoot|section|article|header|footer|nav|aside|main|dt|dd|figcaption|caption|body|html)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Cell = new(@"</t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"[ \t\f\v\u00a0]+", RegexOptions.Compiled);

    public static string ToPlainText(string html)
    {
        if (string.IsNullOrEmpty(html))
            return "";
        // Scripts and styles are dropped here, never run or applied as Blink would, so layout
        // comes only from the breaks below.
        var text = Hidden.Replace(html, " ");
        text = text.Replace("\r", "").Replace('\n', ' ');
        text = LineBreak.Replace(text, "\n");
        text = ListItem.Replace(text, "\n\u2022 ");
        text = Cell.Replace(text, "\t");
        // A paragraph-like element leaves a blank line around it, any other block a line break.
        text = Paragraph.Replace(text, "\n\u0001\n");
        text = Block.Replace(text, "\n");
        text = Tag.Replace(text, "");
        text = WebUtility.HtmlDecode(text);

        var result = new StringBuilder();
        var blank = true;
        foreach (var raw in text.Split('\n'))
        {
            var line = Spaces.Replace(raw.Replace('\t', ' '), " ").Trim();
            if (line == "\u0001")
            {
                blank = true;
                continue;
            }
            if (line.Length == 0)
                continue;
            if (result.Length > 0)
                result.Append(blank ? "\n\n" : "\n");
            result.Append(line);
            blank = false;
        }
        return result.ToString();
    }
}
