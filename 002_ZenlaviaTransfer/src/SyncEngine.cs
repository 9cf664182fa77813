namespace Zenlavia.Transfer;

public sealed class SyncOptions
{
    /// <summary>Also plan deleting paths that only exist on the destination side.</summary>
    public bool DeleteExtraneous { get; init; }

    /// <summary>Compare content of same-size files instead of trusting size alone.</summary>
    public bool CompareByHash { get; init; }
}

/// <summary>
/// Size is the source size to transfer. It is presumably zero for directories and deletions.
/// </summary>
public sealed record SyncOperation(SyncKind Kind, string RelativePath, bool IsDirectory, long Size);
