/*
 * Yields matching files from a provider's directory tree until a result cap is reached. Matching
 * is a case-insensitive wildcard on the name plus optional size bounds. A stack of path and depth
 * pairs drives the walk: each popped directory is listed through the provider, its subdirectories
 * are pushed, and its files are filtered and yielded.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Zenlavia.Transfer;

/// <summary>Reads directories depth-first, subdirectories included. A path that will not read (permissions, an I/O error) is skipped.</summary>
public static class FileSearch
{
    public static async IAsyncEnumerable<FileEntry> SearchAsync(IFileProvider provider, string folder, FileSearchOptions? options = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        options ??= new();
        // The wildcard becomes an anchored regex by escaping it and then restoring `*` and `?`.
        // For example, "*.txt" becomes "^.*\.txt$".
        Regex match = new("^" + Regex.Escape(options.Pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        int found = 0;
        Stack<(string Path, int Depth)> todo = new();
        todo.Push((folder, 0));

        while (todo.Count > 0 && found < options.MaxResults)
        {
            ct.ThrowIfCancellationRequested();
            (string Path, int Depth) next = todo.Pop();
            IReadOnlyList<FileEntry> entries;
            try { entries = await provider.ListAsync(next.Path, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { continue; }

            foreach (FileEntry e in entries)
            {
                ct.ThrowIfCancellationRequested();
                // Root is depth 0, so directories deeper than 64 levels are never listed.
                if (e.IsDirectory) { if (next.Depth < 64) todo.Push((e.FullPath, next.Depth + 1)); continue; }
                if (!match.IsMatch(e.Name)) continue;
                if (options.MinSize is { } min && e.Size < min) continue;
                if (options.MaxSize is { } max && e.Size > max) continue;
                yield return e;
                // The count rises only after a yield. With MaxResults 0 or less, the while
                // condition stops before anything is listed.
                if (++found >= options.MaxResults) yield break;
            }
        }
    }
}
