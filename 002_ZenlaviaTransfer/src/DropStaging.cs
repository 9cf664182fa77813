using System.Security.Cryptography;
using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>Build a transfer package from what the operator dragged in: copies the files in a working folder, hashes them, refuses names that are not safe.</summary>
public static class DropStaging
{
    /// <summary>
    /// Counted after every copy has finished, so too many files is only refused once all of them
    /// are already in the staging folder.
    /// </summary>
    public const int MaxFiles = 1500;
    /// <summary>
    /// 2 GB; the free space left after staging may not go below this, checked against the total
    /// size worked out before copying.
    /// </summary>
    public const long MinFreeAfterStaging = 2L << 30;

    private static long SizeOf(string dir)
    {
        long n = 0;
        // A folder dragged in can hold a folder nobody else may read.
        // Ignore those instead of failing the package.
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) n += f.Length;
        }
        catch (Exception) { }
        return n;
    }

    /// <summary>Copies <paramref name="sources"/> into a package folder: subfolders are copied whole, names that fail the rules are renamed or refused.</summary>
    public static async Task<DropManifest> StageAsync(string id, IEnumerable<string> sources, string outDir, string targetFolder,
        bool overwrite, CancellationToken ct, bool enforceDenyList = true, IProgress<StageProgress>? progress = null, bool sanitize = false)
    {
        if (!SendNames.IsSafeTargetFolder(targetFolder, enforceDenyList))
            throw new ArgumentException("The target folder on the host must look like C:\\ZENLAVIA-Incoming (a drive and plain folder names).");
        Directory.CreateDirectory(outDir);
        // Work out how much is coming before starting, so a full drop folder does not fill the sender's disk in the middle.
        long need = 0; foreach (var s in sources) need += Directory.Exists(s) ? SizeOf(s) : File.Exists(s) ? new FileInfo(s).Length : 0;
        // A null from FreeBytes skips the check, so staging goes ahead when the free space cannot
        // be read.
        if (new LocalFileProvider(null).FreeBytes(outDir) is { } free && free - need < MinFreeAfterStaging)
            throw new IOException($"Not enough free space here to stage {need / (1L << 20)} MB (the drop folder is on this PC's disk and ZENLAVIA keeps {MinFreeAfterStaging >> 20} MB spare).");
        var files = new List<ManifestFile>();
        var refused = new List<string>();
        var renamed = new List<string>();
        long done = 0;
        foreach (var source in sources)
        {
            if (Directory.Exists(source))
            {
                // Trailing separators are trimmed first, otherwise GetFileName of "C:\drop\" would
                // be empty.
                var folder = Path.GetFileName(source.TrimEnd('\\', '/'));
                if (SafeName(folder) is not { } to) { refused.Add(folder + "/"); continue; }
                await CopyDir(source, to + "/").ConfigureAwait(false);
            }
            else if (File.Exists(source))
            {
                // A refused single file still lets the other sources go ahead; only an empty
                // package at the end fails.
                if (SafeName(Path.GetFileName(source)) is not { } to) refused.Add(Path.GetFileName(source));
                else await CopyFile(source, to).ConfigureAwait(false);
            }
            else refused.Add(source + " (not found)");
        }
        // The file limit is checked only after copying, and refused entries do not count towards
        // it.
        if (files.Count > MaxFiles)
            throw new InvalidDataException($"Too many files ({files.Count}); send at most {MaxFiles} at a time, or put them in one zip file first.");
        if (files.Count == 0)
            throw new InvalidDataException("Nothing could be staged." + (refused.Count > 0 ? " Refused: " + string.Join(", ", refused.Take(5)) : ""));
        return new DropManifest(id, targetFolder.TrimEnd('\\'), overwrite, files, refused, renamed);

        // The name to send, or null if the name is refused.
        string? SafeName(string name)
        {
            if (SendNames.IsBatchSafe(name)) return name;
            if (!sanitize) return null;
            var to = SendNames.Sanitize(name);
            renamed.Add(name + " -> " + to);
            return to;
        }

        // A name in the package is used by only one file, so one is never copied over another.
        string Unused(string relative)
        {
            // Compared ignoring case because the host is Windows, where "A.txt" and "a.txt" are
            // the same file.
            if (!files.Any(f => string.Equals(f.Path, relative, StringComparison.OrdinalIgnoreCase))) return relative;
            int slash = relative.LastIndexOf('/');
            string folder = slash < 0 ? "" : relative[..(slash + 1)], name = slash < 0 ? relative : relative[(slash + 1)..];
            // For "a.tar.gz" only ".gz" is the extension, so the next free name is "a.tar_1.gz".
            string ext = Path.GetExtension(name), bare = name[..^ext.Length];
            // There is no upper bound; the loop ends at the first suffix not taken, e.g. "x.txt",
            // then "x_1.txt", then "x_2.txt".
            for (int n = 1; ; n++)
            {
                var next = $"{folder}{bare}_{n}{ext}";
                if (!files.Any(f => string.Equals(f.Path, next, StringComparison.OrdinalIgnoreCase))) return next;
            }
        }

        async Task CopyFile(string source, string relative)
        {
            ct.ThrowIfCancellationRequested();
            // The suffix is added before the safety check, so the renamed path must pass the same
            // rules too.
            relative = Unused(relative);
            // Refuse any name that is not ordinary on Windows, instead of fixing it up.
            if (!relative.Split('/').All(SendNames.IsBatchSafe)) { refused.Add(relative); return; }
            var dest = Path.Combine(new[] { outDir }.Concat(relative.Split('/')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    size += read;
                    done += read;
                    progress?.Report(new StageProgress(files.Count, done, need, relative));
                }
            }
            // The entry is added only after a full copy, so a cancelled or failed file never
            // enters the manifest; its partial copy stays on disk.
            files.Add(new ManifestFile(relative, size, Convert.ToHexString(hash.GetHashAndReset())));
            progress?.Report(new StageProgress(files.Count, done, need, relative));
        }

        async Task CopyDir(string dir, string prefix)
        {
            foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                // Links and junctions are refused instead of followed, so a package cannot pull in
                // files from outside the dragged folder or loop forever.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { refused.Add(prefix + entry.Name + " (link)"); continue; }
                // Working files are left out without being listed as refused.
                if (PartFiles.IsWorkingFile(entry.Name)) continue;
                if (entry is DirectoryInfo d)
                {
                    if (SafeName(d.Name) is not { } dirName) { refused.Add(prefix + d.Name + "/"); continue; }
                    await CopyDir(d.FullName, prefix + dirName + "/").ConfigureAwait(false);
                }
                else
                {
                    if (SafeName(entry.Name) is not { } name) { refused.Add(prefix + entry.Name); continue; }
                    await CopyFile(entry.FullName, prefix + name).ConfigureAwait(false);
                }
            }
        }
    }
}
