using System.Security.Cryptography;
using System.Text;

namespace Zenlavia.Transfer;

/// <summary>
/// What a drop package holds: the files staged for the host with their SHA-256, and what was left
/// out. The receive script, the progress view and the result parser all work from it.
/// </summary>
public sealed record DropManifest(string Id, string TargetFolder, bool Overwrite, IReadOnlyList<ManifestFile> Files,
    IReadOnlyList<string> Refused, IReadOnlyList<string> Renamed)
{
    /// <summary>
    /// A fingerprint of the package for the audit log, so the staged files and the result can be
    /// tied to one manifest. Covers the id, target, overwrite flag and every file's path, size and hash.
    /// </summary>
    public string Hash()
    {
        var sb = new StringBuilder().Append(Id).Append('\n').Append(TargetFolder).Append('\n').Append(Overwrite ? '1' : '0').Append('\n');
        foreach (var f in Files) sb.Append(f.Path).Append('|').Append(f.Size).Append('|').Append(f.Sha256).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}

/// <summary>One staged file: its forward-slash path inside the package, size and upper-case hex SHA-256.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);
