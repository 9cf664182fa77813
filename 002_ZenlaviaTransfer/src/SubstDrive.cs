using System.Diagnostics;
using System.IO;

namespace Zenlavia.Transfer;

/// <summary>
/// Gives ZENLAVIA Drop a drive letter for its local folder while it runs.
///
/// Drop picks the letter itself at startup (first free, from Z downward).
/// Releasing the letter on exit is therefore what makes "next run reuses the same letter" true
/// instead of using up one more letter per cancelled run.
///
/// Letters are skipped when already in use.
///
/// Nothing subprocess free is offered instead: Windows' symbolic and junction links cannot carry a
/// drive letter. Win32 has exactly one such API, DefineDosDevice, and .NET has no binding;
/// subst.exe is what calls it.
/// </summary>
public static class SubstDrive
{
    /// <returns>The letter now mapped to <paramref name="folder"/>, or null if none could be mapped.</returns>
    public static char? Create(string folder)
    {
        // Only the first character of each drive name is used, for example 'C' from "C:\".
        var letter = PickFreeLetter(DriveInfo.GetDrives().Select(d => d.Name[0]));
        if (letter is null) return null;

        // A non-zero exit, or a timeout reported as -1, gives null even though a letter was free.
        return Run($"{letter}:", folder) == 0 ? letter : null;
    }

    public static void Remove(char letter) => Run($"{letter}:", "/d");

    /// <summary>
    /// The highest letter from Z down to D that <paramref name="used"/> does not contain, or null if
    /// every such letter is taken.
    ///
    /// A, B and C are never picked, so <see cref="Remove"/> cannot delete a mapping of one of them that
    /// the user relies on.
    /// </summary>
    public static char? PickFreeLetter(IEnumerable<char> used)
    {
        // Letters are upper-cased so that a lower-case entry in used still blocks its letter.
        var taken = new HashSet<char>(used.Select(char.ToUpperInvariant));
        for (var letter = 'Z'; letter >= 'D'; letter--)
            if (!taken.Contains(letter)) return letter;
        return null;
    }

    /// <summary>
    /// Parses <c>subst</c>'s no-argument listing, which is one line per mapping of the form
    /// <c>I:\: => C:\Users\me\folder</c>. A line that does not match is ignored rather than guessed at.
    /// </summary>
    public static IReadOnlyList<(char Letter, string Target)> Parse(string output)
    {
        var mappings = new List<(char, string)>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var arrow = line.IndexOf("=>", StringComparison.Ordinal);
            // Lines without an arrow, or not starting with a letter and a colon, are skipped. This
            // also drops the blank tail left by splitting on '\n' alone.
            if (arrow < 0 || line.Length < 3 || !char.IsAsciiLetter(line[0]) || line[1] != ':')
                continue;
            // Trim also removes any '\r' left over from CRLF line endings.
            var target = line[(arrow + 2)..].Trim();
            if (target.Length > 0)
                mappings.Add((char.ToUpperInvariant(line[0]), target));
        }
        return mappings;
    }

    /// <summary>
    /// The letters among <paramref name="mappings"/> that map to <paramref name="folder"/> or anything
    /// beneath it.
    ///
    /// Drop's own folder can be given a letter a second time if a run was killed before it could clean
    /// up. Deleting by letter, for every mapping under the folder, removes the stale mapping as well as
    /// the live one.
    /// </summary>
    public static IReadOnlyList<char> LettersUnder(
        IEnumerable<(char Letter, string Target)> mappings, string folder)
    {
        // Both sides end in a separator, so C:\a matches C:\a\b but not C:\ab.
        var root = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        return mappings
            .Where(m => (Path.TrimEndingDirectorySeparator(m.Target)
                        + Path.DirectorySeparatorChar)
                .StartsWith(root, StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Letter)
            .ToList();
    }

    /// <summary>
    /// Removes every letter that maps to <paramref name="folder"/>. See <see cref="LettersUnder"/>.
    /// </summary>
    /// <returns>The letters that were removed.</returns>
    public static IReadOnlyList<char> RemoveAllUnder(string folder)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "subst.exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full pipe cannot stall the child. A
        // listing still unfinished after 10 s is parsed as it stands.
        process.WaitForExit(10_000);

        var letters = LettersUnder(Parse(output), folder);
        foreach (var letter in letters)
            Remove(letter);
        return letters;
    }

    private static int Run(params string[] args)
    {
        var info = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "subst.exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // After 10 s without exit the process is left running and -1 is returned.
        process.WaitForExit(10_000);
        return process.HasExited ? process.ExitCode : -1;
    }
}
