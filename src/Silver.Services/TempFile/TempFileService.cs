using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Silver.Services.TempFile
{
    /// <summary>
    /// Handles creation and retrieval of *temporary content files*.
    /// Files are content-addressable by SHA256, stored in <see cref="TempFileOptions.RootPath"/>,
    /// and automatically expire based on a time-to-live (TTL) policy.
    /// </summary>
    public sealed class TempFileService : ITempFileService
    {
        // shape of the sidecar .json we write next to each data file
        private sealed class Meta
        {
            public string FilePath { get; set; } = default!;
            public string ContentType { get; set; } = default!;
            public string? FileName { get; set; }
            public DateTimeOffset ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Sidecars are read back with these same options, and property matching is case-sensitive.
        /// If the naming policy changes, existing sidecars load with default values, and their
        /// default ExpiresUtc makes TryGet treat them as expired and delete them.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private readonly TempFileOptions _opt;

        /// <summary>Absolute path where temporary files are stored.</summary>
        public string TempFolder { get; internal set; }

        /// <summary>
        /// Creates a new instance of <see cref="TempFileService"/> using the provided options.
        /// Ensures that the temporary folder exists.
        /// </summary>
        public TempFileService(IOptions<TempFileOptions> options)
        {
            _opt = options.Value;
            // Storage paths below use _opt.RootPath, so reassigning TempFolder later does not move
            // where files are written or read.
            TempFolder = _opt.RootPath;
            Directory.CreateDirectory(TempFolder);
        }

        /// <summary>
        /// Convenience helper that exposes a file and returns a relative link
        /// to the endpoint: <c>/api/files/{id}</c>.
        /// </summary>
        /// <param name="bytes">Binary content of the file.</param>
        /// <param name="contentType">MIME type (e.g., image/png).</param>
        /// <param name="fileName">Optional suggested filename for downloads.</param>
        /// <param name="ttl">Optional TTL override; defaults to <see cref="TempFileOptions.DefaultTtl"/>.</param>
        public string ExposeAndMakeLink(byte[] bytes, string contentType, string? fileName = null, TimeSpan? ttl = null)
        {
            var id = ExposeFile(bytes, contentType, fileName, ttl);
            return $"/api/files/{id}";
        }

        /// <summary>
        /// Exposes (persists) a new file and returns its ID.
        /// </summary>
        /// <remarks>
        /// <para>File IDs are derived from the SHA256 hash of the content.</para>
        /// <para>Storing identical content multiple times will reuse the same file if it exists.</para>
        /// </remarks>
        /// <param name="bytes">Raw bytes to store.</param>
        /// <param name="contentType">MIME type of the file.</param>
        /// <param name="fileName">Optional suggested filename.</param>
        /// <param name="ttl">TTL override (clamped to <see cref="TempFileOptions.MaxTtl"/>).</param>
        /// <returns>A 64-character lowercase hex identifier.</returns>
        public string ExposeFile(byte[] bytes, string contentType, string? fileName = null, TimeSpan? ttl = null)
        {
            if (bytes is null || bytes.Length == 0) throw new ArgumentException("bytes is empty.", nameof(bytes));
            if (string.IsNullOrWhiteSpace(contentType)) throw new ArgumentException("contentType is required.", nameof(contentType));

            var id = ComputeSha256Hex(bytes);
            // A null ttl uses DefaultTtl, and the result still passes through ClampTtl.
            var expires = DateTimeOffset.UtcNow.Add(ClampTtl(ttl ?? _opt.DefaultTtl));

            var dataPath = Path.Combine(_opt.RootPath, id + ".data");
            var metaPath = Path.Combine(_opt.RootPath, id + ".json");

            // The sidecar is rewritten, so the latest call's content type, file name and expiry
            // apply to everyone holding this id. A shorter TTL also shortens it for earlier
            // callers.
            if (File.Exists(dataPath))
            {
                // content already stored; just refresh metadata/TTL
                WriteMeta(metaPath, dataPath, contentType, fileName ?? id, expires);
                return id;
            }

            var created = false;
            try
            {
                // CreateNew throws IOException if the file already exists. created is set only
                // after the open succeeds, so the catch deletes only a file this call created.
                using var fs = new FileStream(dataPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                created = true;
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
            }
            catch (IOException)
            {
                // a failed write leaves no partial file behind
                if (created) { SafeDelete(dataPath); throw; }
                // another thread may have created the file between checks
                if (!File.Exists(dataPath)) throw;
            }

            // The sidecar is written after the data. TryGet starts from the sidecar, so a data
            // write that threw above leaves nothing to find.
            WriteMeta(metaPath, dataPath, contentType, fileName ?? id, expires);
            return id;
        }

        /// <summary>
        /// Attempts to retrieve a previously stored file by its ID.
        /// </summary>
        /// <returns>
        /// A <see cref="TempFileHandle"/> with file streaming and metadata, or <c>null</c>
        /// if not found or expired (expired files are purged).
        /// </returns>
        public TempFileHandle? TryGet(string id)
        {
            if (!IsValidId(id)) return null;
            // IsValidId also accepts uppercase, and lowercasing maps that to the stored name,
            // which matters on case-sensitive file systems.
            id = id.ToLowerInvariant(); // ids are written in lowercase hex

            var metaPath = Path.Combine(_opt.RootPath, id + ".json");
            // Because the id is limited to 64 hex characters, it cannot add directory segments to
            // this path.
            if (!File.Exists(metaPath)) return null;

            Meta? meta;
            try
            {
                // Any read or parse failure returns null and leaves the sidecar in place.
                meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath), JsonOpts);
            }
            catch
            {
                return null; // corrupted metadata -> treat as not found
            }
            // A sidecar holding the JSON literal null deserializes to null.
            if (meta is null) return null;

            // expired?
            if (DateTimeOffset.UtcNow > meta.ExpiresUtc)
            {
                // best-effort cleanup
                SafeDelete(meta.FilePath);
                SafeDelete(metaPath);
                return null;
            }

            if (!File.Exists(meta.FilePath))
            {
                // metadata points to a missing file -> clean and report missing
                SafeDelete(metaPath);
                return null;
            }

            return new TempFileHandle(
                Id: id,
                FilePath: meta.FilePath,
                ContentType: meta.ContentType,
                FileName: meta.FileName,
                ExpiresUtc: meta.ExpiresUtc);
        }

        /// <summary>
        /// Clamps a TTL value to <see cref="TempFileOptions.MaxTtl"/>; non-positive values fall back to
        /// <see cref="TempFileOptions.DefaultTtl"/>.
        /// </summary>
        private TimeSpan ClampTtl(TimeSpan ttl) =>
            ttl > _opt.MaxTtl ? _opt.MaxTtl : (ttl <= TimeSpan.Zero ? _opt.DefaultTtl : ttl);

        /// <summary>
        /// Computes the SHA256 hash of the provided bytes, returning lowercase hex.
        /// </summary>
        public static string ComputeSha256Hex(byte[] bytes)
        {
            // A fresh instance per call means no hash object is shared between concurrent callers.
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(bytes);
            // 32 hash bytes become 64 hex characters. ToHexString emits uppercase, so the result
            // is lowercased to match stored names.
            return Convert.ToHexString(hash).ToLowerInvariant(); // 64 chars
        }

        /// <summary>
        /// Validates an ID to ensure it is a valid SHA256 hex string.
        /// </summary>
        private static bool IsValidId(string? id)
        {
            // 64 is the hex length of a 32-byte SHA256 hash.
            if (string.IsNullOrWhiteSpace(id) || id.Length != 64) return false;
            foreach (char c in id)
            {
                bool ok =
                    (c is >= '0' and <= '9') ||
                    (c is >= 'a' and <= 'f') ||
                    (c is >= 'A' and <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the JSON metadata sidecar for a stored file.
        /// </summary>
        public static void WriteMeta(string metaPath, string dataPath, string contentType, string fileName, DateTimeOffset expiresUtc)
        {
            var meta = new Meta
            {
                FilePath = dataPath,
                ContentType = contentType,
                FileName = fileName,
                ExpiresUtc = expiresUtc
            };
            File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, JsonOpts));
        }

        /// <summary>
        /// Attempts to delete a file, ignoring any errors (used during cleanup).
        /// </summary>
        private static void SafeDelete(string path)
        {
            // A null path is fine here: File.Exists returns false for it, as happens when TryGet
            // deletes for a sidecar whose FilePath did not load.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
