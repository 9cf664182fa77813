using System.Text;
using Zenlavia.Core;

namespace Zenlavia.Transfer;

/// <summary>
/// Writes the .bat that runs on the host, copies the package onto the target folder,
/// checks every file, and says so on a file on the redirected drive. It only does what it was
/// given: no names typed in, no other folder, and it never deletes anything outside
/// <c>targetFolder\.zenlavia-incoming</c>.
/// </summary>
public static class ReceiveScript
{
    /// <summary>Files above this size are copied in a second pass that retries much longer, so one busy file cannot stop the rest (64 MB).</summary>
    public const long LargeFileBytes = 64L << 20;

    /// <summary>The batch script for the host (CRLF), bound to the given transfer id.</summary>
    /// <remarks>
    /// The copy runs on the host through <c>\\tsclient\&lt;drive&gt;\</c>, so it uses the
    /// remote desktop connection and does not depend on file and printer sharing.
    /// Each file is hashed on the host and the result is written back on the drive that was
    /// redirected as plain text; <c>certutil</c> is native on Windows 10, 11 and Server.
    /// The copy is made under the target folder's <c>.zenlavia-incoming</c> folder, every
    /// file is hashed and moved into place, and the script removes only that folder afterwards
    /// when every file is in place.
    /// </remarks>
    public static string Generate(DropManifest m, char driveLetter)
    {
        if (!char.IsAsciiLetter(driveLetter)) throw new ArgumentException("drive letter");
        if (!SendNames.IsSafeTargetFolder(m.TargetFolder, enforceDenyList: false)) throw new ArgumentException("target folder");
        // The script builds lines by plain concatenation, so every path part must pass IsBatchSafe
        // and every hash must be exactly 64 hex characters before any line is written.
        if (!m.Files.All(f => f.Path.Split('/').All(SendNames.IsBatchSafe) && IsHex64(f.Sha256)))
            throw new ArgumentException("manifest contains a name or hash that is not allowed");
        // The id is the only thing from the package that reaches the script, and it arrives from the other end unchecked
        // until here, so it has to pass the same rules as everything else that reaches the script.
        if (m.Id.Length is < 8 or > 40 || !m.Id.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException("transfer id");
        char drv = char.ToUpperInvariant(driveLetter);
        // The work folder is built from the target folder and a folder name written here,
        // and paths only from the names checked above.
        var inc = m.TargetFolder + @"\.zenlavia-incoming";
        var sb = new StringBuilder();
        void line(string s = "") => sb.Append(s).Append("\r\n");

        line("@echo off");
        line("setlocal EnableExtensions");
        line("rem ZENLAVIA receive script for transfer " + m.Id + ". It copies " + m.Files.Count +
             " file(s) from the redirected drive to " + m.TargetFolder + ",");
        line("rem checks each one with certutil, and writes a result file back. It changes nothing outside " + m.TargetFolder + ".");
        line(@"set ""SRC=\\tsclient\" + drv + @"\out""");
        line(@"set ""RES=\\tsclient\" + drv + @"\in\result.json""");
        line(@"set ""DEST=" + m.TargetFolder + @"""");
        line(@"set ""INC=" + inc + @"""");
        line(@"set ""FAILED=0""");
        line(@"echo ZENLAVIA: copying to %DEST% ...");
        line(@"if not exist ""%SRC%\"" goto NODRIVE");
        line(@"> ""\\tsclient\" + drv + @"\in\started.txt"" echo ZENLAVIA script started on %COMPUTERNAME%");
        line(@"mkdir ""%INC%"" 2>nul");
        // Two passes: small files with lots of copies, then very large files with few and longer-spaced copies, so a file that is busy on the host, or slow to read on the sender, cannot hold the others.
        var log = @"\\tsclient\" + drv + @"\in\robocopy.log";
        // /MAX takes the largest size it allows and /MIN the smallest, so LargeFileBytes - 1 and
        // LargeFileBytes split the files with no gap or overlap.
        line(@"robocopy ""%SRC%"" ""%INC%"" /E /MT:8 /R:5 /W:3 /COPY:DAT /NJH /NDL /BYTES /MAX:" + (LargeFileBytes - 1) + @" ""/LOG:" + log + "\"");
        // Robocopy exit codes below 8 mean success or extra files; 8 and up mean some copies
        // failed.
        line(@"if errorlevel 8 set ""FAILED=1""");
        line(@"robocopy ""%SRC%"" ""%INC%"" /E /MT:2 /R:10 /W:5 /COPY:DAT /NJH /NDL /BYTES /MIN:" + LargeFileBytes + @" ""/LOG+:" + log + "\"");
        line(@"if errorlevel 8 set ""FAILED=1""");
        line(@"> ""%RES%"" echo {""id"":""" + m.Id + @""",""files"":[");
        for (int i = 0; i < m.Files.Count; i++)
        {
            var f = m.Files[i];
            var rel = f.Path.Replace('/', '\\');
            string comma = i < m.Files.Count - 1 ? "," : "";
            // Verify the copy, then move it into place.
            line(@"set ""H=""");
            line(@"set ""ST=missing""");
            // Certutil's first output line is a header; skip=1 together with "if not defined H"
            // keeps only the hash line.
            line(@"if exist ""%INC%\" + rel + @""" for /f ""skip=1 delims="" %%H in ('certutil -hashfile ""%INC%\" + rel + @""" SHA256') do if not defined H set ""H=%%H""");
            // Removes spaces, since some certutil versions print the hash in space-separated
            // pairs.
            line(@"if defined H set ""H=%H: =%""");
            line(@"if defined H set ""ST=bad""");
            // Compared ignoring case; certutil's hex case can differ from the manifest's
            // upper-case hash.
            line(@"if /i ""%H%""==""" + f.Sha256 + @""" set ""ST=ok""");
            // A path that names a folder was sent for another file; in "overwrite" mode the del below would have removed that folder's files before the move failed.
            line(@"if ""%ST%""==""ok"" if exist ""%DEST%\" + rel + @"\"" set ""ST=isfolder""");
            if (m.Overwrite)
            {
                line(@"if ""%ST%""==""ok"" if exist ""%DEST%\" + rel + @""" del /f /q ""%DEST%\" + rel + @"""");
                line(@"if ""%ST%""==""ok"" if exist ""%DEST%\" + rel + @""" set ""ST=locked""");
            }
            else
            {
                line(@"if ""%ST%""==""ok"" if exist ""%DEST%\" + rel + @""" set ""ST=exists""");
                // In the non-overwrite mode the staged copy of a file that already exists is
                // deleted, so the work folder holds only files that failed for other reasons.
                line(@"if ""%ST%""==""exists"" del /f /q ""%INC%\" + rel + @"""");
            }
            // For a top-level file ParentOf gives ".", which is %DEST%\. and always exists after
            // the copy.
            line(@"if ""%ST%""==""ok"" if not exist ""%DEST%\" + ParentOf(rel) + @"\"" mkdir ""%DEST%\" + ParentOf(rel) + @"""");
            line(@"if ""%ST%""==""ok"" if not exist ""%DEST%\" + ParentOf(rel) + @"\"" set ""ST=nodir""");
            // The staged copy leaves the work folder; the hash is checked again at the destination.
            line(@"if ""%ST%""==""ok"" move /y ""%INC%\" + rel + @""" ""%DEST%\" + rel + @""" >nul");
            line(@"if ""%ST%""==""ok"" set ""H=""");
            line(@"if ""%ST%""==""ok"" if exist ""%DEST%\" + rel + @""" for /f ""skip=1 delims="" %%H in ('certutil -hashfile ""%DEST%\" + rel + @""" SHA256') do if not defined H set ""H=%%H""");
            line(@"if ""%ST%""==""ok"" if defined H set ""H=%H: =%""");
            line(@"if ""%ST%""==""ok"" if /i not ""%H%""==""" + f.Sha256 + @""" set ""ST=notmoved""");
            // Any status other than ok keeps the work folder, because the rd below runs only when
            // FAILED is still 0.
            line(@"if not ""%ST%""==""ok"" set ""FAILED=1""");
            // All but the last entry end in a comma so the result file is a valid JSON array.
            line(@">> ""%RES%"" echo {""path"":""" + f.Path + @""",""status"":""%ST%"",""sha256"":""%H%""}" + comma);
        }
        line(@">> ""%RES%"" echo ]}");
        // Runs only when every file was placed and verified; any failure leaves %INC% for the
        // operator to look at.
        line(@"if ""%FAILED%""==""0"" rd /s /q ""%INC%"" 2>nul");
        line(@"if ""%FAILED%""==""0"" (echo ZENLAVIA: done, all files checked.) else (echo ZENLAVIA: some files are not in place, see %INC%)");
        line(@"pause");
        line(@"exit /b");
        line(@":NODRIVE");
        line(@"echo ZENLAVIA: this computer cannot see %SRC%");
        line(@"echo The remote desktop connection is not sharing the ZENLAVIA drop drive.");
        line(@"echo In ZENLAVIA turn on Allow sending files for this host and reconnect, or ask the network administrator to allow drive redirection.");
        line(@"pause");
        return sb.ToString();
    }

    /// <summary>
    /// Expects backslash paths, since it is called only after '/' has been replaced by '\'.
    /// </summary>
    private static string ParentOf(string rel)
    {
        int i = rel.LastIndexOf('\\');
        return i < 0 ? "." : rel[..i];
    }

    private static bool IsHex64(string s)
        => s.Length == 64 && s.All(Uri.IsHexDigit);
}
