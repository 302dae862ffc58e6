namespace ZipClean;

public sealed class ArchiveEntry
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long Packed { get; set; }
    public bool IsDir { get; set; }
    public bool Encrypted { get; set; }
    public string Modified { get; set; } = "";
    public string Method { get; set; } = "";
}

public sealed class CompressOptions
{
    public ArchiveFormat Format;
    public CompressLevel Level = CompressLevel.Normal;
    public string? Password;
    /// <summary>
    /// These defaults apply only where the format supports them; Solid is on unless turned off
    /// explicitly.
    /// </summary>
    public bool EncryptNames = true;
    public bool Solid = true;
    public string? VolumeSize;
}

public sealed class EngineResult
{
    public int ExitCode;
    public string StdOut = "";
    public string StdErr = "";
    public bool Ok => ExitCode == 0;
    /// <summary>
    /// Trimmed so an empty stderr does not leave a trailing newline; empty output yields an empty
    /// string.
    /// </summary>
    public string Combined => (StdOut + "\n" + StdErr).Trim();
}
