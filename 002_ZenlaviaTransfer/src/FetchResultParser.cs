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

    /// <summary>The string value of a property, or null when it is missing or not a string.</summary>
    internal static string? StringProperty(JsonElement e, string key) =>
        e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
