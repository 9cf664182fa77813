namespace Zenlavia.Transfer;

/// <summary>
/// Options for <see cref="IFileProvider.SearchAsync"/>.
/// </summary>
public sealed class FileSearchOptions
{
    /// <summary>Only files at least this many bytes. Null means no minimum.</summary>
    public long? MinSize { get; init; }

    /// <summary>Only files at most this many bytes. Null means no maximum.</summary>
    public long? MaxSize { get; init; }

    /// <summary>Glob pattern matched against file names, e.g. <c>*.log</c>. Defaults to <c>*</c>.</summary>
    public string Pattern { get; init; } = "*";

    /// <summary>Safety cap on returned results. Defaults to 1000.</summary>
    public int MaxResults { get; init; } = 1000;
}
