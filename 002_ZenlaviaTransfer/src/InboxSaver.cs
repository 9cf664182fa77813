namespace Zenlavia.Transfer;

using System.Security.Cryptography;

/// <summary>
/// Copies the offered inbox files into a folder the operator chose on this PC.
/// The source is only ever opened for reading; it is deleted only when asked to.
///
/// Each file is read and hashed in one pass and written to a part file. The saved copy is
/// hashed again and compared, and where the host supplied a checksum that is compared too.
/// Only a file that passes every check is renamed into place and stamped with the Mark of
/// the Web.
/// </summary>
public static class InboxSaver
{
    /// <param name="items">What to copy, in the order listed.</param>
    /// <param name="inDir">The local drop folder the items came from. Every item must lie
    /// under it; an item that does not is skipped rather than trusted.</param>
    /// <param name="destFolder">The folder the files are written into, relative paths
    /// preserved (a tree folder lands as a tree folder). Must be a full local path.</param>
    /// <param name="deleteFromDrop">After a confirmed copy, delete the source from the
    /// drop folder.</param>
    /// <param name="hostHashes">Checksums the host computed for the files (relative path →
    /// SHA-256). A saved file that does not match one of these is removed again and named
    /// in the result; files without a listed checksum are checked only against what was
    /// read.</param>
    public static async Task<IReadOnlyList<SavedFile>> SaveAsync(
        IEnumerable<InboxItem> items, string inDir, string destFolder, bool deleteFromDrop,
        IReadOnlyDictionary<string, string>? hostHashes,
        IProgress<StageProgress> progress, CancellationToken ct)
    {
        // Rejects relative paths so GetFullPath cannot resolve them against the process's current
        // directory.
        if (!System.IO.Path.IsPathRooted(destFolder)) throw new ArgumentException("Choose a full folder path to save into.");
        var destRoot = System.IO.Path.GetFullPath(destFolder).TrimEnd('\\', '/');
        System.IO.Directory.CreateDirectory(destRoot);
        // A trailing separator is added so the prefix test cannot match a sibling such as "drop2"
        // for "drop".
        var inRoot = System.IO.Path.GetFullPath(inDir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;

        var list = items.ToList();
        // Progress total comes from the scanned sizes, so done can differ from total if a file
        // changed since the scan.
        var total = list.Sum(i => i.Size);
        long done = 0;
        var results = new List<SavedFile>();

        foreach (var item in list)
        {
            ct.ThrowIfCancellationRequested();
            // Local data; re-validated here rather than trusted from the scan, so a call
            // site that builds items some other way is still checked.
            var rel = item.SaveRelPath.Split('/');
            // Every segment is checked, so "..", empty segments from "//" and unsafe names all
            // fail before any path is built.
            if (rel.Length == 0 || !rel.All(ReceiveNames.IsSafeLocalName)) { results.Add(Fail("name not allowed")); continue; }
            var src = System.IO.Path.GetFullPath(item.FullPath);
            // Case-insensitive to match Windows path comparison.
            if (!src.StartsWith(inRoot, StringComparison.OrdinalIgnoreCase)) { results.Add(Fail("not inside the drop folder")); continue; }

            string? part = null;
            try
            {
                var fi = new System.IO.FileInfo(src);
                // A failure on one file becomes a row and the loop moves on; the rest of the list
                // is still saved.
                if (!fi.Exists) { results.Add(Fail("it is no longer in the drop folder")); continue; }
                if ((fi.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) { results.Add(Fail("it is a link")); continue; }
                if (fi.Length > InboxScanner.MaxFileBytes) { results.Add(Fail("larger than 4 GB")); continue; }

                var target = System.IO.Path.GetFullPath(System.IO.Path.Combine([destRoot, .. rel]));
                // Second containment check on the resolved target, in case a combined segment
                // still escapes destRoot.
                if (!target.StartsWith(destRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    { results.Add(Fail("would leave the chosen folder")); continue; }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                // An existing file or folder is never overwritten; the name gets " (n)" appended
                // instead.
                var final = Unique(target);
                // The copy goes to a part file first, which the scanner hides, so a half-written
                // file never shows under its final name.
                part = PartFiles.PartPath(final);

                var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                try
                {
                    long total2 = 0;
                    try
                    {
                        await using (var fsi = new System.IO.FileStream(src, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1 << 20, System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous))
                        await using (var fso = new System.IO.FileStream(part, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 20, System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous))
                        {
                            var buffer = new byte[1 << 20];
                            int n;
                            while ((n = await fsi.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                            {
                                total2 += n;
                                // Checks the bytes actually read, since the file may have grown
                                // after the length check above.
                                if (total2 > InboxScanner.MaxFileBytes) throw new System.IO.InvalidDataException("larger than 4 GB");
                                hash.AppendData(buffer, 0, n);
                                await fso.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                                done += n;
                                progress?.Report(new StageProgress(results.Count, done, total, item.SaveRelPath));
                            }
                        }
                    }
                    catch (System.IO.IOException) when (System.IO.File.Exists(src))
                    {
                        Cleanup(part);
                        results.Add(Fail("the host is still writing it; try again in a moment"));
                        continue;
                    }
                    // The hash taken while reading is compared with the saved copy, and with
                    // the host's checksum where there is one. Any mismatch removes the part
                    // file, so a bad save never appears on disk.
                    var readHash = System.Convert.ToHexString(hash.GetHashAndReset());
                    // A length change during the copy means the read bytes may not be the file as
                    // it now stands.
                    if (new System.IO.FileInfo(src).Length != total2)
                    {
                        Cleanup(part);
                        results.Add(Fail("it changed while being copied; try again"));
                        continue;
                    }
                    // Reading the part file back catches a write that did not land on disk as
                    // read.
                    var savedHash = await HashFileAsync(part, ct).ConfigureAwait(false);
                    if (!string.Equals(savedHash, readHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Cleanup(part);
                        results.Add(Fail("the saved copy did not match what was read"));
                        continue;
                    }
                    // A file with no entry in hostHashes skips this check; the key is the save
                    // path, not the scanned path.
                    if (hostHashes is not null && hostHashes.TryGetValue(item.SaveRelPath, out var hostHash)
                        && !string.Equals(hostHash, readHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Cleanup(part);
                        results.Add(Fail("it does not match the checksum the host computed: damaged in transit, left in the drop folder"));
                        continue;
                    }
                    // Overwrite is false, so a file created at final since Unique chose it makes
                    // the move throw and the part is cleaned up.
                    System.IO.File.Move(part, final, false);   // whole file appears at once, never half
                    part = null;
                    // A failed stamp is ignored; the file still counts as saved.
                    _ = MarkOfTheWeb.Apply(final);
                    // The source is deleted only after every check passes and the copy is in
                    // place.
                    if (deleteFromDrop) { try { System.IO.File.Delete(src); } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { /* the copy is good; leaving the original is harmless */ } }
                    results.Add(new SavedFile(item.RelPath, final, total2, readHash, true, null));
                }
                finally
                {
                    if (hash is not null) hash.Dispose();
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.IO.InvalidDataException)
            {
                // part is null once the move succeeded, so a completed copy is never deleted here.
                if (part is not null) Cleanup(part);
                results.Add(Fail(ex is System.IO.InvalidDataException ? ex.Message : $"could not be copied ({ex.GetType().Name})"));
            }
            catch (OperationCanceledException)
            {
                // A cancelled save leaves no half-written part file in the chosen folder.
                if (part is not null) Cleanup(part);
                throw;
            }

            // A row that shows the operator what went wrong, not an exception thrown for
            // the whole operation.
            SavedFile Fail(string why) => new(item.RelPath, null, item.Size, null, false, why);
        }
        return results;
    }

    /// <summary>
    /// Deletion failures are swallowed so cleanup never replaces the error being reported.
    /// </summary>
    private static void Cleanup(string path) { try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch (System.IO.IOException) { /* best effort */ } }

    public static string Unique(string path)
    {
        // A folder with that name also counts as taken, since a file cannot be created over it.
        if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path)) return path;
        var dir = System.IO.Path.GetDirectoryName(path)!;
        var stem = System.IO.Path.GetFileNameWithoutExtension(path);
        var ext = System.IO.Path.GetExtension(path);
        // Tries "name (1).ext" up to "name (9999).ext" before giving up.
        for (var n = 1; n < 10000; n++)
        {
            var cand = System.IO.Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!System.IO.File.Exists(cand) && !System.IO.Directory.Exists(cand)) return cand;
        }
        throw new System.IO.IOException("Too many files with that name.");
    }

    /// <summary>SHA-256 of a file, hex uppercase (comparisons in this file are
    /// case-insensitive).</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1 << 20, System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);
        var bytes = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }
}
