namespace Zenlavia.Transfer;

/// <summary>
/// A file in the drop folder offered for saving: where it is, the relative path it would be saved
/// as (a fetch folder stripped), and whether its type can run programs.
/// </summary>
public sealed record InboxItem(string RelPath, string SaveRelPath, string FullPath, long Size, DateTime ModifiedUtc, bool Risky);

/// <summary>A scan of the drop folder: what may be saved, and what was seen but refused (with why).</summary>
public sealed record InboxScan(IReadOnlyList<InboxItem> Items, IReadOnlyList<string> Refused);
