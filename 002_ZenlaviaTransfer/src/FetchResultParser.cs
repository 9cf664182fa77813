// src/Zenlavia.Transfer/FetchResultParser.cs
using System.Text.Json;

namespace Zenlavia.Transfer;

/// <summary>
/// HostSha256 is null for folders and for files that did not copy.
/// </summary>
public sealed record FetchItem(string Name, string Kind, string Status, string? HostSha256);

public sealed record FetchResult(IReadOnlyList<FetchItem> Items, string? Problem);

public static class FetchResultParser
{
    /// <summary>The remote user writes this file, and it is only a list of checksums.</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>What the host itself reported, keyed by name, so the same value that just arrived can be cross-checked. Folders give none, and a file that did not copy cannot be checked either way.</summary>
    public static IReadOnlyDictionary<string, string> HostHashes(FetchResult r) =>
        r.Items.Where(i => i.Kind == "file" && i.Status == "copied" && i.HostSha256 is not null)
               .ToDictionary(i => i.Name, i => i.HostSha256!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the host's <c>recv-&lt;id&gt;.json</c>. Only the requested leaves count, once each, so a
    /// name the remote user wrote twice or never asked for cannot reach <see cref="HostHashes"/>.
    /// A file that does not parse yet gives a "could not be read" problem with no items: the host may
    /// still be writing it, and the caller tries again.
    /// </summary>
    public static FetchResult Parse(byte[] json, FetchRequest request)
    {
        if (json.Length > MaxBytes) return new FetchResult([], "The host's fetch report is too large and was ignored.");
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || StringProperty(root, "id") != request.Id)
                return new FetchResult([], "The host's fetch report is not for this transfer.");
            var wanted = request.HostPaths.Select(FetchRequest.LeafOf).ToList();
            var byName = new Dictionary<string, FetchItem>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in items.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object || StringProperty(e, "name") is not { } name) continue;
                    // The first entry for a name wins; unrequested names are dropped.
                    if (!wanted.Contains(name, StringComparer.OrdinalIgnoreCase) || byName.ContainsKey(name)) continue;
                    var kind = StringProperty(e, "kind") ?? "";
                    var status = StringProperty(e, "status") ?? "";
                    var sha = StringProperty(e, "sha256");
                    var hostSha = kind == "file" && status == "copied" && sha is { Length: 64 } && sha.All(char.IsAsciiHexDigit) ? sha : null;
                    byName[name] = new FetchItem(name, kind, status, hostSha);
                }
            }
            // A requested item the report does not mention did not come across.
            var result = wanted.Select(w => byName.TryGetValue(w, out var item) ? item : new FetchItem(w, "file", "missing", null)).ToList();
            return new FetchResult(result, null);
        }
        catch (JsonException)
        {
            return new FetchResult([], "The host's fetch report could not be read yet.");
        }
    }

    /// <summary>The string value of a property, or null when it is missing or not a string.</summary>
    internal static string? StringProperty(JsonElement e, string key) =>
        e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
