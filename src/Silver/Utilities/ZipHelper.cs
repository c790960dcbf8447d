/*
 * Maps the archive type to a compression SharpCompress can write, then writes each name and byte
 * array as one entry into an in-memory archive and returns its bytes.
 */
using SharpCompress.Common;
using SharpCompress.Writers;

namespace Silver.Utilities;

// Packs files (name -> bytes) into one archive.
public static class ZipHelper
{
    public static byte[] Compress(Dictionary<string, byte[]> files, CompressionType compressionType, ArchiveType archiveType)
    {
        ArgumentNullException.ThrowIfNull(files);
        switch (archiveType)
        {
            case ArchiveType.Zip:
                break;
            case ArchiveType.Tar:
                // A tar archive compresses as a whole: deflate means tar.gz.
                if (compressionType == CompressionType.Deflate)
                {
                    compressionType = CompressionType.GZip;
                }

                break;
            case ArchiveType.GZip:
                if (files.Count != 1)
                {
                    throw new NotSupportedException("A GZip archive holds exactly one file.");
                }

                // GZip always uses GZip compression, whatever was passed.
                compressionType = CompressionType.GZip;
                break;
            default:
                throw new NotSupportedException($"Writing {archiveType} archives is not supported.");
        }

        using MemoryStream output = new();
        using (IWriter writer = WriterFactory.OpenWriter(output, archiveType, new WriterOptions(compressionType) { LeaveStreamOpen = true }))
        {
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                using MemoryStream content = new(file.Value ?? Array.Empty<byte>());
                // A null byte array becomes an empty entry, and every entry is stamped with the
                // local time.
                writer.Write(file.Key, content, DateTime.Now);
            }
        }

        // Taken only after the writer is disposed, since disposing it writes the archive's closing
        // data.
        return output.ToArray();
    }
}
