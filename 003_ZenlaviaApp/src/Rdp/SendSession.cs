using System.IO;
using System.Security.Cryptography;
using Zenlavia.Core;
using Zenlavia.Transfer;

namespace Zenlavia.App.Rdp;

/// <summary>
/// ZENLAVIA's per-host send drive: a folder substituted as a free drive letter that is ZENLAVIA's,
/// not the connection's. It is shared into the session and removed again on dispose.
/// </summary>
public sealed class SendSession : IDisposable
{
    private bool _disposed;

    private SendSession(string root, char letter)
    {
        Root = root;
        Letter = letter;
        OutDir = Path.Combine(root, "out");
        InDir = Path.Combine(root, "in");
    }

    public string Root { get; }
    public char Letter { get; }
    public string OutDir { get; }
    public string InDir { get; }
    public string ScriptPath => Path.Combine(Root, "zenlavia-receive.cmd");
    public string ResultPath => Path.Combine(InDir, "result.json");
    /// <summary>What the operator runs on the remote host.</summary>
    public string HostCommand => $"cmd /c copy /y \\\\tsclient\\{Letter}\\zenlavia-receive.cmd \"%TEMP%\\zenlavia-receive.cmd\" && \"%TEMP%\\zenlavia-receive.cmd\"";
    public string FetchScriptPath => Path.Combine(Root, "zenlavia-fetch.cmd");
    public string FetchCommand => $"cmd /c copy /y \\\\tsclient\\{Letter}\\zenlavia-fetch.cmd \"%TEMP%\\zenlavia-fetch.cmd\" && \"%TEMP%\\zenlavia-fetch.cmd\"";
    /// <summary>What the liveness poller watches for.</summary>
    public string PingPath => Path.Combine(InDir, "zenlavia-ping.txt");
    /// <summary>
    /// With no space before '&gt;', echo writes the text without a trailing space.
    /// </summary>
    public string PingCommand => $"cmd /c echo ZENLAVIA drop drive reachable> \\\\tsclient\\{Letter}\\in\\zenlavia-ping.txt";

    public static string DropParent(string dataRoot) => Path.Combine(dataRoot, "drop");

    /// <summary>
    /// A drive to carry one send to one host. Null when no drive letter is free, which the
    /// caller must treat as a condition to explain, not a send to proceed with anyway.
    /// </summary>
    public static SendSession? Create(string dropParent)
    {
        // The folder name is the first 12 hex characters of a new GUID.
        string root = Path.Combine(dropParent, Guid.NewGuid().ToString("N")[..12]);
        // The in and out folders exist before the letter is substituted, so the host sees them
        // from the start.
        Directory.CreateDirectory(Path.Combine(root, "out"));
        Directory.CreateDirectory(Path.Combine(root, "in"));
        char? letter = SubstDrive.Create(root);
        // With no free letter, the folder is removed. An IOException leaves it for SweepOrphans.
        if (letter is null)
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
            return null;
        }
        return new SendSession(root, letter.Value);
    }

    /// <summary>
    /// Crash leftovers: drive letters still substituted under the drop folder, and drop
    /// directories older than an hour. Letters are only removed when no other ZENLAVIA is running.
    /// </summary>
    public static void SweepOrphans(string dropParent)
    {
        try
        {
            // A count of 1 or less means no other ZENLAVIA process is running. Otherwise its
            // letters may still be live, so they are kept.
            if (System.Diagnostics.Process.GetProcessesByName("ZENLAVIA").Length <= 1)
            {
                var removed = SubstDrive.RemoveAllUnder(dropParent);
                if (removed.Count > 0)
                {
                    AppLog.Info($"Removed leftover drop drive letter(s): {string.Join(", ", removed.Select(l => l + ":"))}");
                }
            }
        }
        catch (Exception e) { AppLog.Warn($"Drop drive letter sweep: {e.Message}"); }
        try
        {
            if (!Directory.Exists(dropParent)) { return; }
            foreach (DirectoryInfo d in new DirectoryInfo(dropParent).EnumerateDirectories())
            {
                // Directories not written for over an hour are deleted. One that fails to delete
                // is skipped.
                if (DateTime.UtcNow - d.LastWriteTimeUtc > TimeSpan.FromHours(1))
                {
                    try { d.Delete(recursive: true); }
                    catch (Exception) { /* still in use */ }
                }
            }
        }
        catch (Exception e) { AppLog.Warn($"Drop sweep: {e.Message}"); }
    }

    public void Dispose()
    {
        // Dispose runs only once. Letter removal and folder deletion are tried separately, so a
        // failure in one still attempts the other.
        if (_disposed) { return; }
        _disposed = true;
        try { SubstDrive.Remove(Letter); }
        catch (Exception e) { AppLog.Warn($"subst remove: {e.Message}"); }
        try { Directory.Delete(Root, recursive: true); }
        catch (Exception e) { AppLog.Warn($"Drop cleanup: {e.Message}"); }
    }
}
