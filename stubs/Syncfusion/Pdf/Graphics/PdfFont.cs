// Stand-in for Syncfusion.Pdf.Graphics.PdfFont, PdfStandardFont, PdfFontFamily and PdfFontStyle (Syncfusion is paid, not served): PDFsharp fonts from the machine's font files.
using PdfSharp.Drawing;

namespace Syncfusion.Pdf.Graphics;

public abstract class PdfFont
{
    protected PdfFont(float size, PdfFontStyle style)
    {
        Size = size;
        Style = style;
    }

    public float Size { get; }

    public PdfFontStyle Style { get; }

    internal abstract string FamilyName { get; }

    internal XFont ToXFont()
    {
        FontFiles.EnsureResolver();
        var style = XFontStyleEx.Regular;
        if (Style.HasFlag(PdfFontStyle.Bold))
            style |= XFontStyleEx.Bold;
        if (Style.HasFlag(PdfFontStyle.Italic))
            style |= XFontStyleEx.Italic;
        if (Style.HasFlag(PdfFontStyle.Underline))
            style |= XFontStyleEx.Underline;
        if (Style.HasFlag(PdfFontStyle.Strikeout))
            style |= XFontStyleEx.Strikeout;
        return new XFont(FamilyName, Size, style);
    }
}

public class PdfStandardFont : PdfFont
{
    public PdfStandardFont(PdfFontFamily fontFamily, float size, PdfFontStyle style) : base(size, style)
    {
        FontFamily = fontFamily;
    }

    public PdfFontFamily FontFamily { get; }

    /// <summary>
    /// Symbol and ZapfDingbats fall back to Helvetica here, whereas Syncfusion's standard fonts
    /// draw them in their own faces.
    /// </summary>
    internal override string FamilyName => FontFamily switch
    {
        PdfFontFamily.Courier => "Courier",
        PdfFontFamily.TimesRoman => "Times",
        _ => "Helvetica"
    };
}

public enum PdfFontFamily
{
    Helvetica,
    Courier,
    TimesRoman,
    Symbol,
    ZapfDingbats
}

[Flags]
public enum PdfFontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strikeout = 8
}
