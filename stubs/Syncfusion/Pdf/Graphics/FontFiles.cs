// Stand-in for the fonts Syncfusion ships (Syncfusion is paid, not served): a PDFsharp font resolver over the machine's DejaVu or Liberation font files.
using PdfSharp.Fonts;

namespace Syncfusion.Pdf.Graphics;

internal sealed class FontFiles : IFontResolver
{
    private static readonly object Gate = new();
    private static bool installed;

    // Regular, bold, italic, bold italic file names per kind, in order of preference.
    private static readonly Dictionary<string, string[][]> Kinds = new()
    {
        ["sans"] =
        [
            ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"],
            ["LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf"],
            ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"]
        ],
        ["serif"] =
        [
            ["DejaVuSerif.ttf", "DejaVuSerif-Bold.ttf", "DejaVuSerif-Italic.ttf", "DejaVuSerif-BoldItalic.ttf"],
            ["LiberationSerif-Regular.ttf", "LiberationSerif-Bold.ttf", "LiberationSerif-Italic.ttf", "LiberationSerif-BoldItalic.ttf"],
            ["times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf"]
        ],
        ["mono"] =
        [
            ["DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf", "DejaVuSansMono-Oblique.ttf", "DejaVuSansMono-BoldOblique.ttf"],
            ["LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf"],
            ["cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf"]
        ]
    };

    private readonly Lazy<Dictionary<string, string>> files = new(IndexFontFiles);
    private readonly Dictionary<string, byte[]> loaded = new();

    public static void EnsureResolver()
    {
        lock (Gate)
        {
            if (installed)
                return;
            // A resolver the host installed itself wins.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new FontFiles();
            installed = true;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName.ToLowerInvariant();
        var kind = name.Contains("courier") || name.Contains("mono") ? "mono"
            : name.Contains("times") || name.Contains("serif") && !name.Contains("sans") ? "serif"
            : "sans";
        var style = (bold ? 1 : 0) + (italic ? 2 : 0);
        foreach (var candidateKind in new[] { kind, "sans", "serif", "mono" }.Distinct())
        {
            foreach (var set in Kinds[candidateKind])
            {
                if (files.Value.TryGetValue(set[style], out var exact))
                    return new FontResolverInfo(exact);
                if (files.Value.TryGetValue(set[0], out var regular))
                    return new FontResolverInfo(regular, bold, italic);
            }
        }
        // Syncfusion's standard fonts need no font files; here PDF text fails on a machine that
        // has none of these files.
        throw new InvalidOperationException(
            "No font file for PDF text was found (looked for DejaVu or Liberation fonts under the system font folders); install e.g. fonts-dejavu-core.");
    }

    public byte[] GetFont(string faceName)
    {
        lock (loaded)
        {
            if (!loaded.TryGetValue(faceName, out var bytes))
                loaded[faceName] = bytes = File.ReadAllBytes(faceName);
            return bytes;
        }
    }

    private static Dictionary<string, string> IndexFontFiles()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"),
            "/Library/Fonts", "/System/Library/Fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
        };
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                index.TryAdd(Path.GetFileName(file), file);
        }
        return index;
    }
}
