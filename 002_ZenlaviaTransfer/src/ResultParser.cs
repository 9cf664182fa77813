using System.Text.Json;

namespace Zenlavia.Transfer;

/// <summary>
/// Turns the <c>result.json</c> a transfer left behind into the UI's own shape.
///
/// It reads bytes rather than a file because the source is the device itself.
///
/// Two policies protect the manifest from the result:
/// - The id must match, or the file belongs to a different transfer.
/// - Only the entries this manifest also names are honoured. A path the manifest never listed is
///   ignored, and a listed path with no entry stays <c>missing</c>. Without the second rule a result
///   listing fewer files could make <see cref="TransferResult.AllVerified"/> true while files from the
///   manifest were still unverified.
/// </summary>
public static class ResultParser
{
    /// <summary>A ceiling on the size read from the device, so a corrupt result cannot exhaust memory.</summary>
    public const int MaxBytes = 1_048_576;

    /// <summary>
    /// Whether the result file parses as complete JSON. A retry is worthwhile only while it does not:
    /// a final, well-formed file will not become any more readable.
    /// </summary>
    public static bool LooksComplete(byte[] json)
    {
        // Anything over the ceiling counts as complete, so the caller stops re-reading a file
        // Parse will only reject.
        if (json.Length > MaxBytes) return true; // Too large to ever be a result: do not retry it.
        try
        {
            using var _ = JsonDocument.Parse(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every path in the manifest starts as missing, so each early return below still lists the
    /// whole manifest, in manifest order.
    /// </summary>
    public static TransferResult Parse(byte[] json, DropManifest m)
    {
        var files = m.Files.Select(f =>
            new FileResult(f.Path, "missing", false)).ToList();

        if (json.Length > MaxBytes)
            return new TransferResult(false, files, "The result file is too large and was ignored.");

        try
        {
            // A depth of 8 is enough for an object holding an array of flat objects, and it keeps
            // a deeply nested corrupt file from costing much to parse.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 8,
                AllowTrailingCommas = false,
            });
            var root = document.RootElement;
            // An id that is absent, not a string or different means the file belongs to another
            // transfer, so nothing in it is trusted.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String
                || id.GetString() != m.Id)
            {
                return new TransferResult(false, files,
                    "The result file is not for this transfer.");
            }
            if (!root.TryGetProperty("files", out var entries)
                || entries.ValueKind != JsonValueKind.Array)
            {
                return new TransferResult(false, files,
                    "The result file has no file list.");
            }

            // Paths are matched without regard to case. When a path appears twice, the later entry
            // wins.
            var byPath = new Dictionary<string, (string Status, string Hash)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries.EnumerateArray())
            {
                // Entries that are not objects, or that have no string path, are skipped instead
                // of failing the whole result.
                if (e.ValueKind != JsonValueKind.Object) continue;
                if (e.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
                {
                    var path = p.GetString();
                    if (path is not null)
                    {
                        // A status or hash that is missing or not a string becomes empty. An empty
                        // status is reported as missing further down.
                        var status = e.TryGetProperty("status", out var s)
                            && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
                        var hash = e.TryGetProperty("sha256", out var h)
                            && h.ValueKind == JsonValueKind.String ? h.GetString() ?? "" : "";
                        byPath[path] = (status, hash);
                    }
                }
            }

            files = new List<FileResult>();
            // The manifest drives this loop, so entries for paths it never listed are dropped
            // here.
            foreach (var mf in m.Files)
            {
                if (!byPath.TryGetValue(mf.Path, out var entry))
                {
                    files.Add(new FileResult(mf.Path, "missing", false));
                    continue;
                }
                // An "ok" status alone does not verify a file. The hash the device reported must
                // also equal the manifest's hash, ignoring hex case.
                var verified = entry.Status == "ok"
                    && string.Equals(entry.Hash, mf.Sha256, StringComparison.OrdinalIgnoreCase);
                // Only short, letters-only statuses are shown as they are, so "ok" with a bad hash
                // becomes "hash differs", and anything longer or odd becomes "failed".
                files.Add(new FileResult(mf.Path,
                    verified ? "ok"
                        : entry.Status == ""
                            ? "missing"
                            : entry.Status == "ok"
                                ? "hash differs"
                                : entry.Status.Length is > 0 and <= 20
                                   && entry.Status.All(char.IsAsciiLetter)
                                    ? entry.Status
                                    : "failed",
                    verified));
            }

            // An empty manifest never counts as all verified, because All would be true on an
            // empty list.
            return new TransferResult(
                files.Count > 0 && files.All(f => f.Verified),
                files,
                Problem: null);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return new TransferResult(false, files, "The result file could not be read.");
        }
    }
}
