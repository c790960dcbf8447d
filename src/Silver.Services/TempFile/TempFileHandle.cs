namespace Silver.Services.TempFile;

// A stored temporary file: its content id, where the bytes are, and how to serve them until it expires.
public sealed record TempFileHandle(string Id, string FilePath, string ContentType, string? FileName, DateTimeOffset ExpiresUtc);
