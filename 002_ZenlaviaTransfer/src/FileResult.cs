/*
 * Immutable record of one file's outcome: path, status text and whether it was verified.
 */
namespace Zenlavia.Transfer;

public sealed record FileResult(string Path, string Status, bool Verified);
