// src/Zenlavia.Transfer/FetchRequest.cs
using System.Text.Json;
using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>
/// Pulls host paths onto the server: the opposite of the drop flow. The payload is a list of paths
/// the remote user picked, and what comes back is those paths plus a certificate for what arrived.
/// </summary>
public sealed record FetchRequest(string Id, IReadOnlyList<string> HostPaths)
{
    /// <summary>
    /// Upper bound checked by Validate; the generated script grows by a fixed block of lines per
    /// path.
    /// </summary>
    public const int MaxPaths = 50;

    /// <summary>Last component of a backslash path, ignoring trailing backslashes.</summary>
    public static string LeafOf(string hostPath) =>
        hostPath.TrimEnd('\\').Split('\\')[^1];

    /// Why this request would be refused, or null when it would be accepted. The same limits the script enforces, which means a request that fails here never reaches the
    /// script and never reaches the host.
    public string? Validate()
    {
        // The id names the folder and the result file on the redirected drive, so it must be plain letters and digits.
        if (Id.Length is < 8 or > 40 || !Id.All(char.IsAsciiLetterOrDigit))
            return "transfer id";

        // A path is double-quoted into a batch command, and the only thing that ends that quoting early is the quote itself. Names are never altered (a folder is addressed with its
        // original name, and the copy on the server keeps it), so the sanctioned answer when a name fails is to copy that file into the shared folder directly.
        if (HostPaths.Count is > MaxPaths or 0)
            return $"Give between 1 and {MaxPaths} paths.";
        // Case-insensitive because Windows file names are, so "Report.xlsx" and "REPORT.XLSX"
        // would land on the same target.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in HostPaths)
        {
            // Requires "X:\" and at least one character after it; 240 keeps the full path under
            // the classic 260-character limit with room for the script's quoting.
            if (path.Length is < 4 or > 240 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\')
                return "'" + Shorten(path) + "' must look like C:\\Reports\\file.xlsx (a drive, then plain names).";

            // Trailing backslashes are dropped first, so "C:\Logs\" yields the leaf "Logs" just as
            // LeafOf does.
            var parts = path[3..].TrimEnd('\\').Split('\\');
            // Every component is checked, not just the leaf, because the whole path is pasted into
            // batch commands.
            if (parts.Length == 0 || !parts.All(SendNames.IsBatchSafe))
                return "'" + Shorten(path) + "' has a name this route cannot carry (letters, digits, space and . - _ + , = [ ] @ # only). Copy that file into \\\\tsclient yourself instead.";
            // Everything lands in one folder under its last name, so two paths with the same leaf would overwrite each other.
            if (!seen.Add(parts[^1])) return "Two paths end in '" + parts[^1] + "'; send them one at a time.";
        }
        // Null means accepted; Generate relies on this before writing any command.
        return null;
    }

    /// <summary>
    /// Keeps error messages readable: a 200-character path shows its first 60 characters plus an
    /// ellipsis.
    /// </summary>
    private static string Shorten(string s) => s.Length > 60 ? s[..60] + "…" : s;
}
