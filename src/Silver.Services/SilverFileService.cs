/*
 * Identifies a file's format from its leading bytes or from its file name extension, maps a format
 * to a MIME content type, and stores uploaded streams on disk under the SHA-256 hash of their
 * content. GetFileFormat(byte[]) runs the signature checks in a fixed priority order, and for ZIP
 * and OLE containers it looks inside to tell Office document kinds apart. Data that matches no
 * binary signature falls through to text heuristics, which decode it as strict UTF-8 and sniff
 * JSON, XML, HTML and CSV. The string overloads go by extension alone and never read content.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Silver.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;

namespace Silver.Services;

public static class SilverFileService
{
    /// <summary>
    /// The order of the checks settles overlapping signatures, so moving a check can change
    /// results; the first match wins and later checks never run. Null, or fewer than four bytes, is
    /// always Unknown, even for signatures that are shorter.
    /// </summary>
    public static FileFormat GetFileFormat(byte[] data)
    {
        if (data == null || data.Length < 4)
            return FileFormat.Unknown;

        // Executable and PDF headers are checked before any media format.
        if (IsMZ(data))
            return FileFormat.Exe;

        if (IsPdf(data))
            return FileFormat.Pdf;

        if (IsPng(data)) return FileFormat.Png;
        if (IsJpeg(data)) return FileFormat.Jpeg;
        if (IsGif(data)) return FileFormat.Gif;
        if (IsBmp(data)) return FileFormat.Bmp;
        if (IsTiff(data)) return FileFormat.Tiff;
        // WebP shares its first four bytes with WAV and AVI; each of the three checks tells them
        // apart by bytes 8 to 11.
        if (IsWebP(data)) return FileFormat.Webp;
        if (IsIco(data)) return FileFormat.Ico;

        // SVG needs both the control-byte test and a strict UTF-8 decode that starts with an svg
        // tag, or with an XML declaration followed somewhere by one; it is checked before the text
        // branch so it is not reported as Xml.
        if (LooksLikeText(data) && IsSvg(data))
            return FileFormat.Svg;

        // MP3 is tested before AAC because both share a frame sync pattern; IsMp3 leaves frames
        // whose layer bits are zero for IsAac.
        if (IsMp3(data)) return FileFormat.Mp3;
        if (IsWav(data)) return FileFormat.Wav;
        if (IsFlac(data)) return FileFormat.Flac;
        if (IsOgg(data))
        {
            // Ogg is only a container, so the first 8 KiB are searched for the Opus header marker
            // to pick Opus over plain Ogg.
            if (IsOggOpus(data))
                return FileFormat.Opus;
            return FileFormat.Ogg;
        }

        if (IsAac(data)) return FileFormat.Aac;

        if (IsMp4Family(data))
        {
            // Every MP4-family file returns here; DetectMp4Kind falls back to Mp4 for any brand it
            // does not know.
            return DetectMp4Kind(data);
        }

        // Matroska and WebM share one header; IsMkv is true unless the word webm appears in the
        // first 64 KiB, so this returns Webm only when that word is found, and the Mkv check below
        // takes the rest.
        if (IsWebM(data) && !IsMkv(data)) return FileFormat.Webm;
        if (IsAvi(data)) return FileFormat.Avi;
        if (IsMkv(data)) return FileFormat.Mkv;

        if (IsOleCompoundFile(data))
        {
            // An OLE file whose stream names match no Word, Excel or PowerPoint kind returns
            // Unknown here and is never tried against the archive or text checks.
            var kind = DetectOleOfficeKind(data);
            return kind switch
            {
                OleOfficeKind.Word => FileFormat.Doc,
                OleOfficeKind.Excel => FileFormat.Xls,
                OleOfficeKind.PowerPoint => FileFormat.Ppt,
                _ => FileFormat.Unknown
            };
        }

        if (Is7z(data)) return FileFormat.SevenZip;
        if (IsRar(data)) return FileFormat.Rar;
        if (IsGZip(data)) return FileFormat.GZip;
        if (IsBZip2(data)) return FileFormat.BZip2;
        // Tar has no signature at offset zero and needs at least 262 bytes, so it runs after the
        // archives with leading signatures.
        if (IsTar(data)) return FileFormat.Tar;

        // ZIP is opened to look for Office Open XML parts; a ZIP that is not an Office document,
        // or that cannot be opened, is reported as plain Zip.
        if (IsZip(data))
        {
            var kind = DetectOpenXmlKindFromZip(data);
            return kind switch
            {
                OpenXmlKind.WordDocx => FileFormat.Docx,
                OpenXmlKind.WordDocm => FileFormat.Docm,
                OpenXmlKind.ExcelXlsx => FileFormat.Xlsx,
                OpenXmlKind.ExcelXlsm => FileFormat.Xlsm,
                OpenXmlKind.PowerPointPptx => FileFormat.Pptx,
                OpenXmlKind.PowerPointPptm => FileFormat.Pptm,
                _ => FileFormat.Zip
            };
        }

        // A UTF-16 byte-order mark is accepted here because UTF-16 text with ASCII content is full
        // of zero bytes and can fail LooksLikeText.
        if (LooksLikeText(data) || IsUtf16LeBom(data) || IsUtf16BeBom(data))
        {
            var textKind = DetectTextType(data);
            if (textKind != FileFormat.Unknown)
                return textKind;
        }

        return FileFormat.Unknown;
    }

    /// <summary>
    /// Both overloads only chain the lookups; a format with no mapping becomes
    /// application/octet-stream.
    /// </summary>
    public static string GetContentType(byte[] data) => GetContentType(GetFileFormat(data));
    public static string GetContentType(string fileName) => GetContentType(GetFileFormat(fileName));
    /// <summary>
    /// Decides by extension alone, case-insensitively, so a misnamed file gets the format its name
    /// implies; unlisted extensions and names with no extension give Unknown.
    /// </summary>
    public static FileFormat GetFileFormat(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        return ext switch
        {
            ".png" => FileFormat.Png,
            ".jpg" or ".jpeg" => FileFormat.Jpeg,
            ".gif" => FileFormat.Gif,
            ".bmp" => FileFormat.Bmp,
            ".tif" or ".tiff" => FileFormat.Tiff,
            ".webp" => FileFormat.Webp,
            ".svg" => FileFormat.Svg,
            ".ico" => FileFormat.Ico,
            ".mp4" => FileFormat.Mp4,
            ".m4v" => FileFormat.M4v,
            ".mov" => FileFormat.Mov,
            ".avi" => FileFormat.Avi,
            ".mkv" => FileFormat.Mkv,
            ".webm" => FileFormat.Webm,
            ".mp3" => FileFormat.Mp3,
            ".wav" => FileFormat.Wav,
            ".flac" => FileFormat.Flac,
            ".ogg" => FileFormat.Ogg,
            ".opus" => FileFormat.Opus,
            ".aac" => FileFormat.Aac,
            ".m4a" => FileFormat.M4a,
            ".pdf" => FileFormat.Pdf,
            ".json" => FileFormat.Json,
            ".xml" => FileFormat.Xml,
            ".html" or ".htm" => FileFormat.Html,
            ".csv" => FileFormat.Csv,
            ".txt" => FileFormat.Txt,
            ".doc" => FileFormat.Doc,
            ".docx" => FileFormat.Docx,
            ".docm" => FileFormat.Docm,
            ".xls" => FileFormat.Xls,
            ".xlsx" => FileFormat.Xlsx,
            ".xlsm" => FileFormat.Xlsm,
            ".ppt" => FileFormat.Ppt,
            ".pptx" => FileFormat.Pptx,
            ".pptm" => FileFormat.Pptm,
            _ => FileFormat.Unknown
        };
    }
    /// <summary>
    /// Text formats carry an explicit charset parameter while JSON and XML do not; both UTF-16 byte
    /// orders map to the same utf-16 charset, and every unlisted format, executables included,
    /// becomes application/octet-stream.
    /// </summary>
    public static string GetContentType(FileFormat fmt)
    {
        return fmt switch
        {
            FileFormat.Png => "image/png",
            FileFormat.Jpeg => "image/jpeg",
            FileFormat.Gif => "image/gif",
            FileFormat.Bmp => "image/bmp",
            FileFormat.Tiff => "image/tiff",
            FileFormat.Webp => "image/webp",
            FileFormat.Svg => "image/svg+xml",
            FileFormat.Ico => "image/x-icon",

            FileFormat.Mp4 => "video/mp4",
            FileFormat.M4v => "video/x-m4v",
            FileFormat.Mov => "video/quicktime",
            FileFormat.Avi => "video/x-msvideo",
            FileFormat.Mkv => "video/x-matroska",
            FileFormat.Webm => "video/webm",

            FileFormat.Mp3 => "audio/mpeg",
            FileFormat.Wav => "audio/wav",
            FileFormat.Flac => "audio/flac",
            FileFormat.Ogg => "audio/ogg",
            FileFormat.Opus => "audio/opus",
            FileFormat.Aac => "audio/aac",
            FileFormat.M4a => "audio/mp4",

            FileFormat.Pdf => "application/pdf",

            FileFormat.Json => "application/json",
            FileFormat.Xml => "application/xml",
            FileFormat.Html => "text/html; charset=utf-8",
            FileFormat.Csv => "text/csv; charset=utf-8",
            FileFormat.Txt => "text/plain; charset=utf-8",

            FileFormat.Utf8 => "text/plain; charset=utf-8",
            FileFormat.Utf16Le => "text/plain; charset=utf-16",
            FileFormat.Utf16Be => "text/plain; charset=utf-16",
            FileFormat.Ascii => "text/plain; charset=us-ascii",

            FileFormat.Doc => "application/msword",
            FileFormat.Docx => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            FileFormat.Docm => "application/vnd.ms-word.document.macroEnabled.12",

            FileFormat.Xls => "application/vnd.ms-excel",
            FileFormat.Xlsx => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            FileFormat.Xlsm => "application/vnd.ms-excel.sheet.macroEnabled.12",

            FileFormat.Ppt => "application/vnd.ms-powerpoint",
            FileFormat.Pptx => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            FileFormat.Pptm => "application/vnd.ms-powerpoint.presentation.macroEnabled.12",

            FileFormat.Zip => "application/zip",
            FileFormat.Rar => "application/vnd.rar",
            FileFormat.SevenZip => "application/x-7z-compressed",
            FileFormat.GZip => "application/gzip",
            FileFormat.BZip2 => "application/x-bzip2",
            FileFormat.Tar => "application/x-tar",

            FileFormat.Exe => "application/octet-stream",
            FileFormat.Dll => "application/octet-stream",

            _ => "application/octet-stream"
        };
    }



    /// <summary>
    /// Each signature check tests fixed bytes at fixed offsets after checking the length, so a
    /// short array returns false instead of throwing.
    /// </summary>
    public static bool IsPng(byte[] d) => d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47 && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A;
    public static bool IsJpeg(byte[] d) => d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
    public static bool IsGif(byte[] d) => d.Length >= 6 && d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38 && (d[4] == 0x37 || d[4] == 0x39) && d[5] == 0x61;
    /// <summary>
    /// Bytes 6 to 9 must also be zero, which cuts false matches for data that merely starts with
    /// the two-letter BMP marker.
    /// </summary>
    public static bool IsBmp(byte[] d) => d.Length >= 10 && d[0] == 0x42 && d[1] == 0x4D && d[6] == 0 && d[7] == 0 && d[8] == 0 && d[9] == 0;
    /// <summary>
    /// TIFF has a little-endian and a big-endian header, and either is accepted.
    /// </summary>
    public static bool IsTiff(byte[] d) => d.Length >= 4 && ((d[0] == 0x49 && d[1] == 0x49 && d[2] == 0x2A && d[3] == 0x00) || (d[0] == 0x4D && d[1] == 0x4D && d[2] == 0x00 && d[3] == 0x2A));
    public static bool IsWebP(byte[] d) => d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50;
    public static bool IsIco(byte[] d) => d.Length >= 4 && d[0] == 0x00 && d[1] == 0x00 && d[2] == 0x01 && d[3] == 0x00;
    public static bool IsSvg(byte[] d)
    {
        if (!IsUtf8Like(d, out var text)) return false;
        // Leading whitespace is dropped, so an SVG with blank lines before its root tag still
        // matches; the XML declaration case searches all decoded text, at most the 256 KiB that
        // IsUtf8Like decodes.
        text = text.TrimStart();
        return text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
               (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && text.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0);
    }


    public static bool IsPdf(byte[] d) => d.Length >= 4 && d[0] == 0x25 && d[1] == 0x50 && d[2] == 0x44 && d[3] == 0x46;


    public static bool IsMp3(byte[] d)
    {
        if (d.Length < 3) return false;
        // A leading ID3 tag is enough on its own; otherwise the bytes must look like a bare MPEG
        // audio frame header.
        if (d[0] == 0x49 && d[1] == 0x44 && d[2] == 0x33) return true;
        return d.Length > 2 && d[0] == 0xFF && (d[1] & 0xE0) == 0xE0 && (d[1] & 0x06) != 0 && !IsUtf16LeBom(d); // layer 00 is AAC's ADTS header; FF FE is a UTF-16 byte-order mark
    }
    public static bool IsWav(byte[] d) => d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 && d[8] == 0x57 && d[9] == 0x41 && d[10] == 0x56 && d[11] == 0x45;
    public static bool IsFlac(byte[] d) => d.Length >= 4 && d[0] == 0x66 && d[1] == 0x4C && d[2] == 0x61 && d[3] == 0x43;
    public static bool IsOgg(byte[] d) => d.Length >= 4 && d[0] == 0x4F && d[1] == 0x67 && d[2] == 0x67 && d[3] == 0x53;
    public static bool IsOggOpus(byte[] d)
    {
        var len = Math.Min(d.Length, 8192);
        // ASCII decoding turns non-ASCII bytes into question marks, which cannot form the marker,
        // so binary payload does not disturb the search.
        var head = Encoding.ASCII.GetString(d, 0, len);
        return head.Contains("OpusHead", StringComparison.Ordinal);
    }
    public static bool IsAac(byte[] d)
    {
        if (d.Length < 2) return false;
        // The mask keeps the sync bits and the two layer bits of the second byte, so only headers
        // with zero layer bits match; the ID and protection bits are ignored.
        return d[0] == 0xFF && (d[1] & 0xF6) == 0xF0;
    }

    public static bool IsMp4Family(byte[] d)
    {
        if (d.Length < 12) return false;
        // The box type must sit at bytes 4 to 7; the four bytes before it are a box size and are
        // not checked, and twelve bytes are required so the brand at 8 to 11 can be read later.
        return d[4] == 0x66 && d[5] == 0x74 && d[6] == 0x79 && d[7] == 0x70;
    }
    public static FileFormat DetectMp4Kind(byte[] d)
    {
        if (d.Length >= 12)
        {
            // The major brand is four ASCII characters padded with spaces, so Trim turns a padded
            // QuickTime brand into qt and an M4A brand with a trailing space into M4A; comparisons
            // ignore case.
            var brand = Encoding.ASCII.GetString(d, 8, 4).Trim();
            if (brand.Equals("M4A", StringComparison.OrdinalIgnoreCase)) return FileFormat.M4a;
            if (brand.Equals("M4V", StringComparison.OrdinalIgnoreCase)) return FileFormat.M4v;
            if (brand.Equals("qt", StringComparison.OrdinalIgnoreCase)) return FileFormat.Mov;
            if (brand.StartsWith("qt", StringComparison.OrdinalIgnoreCase)) return FileFormat.Mov;
        }
        return FileFormat.Mp4;
    }

    public static bool IsWebM(byte[] d) => d.Length >= 4 && d[0] == 0x1A && d[1] == 0x45 && d[2] == 0xDF && d[3] == 0xA3;
    public static bool IsMkv(byte[] d)
    {
        if (!IsWebM(d)) return false;
        var len = Math.Min(d.Length, 65536);
        var head = Encoding.ASCII.GetString(d, 0, len);
        // The search is case-insensitive over up to 64 KiB, so the word may sit anywhere in that
        // prefix; the header is not parsed.
        if (head.IndexOf("webm", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }
    public static bool IsAvi(byte[] d) => d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 && d[8] == 0x41 && d[9] == 0x56 && d[10] == 0x49 && d[11] == 0x20;

    public static bool IsZip(byte[] d) => d.Length >= 4 && d[0] == 0x50 && d[1] == 0x4B && d[2] == 0x03 && d[3] == 0x04;
    public static bool IsRar(byte[] d)
    {
        // Two signatures are accepted, a 7-byte and an 8-byte form that differ from byte 6 on;
        // each length is checked separately so a 7-byte array can still match the first.
        if (d.Length >= 7 && d[0] == 0x52 && d[1] == 0x61 && d[2] == 0x72 && d[3] == 0x21 && d[4] == 0x1A && d[5] == 0x07 && d[6] == 0x00) return true;
        if (d.Length >= 8 && d[0] == 0x52 && d[1] == 0x61 && d[2] == 0x72 && d[3] == 0x21 && d[4] == 0x1A && d[5] == 0x07 && d[6] == 0x01 && d[7] == 0x00) return true;
        return false;
    }
    public static bool Is7z(byte[] d) => d.Length >= 6 && d[0] == 0x37 && d[1] == 0x7A && d[2] == 0xBC && d[3] == 0xAF && d[4] == 0x27 && d[5] == 0x1C;
    public static bool IsGZip(byte[] d) => d.Length >= 2 && d[0] == 0x1F && d[1] == 0x8B;
    public static bool IsBZip2(byte[] d) => d.Length >= 3 && d[0] == 0x42 && d[1] == 0x5A && d[2] == 0x68;

    public static bool IsTar(byte[] d)
    {
        if (d.Length < 262) return false;
        // Only archives carrying the five-byte marker at offset 257 in their first header are
        // detected; the 262-byte minimum covers exactly that marker.
        return d[257] == 0x75 && d[258] == 0x73 && d[259] == 0x74 && d[260] == 0x61 && d[261] == 0x72;
    }


    public static bool IsOleCompoundFile(byte[] d) => d.Length >= 8 && d[0] == 0xD0 && d[1] == 0xCF && d[2] == 0x11 && d[3] == 0xE0 && d[4] == 0xA1 && d[5] == 0xB1 && d[6] == 0x1A && d[7] == 0xE1;

    private enum OleOfficeKind { Unknown, Word, Excel, PowerPoint }
    private static OleOfficeKind DetectOleOfficeKind(byte[] data)
    {
        // OLE directory entry names are stored as UTF-16LE, so decoding with Encoding.Unicode lets
        // stream names be found as plain strings; the 2,000,000-byte cap bounds time and memory
        // for large files.
        var len = Math.Min(data.Length, 2000000);
        var text = Encoding.Unicode.GetString(data, 0, len);

        // Word is tested first, so a file naming both a Word and a workbook stream is Word. The
        // Excel test also accepts a bare Book name when no PowerPoint stream name is present.
        if (text.IndexOf("WordDocument", StringComparison.OrdinalIgnoreCase) >= 0)
            return OleOfficeKind.Word;
        if (text.IndexOf("Workbook", StringComparison.OrdinalIgnoreCase) >= 0 || (text.IndexOf("Book", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("PowerPoint Document", StringComparison.OrdinalIgnoreCase) < 0))
            return OleOfficeKind.Excel;
        if (text.IndexOf("PowerPoint Document", StringComparison.OrdinalIgnoreCase) >= 0)
            return OleOfficeKind.PowerPoint;

        return OleOfficeKind.Unknown;
    }

    private enum OpenXmlKind { Unknown, WordDocx, WordDocm, ExcelXlsx, ExcelXlsm, PowerPointPptx, PowerPointPptm }
    private static OpenXmlKind DetectOpenXmlKindFromZip(byte[] data)
    {
        try
        {
            // The stream wraps the caller's array read-only, and the archive owns and disposes it.
            using var ms = new MemoryStream(data, writable: false);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

            // Top-level folder prefixes decide the application; when several are present, Word
            // wins over Excel and Excel over PowerPoint.
            bool hasWord = zip.Entries.Any(e => e.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase));
            bool hasXl = zip.Entries.Any(e => e.FullName.StartsWith("xl/", StringComparison.OrdinalIgnoreCase));
            bool hasPpt = zip.Entries.Any(e => e.FullName.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase));

            // The content-types part is read whole only to search it for substrings; a ZIP without
            // it can still be classified from folder prefixes.
            var contentTypesEntry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase));
            string? contentTypes = null;
            if (contentTypesEntry != null)
            {
                using var s = contentTypesEntry.Open();
                using var sr = new StreamReader(s, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                contentTypes = sr.ReadToEnd();
            }

            if (hasWord)
            {
                // Any macroEnabled text anywhere in the content types selects the macro variant,
                // for example a workbook whose content types list the macroEnabled sheet type
                // becomes Xlsm.
                if (contentTypes != null && contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0)
                    return OpenXmlKind.WordDocm;
                return OpenXmlKind.WordDocx;
            }
            if (hasXl)
            {
                if (contentTypes != null && contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0)
                    return OpenXmlKind.ExcelXlsm;
                return OpenXmlKind.ExcelXlsx;
            }
            if (hasPpt)
            {
                if (contentTypes != null && contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0)
                    return OpenXmlKind.PowerPointPptm;
                return OpenXmlKind.PowerPointPptx;
            }

            // Without a known folder prefix the decision falls back to the markup names in the
            // content types, in the same Word, Excel, PowerPoint order.
            if (contentTypes != null)
            {
                if (contentTypes.IndexOf("wordprocessingml", StringComparison.OrdinalIgnoreCase) >= 0)
                    return contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0 ? OpenXmlKind.WordDocm : OpenXmlKind.WordDocx;
                if (contentTypes.IndexOf("spreadsheetml", StringComparison.OrdinalIgnoreCase) >= 0)
                    return contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0 ? OpenXmlKind.ExcelXlsm : OpenXmlKind.ExcelXlsx;
                if (contentTypes.IndexOf("presentationml", StringComparison.OrdinalIgnoreCase) >= 0)
                    return contentTypes.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0 ? OpenXmlKind.PowerPointPptm : OpenXmlKind.PowerPointPptx;
            }

            return OpenXmlKind.Unknown;
        }
        catch
        {
            // A corrupt or truncated archive throws while opening or reading; any such failure
            // becomes Unknown, which GetFileFormat reports as Zip.
            return OpenXmlKind.Unknown;
        }
    }

    /// <summary>
    /// A strict UTF-8 decode picks a structured type by the first non-blank character; the
    /// byte-order-mark and ASCII branches below handle data that is not valid UTF-8.
    /// </summary>
    private static FileFormat DetectTextType(byte[] data)
    {
        if (IsUtf8Like(data, out var text))
        {
            var trimmed = text.TrimStart();
            // A leading brace or bracket is enough for Json; the content is not parsed, so
            // malformed JSON is still labelled Json.
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                return FileFormat.Json;

            if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("<"))
            {
                // Any html tag anywhere in the decoded text makes it Html, even after an XML
                // declaration; every other markup start is Xml.
                if (trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                    return FileFormat.Html;

                return FileFormat.Xml;
            }

            // CSV is the last structured guess and needs only one newline and one comma, so prose
            // with a comma across two lines is also labelled Csv.
            if (LooksLikeCsv(text))
                return FileFormat.Csv;

            return FileFormat.Txt;
        }

        // UTF-16 data fails the strict UTF-8 decode, so a byte-order mark alone names the encoding
        // here.
        if (IsUtf16LeBom(data))
            return FileFormat.Utf16Le;
        if (IsUtf16BeBom(data))
            return FileFormat.Utf16Be;

        if (IsUtf8Bom(data))
        {
            if (IsUtf8Like(data, out _))
                return FileFormat.Utf8;
        }

        // Data that is not valid UTF-8 but has no zero byte and few high bytes is still treated as
        // ASCII text.
        if (IsMostlyAscii(data))
            return FileFormat.Ascii;

        return FileFormat.Unknown;
    }

    /// <summary>
    /// Counts control bytes other than tab, line feed and carriage return in the first 4 KiB and
    /// accepts data when they are under 5 percent. For a 4096-byte sample, 204 such bytes give 4080
    /// &lt; 4096 and pass, while 205 give 4100 and fail. High bytes are not counted, so UTF-8 and
    /// other 8-bit text pass.
    /// </summary>
    private static bool LooksLikeText(byte[] data)
    {
        if (data == null || data.Length == 0) return false;
        var len = Math.Min(data.Length, 4096);
        int control = 0;
        for (int i = 0; i < len; i++)
        {
            byte b = data[i];
            var isAllowedCtrl = b == 9 || b == 10 || b == 13;
            if (b < 32 && !isAllowedCtrl) control++;
        }

        return control * 20 < len;
    }
    private static bool IsUtf8Like(byte[] data, out string text)
    {
        // The out value is null whenever false comes from the catch; callers read it only after a
        // true result.
        text = null!;
        try
        {
            // The decoder throws on invalid byte sequences instead of substituting, and that
            // exception is the signal for not UTF-8.
            var enc = new UTF8Encoding(false, true);
            var start = TrimUtf8Bom(data);
            // At most 256 KiB is decoded, so validity is judged on that prefix only.
            var count = Math.Min(start.Length, 262144);
            while (count > 0 && count < start.Length && (start[count] & 0xC0) == 0x80) count--; // the cut does not split a character
            text = enc.GetString(start, 0, count);

            // Valid UTF-8 may still contain zero characters, which are taken as a sign of binary
            // or UTF-16 data.
            if (text.IndexOf('\0') >= 0) return false;

            return true;
        }
        catch
        {
            return false;
        }
    }
    private static bool LooksLikeCsv(string text)
    {
        // Only the first 4000 characters are sampled, so a long text needs its newline and comma
        // within that prefix.
        var sample = text.Length > 4000 ? text.Substring(0, 4000) : text;
        var lines = sample.Count(c => c == '\n');
        var commas = sample.Count(c => c == ',');
        return lines >= 1 && commas >= 1;
    }

    private static bool IsMostlyAscii(byte[] data)
    {
        // Returns false on any zero byte in the first 4 KiB; otherwise bytes of 128 and up must be
        // fewer than len / 50 in integer division. For 4096 bytes that means under 81, and below
        // 50 bytes the limit is zero, so short data always fails.
        var len = Math.Min(data.Length, 4096);
        int high = 0;
        for (int i = 0; i < len; i++)
        {
            byte b = data[i];
            if (b == 0) return false;
            if (b >= 128) high++;
        }
        return high < len / 50;
    }

    private static bool IsUtf8Bom(byte[] d) => d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF;
    private static bool IsUtf16LeBom(byte[] d) => d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE;
    private static bool IsUtf16BeBom(byte[] d) => d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF;

    /// <summary>
    /// Returns a shortened copy when a BOM is present and the same array otherwise, so callers must
    /// not assume a copy.
    /// </summary>
    private static byte[] TrimUtf8Bom(byte[] data)
    {
        if (IsUtf8Bom(data))
        {
            var newArr = new byte[data.Length - 3];
            Buffer.BlockCopy(data, 3, newArr, 0, newArr.Length);
            return newArr;
        }
        return data;
    }

    /// <summary>
    /// The text test lets a plain text file that starts with the same two letters escape Exe
    /// detection.
    /// </summary>
    private static bool IsMZ(byte[] d) => d.Length >= 2 && d[0] == 0x4D && d[1] == 0x5A && !LooksLikeText(d);

    /// <summary>
    /// Uses the image signature checks of GetFileFormat, SVG included, behind the same null and
    /// four-byte guard.
    /// </summary>
    public static bool IsImage(byte[] data)
    {
        if (data == null || data.Length < 4) return false;
        return IsPng(data) || IsJpeg(data) || IsGif(data) || IsBmp(data) || IsTiff(data)
            || IsWebP(data) || IsIco(data) || (LooksLikeText(data) && IsSvg(data));
    }

    public static bool IsVideo(byte[] data)
    {
        if (data == null || data.Length < 4) return false;
        if (IsMp4Family(data)) return true;
        if (IsWebM(data)) return true;
        if (IsMkv(data)) return true;
        if (IsAvi(data)) return true;
        // This fourth pattern has no matching FileFormat case, so such data passes IsVideo
        // although GetFileFormat does not name it.
        if (data.Length >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && data[3] == 0xBA) return true;
        return false;
    }

    /// <summary>
    /// A successful ImageSharp decode proves the bytes are a readable image, which is disposed at
    /// once; if decoding throws, the signature test decides, so a file ImageSharp cannot load but
    /// whose header matches still returns true.
    /// </summary>
    public static bool IsValidImage(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return false;
        try
        {
            using var _ = SixLabors.ImageSharp.Image.Load(bytes);
            return true;
        }
        catch
        {
            return IsImage(bytes);
        }
    }

    /// <summary>
    /// Opens the file read-only while letting others read, with a 1 MiB async buffer, and returns
    /// the hash as 64 lowercase hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256HexOfFileAsync(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var bytes = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Stores the stream's bytes under root with the lowercase SHA-256 hex of their content as file
    /// name, so equal content lands on one path. It writes a uniquely named temp file first, hashes
    /// that file, then moves it into place; existed is true when the move throws IOException, which
    /// a file already at the final path causes.
    /// </summary>
    public static async Task<(string hashHex, bool existed)> SaveStreamAsHashAsync(Stream input, string root, CancellationToken ct)
    {
        var tmp = Path.Combine(root, $"_upload_{Guid.NewGuid():N}.tmp");
        using var sha = SHA256.Create();
        string hashHex;
        try
        {
            // CreateNew throws if the temp name already exists; the inner block closes the file
            // before it is read back for hashing.
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
            {
                var buffer = new byte[1 << 19];
                int read;
                // The stream is copied in 512 KiB chunks until a read returns zero, with the
                // cancellation token passed to every read and write.
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            hashHex = await ComputeSha256HexOfFileAsync(tmp, ct);
        }
        catch
        {
            // On any failure during copy or hash, cancellation included, the partial temp file is
            // removed best-effort and the original exception is rethrown.
            try { System.IO.File.Delete(tmp); } catch { }
            throw;
        }
        var finalPath = Path.Combine(root, hashHex);
        var existed = false;
        try
        {
            // File.Move without overwrite throws IOException when the destination exists, which
            // leaves the stored copy untouched and marks the upload as a duplicate.
            System.IO.File.Move(tmp, finalPath);
        }
        catch (IOException)
        {
            existed = true;
            // The duplicate temp file is deleted best-effort; a failed delete does not change the
            // result.
            try { System.IO.File.Delete(tmp); } catch { }
        }
        return (hashHex, existed);
    }
}
