using System;

namespace Zenlavia.Transfer;

/// <summary>
/// The outcome of comparing two files. Size and modified time are always gathered; hashes are
/// only gathered when the sizes match.
/// </summary>
public sealed record CompareResult(
    long LeftSize,
    long RightSize,
    DateTime LeftModifiedUtc,
    DateTime RightModifiedUtc,
    bool SizeEqual,
    bool ModifiedEqual,
    bool HashEqual,
    string? LeftHash,
    string? RightHash)
{
    /// <summary>
    /// True when the files hold the same bytes: equal size plus an equal hash.
    /// </summary>
    public bool ContentEqual => SizeEqual && HashEqual;
}
