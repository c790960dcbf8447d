namespace Silver.Models;

// A file held in memory: its bytes, name and MIME type.
public class SilverFile
{
    public SilverFile()
    {
    }

    public SilverFile(byte[] content, string fileName, string contentType)
    {
        Content = content;
        FileName = fileName;
        ContentType = contentType;
    }

    public byte[] Content { get; set; }

    public string FileName { get; set; }

    public string ContentType { get; set; }
}
