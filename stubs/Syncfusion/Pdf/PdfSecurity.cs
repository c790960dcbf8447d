// Stand-in for Syncfusion.Pdf.Security.PdfSecurity (Syncfusion is paid, not served): the user password, applied by PDFsharp's encryption.
namespace Syncfusion.Pdf.Security;

public class PdfSecurity
{
    public string UserPassword { get; set; } = "";

    internal void ApplyTo(PdfSharp.Pdf.PdfDocument document)
    {
        if (string.IsNullOrEmpty(UserPassword))
            return;
        document.SecuritySettings.UserPassword = UserPassword;
    }
}
