namespace Zenlavia.Transfer;

/// <summary>
/// A transfer's outcome, read from the <c>result.json</c> the bootstrap wrote or written by ZENLAVIA Drop
/// itself. Each file verifies only if its attributable copy finished bit for bit.
/// </summary>
/// <param name="AllVerified">
/// True only when every expected file was reported and verified. False for a partial transfer,
/// a failed file, or no result at all.
/// </param>
/// <param name="Files">
/// One entry per expected file, in manifest order. A file the bootstrap did not init, or whose
/// entry was missing, carries <c>missing</c> rather than being dropped from the list.
/// </param>
/// <param name="Problem">
/// Why the outcome is in doubt when the result is missing or unreadable. Null when <c>Files</c>
/// fully describes it.
/// </param>
public sealed record TransferResult(bool AllVerified, IReadOnlyList<FileResult> Files, string? Problem);
