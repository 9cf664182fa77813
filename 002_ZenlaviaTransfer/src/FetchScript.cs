// src/Zenlavia.Transfer/FetchScript.cs
using System.Text;

namespace Zenlavia.Transfer;

/// <summary>
/// The .cmd the remote user runs to pull things back: copy each requested path onto the redirected
/// drive, checksum what landed, and write a certificate there that ZENLAVIA reads over the same channel.
///
/// Why full paths instead of copy-pasting: the user picks files in a File Explorer window, and a host
/// path is always sitting in its address bar. Nothing needs to be selected, typed, or even known, and
/// a folder comes across whole.
/// </summary>
public static class FetchScript
{
    /// <summary>
    /// Throws ArgumentException for a non-letter drive or a request that Validate refuses, so no
    /// script is ever produced from unchecked paths.
    /// </summary>
    public static string Generate(FetchRequest r, char driveLetter)
    {
        if (!char.IsAsciiLetter(driveLetter)) throw new ArgumentException("drive letter");
        var reason = r.Validate();
        if (reason is not null) throw new ArgumentException(reason);
        // Upper-cased only after validation, so 'e' and 'E' give the same \\tsclient path.
        driveLetter = char.ToUpperInvariant(driveLetter);

        var sb = new StringBuilder();

        // CRLF line endings, as cmd.exe expects in a .cmd file.
        void L(string s = "") => sb.Append(s).Append("\r\n");

        L("@echo off");
        L("setlocal EnableExtensions");
        L("rem ZENLAVIA fetch script for transfer " + r.Id + ". It copies " + r.HostPaths.Count + " item(s) from this computer to the redirected drive,");
        L("rem checks each file with certutil and writes a result file. It changes nothing on this computer.");
        // Both destination and result file are keyed by the id, so separate fetches never share a
        // folder.
        L("set \"DST=\\\\tsclient\\" + driveLetter + "\\in\\recv-" + r.Id + "\"");
        L("set \"RES=\\\\tsclient\\" + driveLetter + "\\in\\recv-" + r.Id + ".json\"");
        // Errors are discarded so a folder left by an earlier run does not print noise.
        L("mkdir \"%DST%\" 2>nul");
        L("echo ZENLAVIA: copying to the redirected drive ...");
        // The result file is opened before anything is copied, and each item's line is appended as that item finishes.
        L("> \"%RES%\" echo {\"id\":\"" + r.Id + "\",\"items\":[");

        // Every item but the last ends with a comma and the list is closed at the end, so a result file without
        // its closing line means the copying stopped partway through.
        for (var i = 0; i < r.HostPaths.Count; i++)
        {
            // Trailing backslash removed so appending "\" in the exist tests below yields exactly
            // one separator.
            var path = r.HostPaths[i].TrimEnd('\\');
            var leaf = FetchRequest.LeafOf(path);
            var comma = i < r.HostPaths.Count - 1 ? "," : "";

            // Per-item variables are reset each round; otherwise a hash or status from the
            // previous item would leak into this one.
            L("set \"H=\"");
            L("set \"ST=missing\"");
            L("set \"K=file\"");
            // A trailing backslash makes "if exist" true only for a directory, which is how
            // folders and files are told apart.
            L("if exist \"" + path + "\\\" set \"K=folder\"");

            // A folder is mirrored with robocopy; an exit code of 8 or more means part of it failed.
            // Its status is set first, because in a .cmd file a set that succeeds resets errorlevel to 0.
            L("if exist \"" + path + "\\\" set \"ST=folder\"");
            L("if exist \"" + path + "\\\" robocopy \"" + path + "\" \"%DST%\\" + leaf + "\" /E /R:2 /W:2 /NP /NJH /NDL /NFL /NJS >nul");
            // Errorlevel is only consulted after robocopy ran; for a plain file this line is
            // skipped by the folder test.
            L("if exist \"" + path + "\\\" if errorlevel 8 set \"ST=failed\"");
            // An existing file starts as failed; a path that does not exist at all keeps the
            // status "missing".
            L("if not exist \"" + path + "\\\" if exist \"" + path + "\" set \"ST=failed\"");

            // A file starts out as failed and only counts as copied once its copy is on the redirected drive.
            L("if not exist \"" + path + "\\\" if exist \"" + path + "\" copy /y \"" + path + "\" \"%DST%\\\" >nul");
            // Only a file that was present moves from failed to copied, and only if its copy now
            // exists on the drive.
            L("if \"%K%\"==\"file\" if \"%ST%\"==\"failed\" if exist \"%DST%\\" + leaf + "\" set \"ST=copied\"");

            // certutil prints a header line first; take the first line after it and strip any spaces.
            L("if \"%ST%\"==\"copied\" for /f \"skip=1 delims=\" %%H in ('certutil -hashfile \"" + path + "\" SHA256') do if not defined H set \"H=%%H\"");
            // Removes every space, since some certutil output separates hex bytes with spaces.
            L("if defined H set \"H=%H: =%\"");

            // Name and hash contain no quotes or backslashes (names pass IsBatchSafe), so the
            // echoed line stays valid JSON.
            L(">> \"%RES%\" echo {\"name\":\"" + leaf + "\",\"kind\":\"%K%\",\"status\":\"%ST%\",\"sha256\":\"%H%\"}" + comma);
        }

        // Closing line written last; its absence marks a run that stopped partway.
        L(">> \"%RES%\" echo ]}");
        L("echo ZENLAVIA: done. Go back to ZENLAVIA and press Save.");
        L("pause");
        return sb.ToString();
    }
}
