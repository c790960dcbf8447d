/*
 * Extension methods that map the web-service content-type enums to strings with switch
 * expressions. Response types get a file type and a MIME type, and request types get a MIME type.
 * Any member not listed falls back to a generic binary default.
 */
namespace Silver.Models.Actions;

// File types and MIME types of the web-service content types.
public static class ContentTypeExtensions
{
    /// <summary>
    /// For example, Archive gives "zip" and Text gives "txt"; any member not listed gives "bin".
    /// </summary>
    public static string GetFileType(this ResponseContentType type) => type switch
    {
        ResponseContentType.Json => "json",
        ResponseContentType.Xml => "xml",
        ResponseContentType.Text => "txt",
        ResponseContentType.Html => "html",
        ResponseContentType.Document => "document",
        ResponseContentType.Image => "image",
        ResponseContentType.Audio => "audio",
        ResponseContentType.Video => "video",
        ResponseContentType.Archive => "zip",
        _ => "bin"
    };

    public static string GetMimeType(this ResponseContentType type) => type switch
    {
        ResponseContentType.Json => "application/json",
        ResponseContentType.Xml => "application/xml",
        ResponseContentType.Text => "text/plain",
        ResponseContentType.Html => "text/html",
        ResponseContentType.Image => "image/*",
        ResponseContentType.Audio => "audio/*",
        ResponseContentType.Video => "video/*",
        ResponseContentType.Archive => "application/zip",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// FormMultipart gives "multipart/form-data"; any other unlisted member gives
    /// "application/octet-stream".
    /// </summary>
    public static string GetMimeType(this RequestContentType type) => type switch
    {
        RequestContentType.Json => "application/json",
        RequestContentType.Xml => "application/xml",
        RequestContentType.Text => "text/plain",
        RequestContentType.FormMultipart => "multipart/form-data",
        _ => "application/octet-stream"
    };
}
