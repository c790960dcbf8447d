namespace Silver.Models;

// A stored file as IFileService hands it out; no caller reads its parts yet.
public class FileContentModel
{
}
