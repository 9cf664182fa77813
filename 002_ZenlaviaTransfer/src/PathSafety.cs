namespace Zenlavia.Transfer;

/// <summary>
/// Name and location rules for the file panes and the engine: a single name never carries a
/// folder, and a copy never lands on or inside its own source.
/// </summary>
public static class PathSafety
{
    /// <summary>
    /// A plain name: not empty, "." or "..", and without folders, drive letters or ':' (nor
    /// control characters), so combining it can never leave the folder it is meant for.
    /// </summary>
    public static bool IsSafeName(string name) =>
        !string.IsNullOrEmpty(name) && name is not ("." or "..")
        && !name.Any(c => c is '/' or '\\' or ':' || char.IsControl(c));

    /// <summary>Returns the name, or throws IOException naming where it was found.</summary>
    public static string RequireSafeName(string name, string? context = null) =>
        IsSafeName(name) ? name
            : throw new IOException($"Unsafe name '{name}'" + (context is null ? "" : " (" + context + ")") + ". Nothing was copied under it.");

    /// <summary>Case-insensitive where the store's separator is '\' (a Windows volume).</summary>
    public static bool SameLocation(IFileProvider p, string a, string b) =>
        string.Equals(Normalize(p, a), Normalize(p, b), Comparison(p));

    /// <summary>True when <paramref name="candidate"/> is <paramref name="container"/> or lies below it.</summary>
    public static bool IsSameOrInside(IFileProvider p, string candidate, string container) =>
        SameLocation(p, candidate, container)
        || Normalize(p, candidate).StartsWith(Normalize(p, container).TrimEnd(p.Separator) + p.Separator, Comparison(p));

    private static StringComparison Comparison(IFileProvider p) =>
        p.Separator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Normalize(IFileProvider p, string path)
    {
        if (p is LocalFileProvider) path = Path.GetFullPath(path);
        var trimmed = path.TrimEnd(p.Separator);
        // A root such as "/" would trim to nothing.
        return trimmed.Length == 0 ? path : trimmed;
    }
}
