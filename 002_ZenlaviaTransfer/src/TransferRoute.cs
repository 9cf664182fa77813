// src/Zenlavia.Transfer/TransferRoute.cs
namespace Zenlavia.Transfer;

/// <summary>
/// Names the route a transfer takes from the URIs at either end, so every place that shows or logs
/// a route uses the same names.
/// </summary>
public static class TransferRoute
{
    public const string RdpDrop = "RDP drop";
    public const string Clipboard = "RDP clipboard";
    public const string Smb = "SMB";
    public const string Sftp = "SFTP";
    public const string Local = "Local";

    /// <summary>
    /// A remote end decides the route, whichever side it is on: SFTP before SMB before the RDP drop,
    /// and Local only when neither end is remote.
    /// </summary>
    public static string Of(string sourceUri, string destUri)
    {
        var source = KeyOf(sourceUri);
        var dest = KeyOf(destUri);
        // Priority order matters: a transfer from SFTP to an RDP drop is reported as SFTP,
        // whichever end it is on.
        if (source == Sftp || dest == Sftp) return Sftp;
        if (source == Smb || dest == Smb) return Smb;
        if (source == RdpDrop || dest == RdpDrop) return RdpDrop;
        return Local;
    }

    /// <summary>
    /// A null or empty URI counts as Local rather than throwing.
    /// </summary>
    private static string KeyOf(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return Local;
        // Only the part before the first '|' is matched, so "sftp|…" and "sftp" give the same
        // route.
        var core = uri.Contains('|') ? uri[..uri.IndexOf('|')] : uri;
        if (core.StartsWith(Sftp, StringComparison.OrdinalIgnoreCase)) return Sftp;
        if (core.StartsWith(Smb, StringComparison.OrdinalIgnoreCase)) return Smb;
        // Matched against "rdpdrop", not the display constant "RDP drop", which contains a space.
        if (core.StartsWith("rdpdrop", StringComparison.OrdinalIgnoreCase)) return RdpDrop;
        return Local;
    }
}
