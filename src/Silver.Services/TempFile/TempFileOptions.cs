namespace Silver.Services.TempFile;

// Where TempFileService keeps exposed files and how long they live.
public sealed class TempFileOptions
{
    public string RootPath { get; set; } = Path.Combine(Path.GetTempPath(), "Silver", "TempFiles");

    // Used when a file is exposed without a TTL, or with one of zero or less.
    public TimeSpan DefaultTtl { get; set; } = TimeSpan.FromHours(1);

    // Longer TTLs are cut to this.
    public TimeSpan MaxTtl { get; set; } = TimeSpan.FromDays(1);
}
