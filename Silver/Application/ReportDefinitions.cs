using Silver.Security;

namespace Silver.Application;

// The report definitions of one solution template, kept encrypted with the template's key.
public class ReportDefinitions
{
    public Guid TemplateID { get; set; }

    public string Definitions { get; set; }

    public bool Decrypted { get; set; }

    public void Decrypt(Decryptor decryptor)
    {
        if (!Decrypted)
        {
            Definitions = decryptor.Decrypt(Definitions);
            Decrypted = true;
        }
    }
}
