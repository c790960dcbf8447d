/*
 * Declares a temp file store: bytes go in with a content type, an optional name and an optional
 * lifetime, and TryGet may return null.
 */
using System;

namespace Silver.Services.TempFile
{
    public interface ITempFileService
    {
        string TempFolder { get; }
        string ExposeFile(byte[] bytes, string contentType, string? fileName = null, TimeSpan? ttl = null);
        string ExposeAndMakeLink(byte[] bytes, string contentType, string? fileName = null, TimeSpan? ttl = null);
        TempFileHandle? TryGet(string id);
    }
}
