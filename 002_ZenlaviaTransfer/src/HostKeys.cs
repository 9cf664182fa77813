namespace Zenlavia.Transfer;

/// <summary>A single keystroke at the ZENLAVIA batch prompt: a PC-XT set 1 scan code, and whether it is released (up) rather than pressed (down).</summary>
public readonly record struct KeyStroke(int ScanCode, bool Up);

/// <summary>The keys ZENLAVIA's batch prompt reads - the letters, digits, punctuation and the Shift and Enter that reach a line as typed. Not a general keyboard driver: it types straight into a prompt.</summary>
public static class HostKeys
{
    public const int Shift = 0x2A;
    public const int Enter = 0x1C;

    /// <summary>Character to scan code, and whether Shift is held for it.</summary>
    private static readonly Dictionary<char, (int ScanCode, bool Shift)> Map = Build();

    private static Dictionary<char, (int ScanCode, bool Shift)> Build()
    {
        Dictionary<char, (int, bool)> m = new();

        void Row(string chars, int first)
        {
            for (int c = 0; c < chars.Length; c++)
            {
                m[chars[c]] = (first + c, false);
                // Letters take their uppercase form from the same key with Shift held, so 'Q' is
                // 0x10 shifted.
                m[char.ToUpperInvariant(chars[c])] = (first + c, true);             // the same key, with Shift
            }
        }

        Row("qwertyuiop", 0x10);
        Row("asdfghjkl", 0x1E);
        Row("zxcvbnm", 0x2C);
        for (int d = 0; d < 10; d++)
        {
            // The digit row starts at 0x02 with '1'; '0' ends it at 0x0B, and each shifted symbol
            // shares its digit's code.
            m["1234567890"[d]] = (0x02 + d, false);
            m["!@#$%^&*()"[d]] = (0x02 + d, true);
        }

        m[' '] = (0x39, false);
        m['-'] = (0x0C, false); m['_'] = (0x0C, true);
        m['='] = (0x0D, false); m['+'] = (0x0D, true);
        m['.'] = (0x34, false); m['>'] = (0x34, true);
        m[','] = (0x33, false); m['<'] = (0x33, true);
        m['/'] = (0x35, false); m['?'] = (0x35, true);
        m['\\'] = (0x2B, false); m['|'] = (0x2B, true);
        m[';'] = (0x27, false); m[':'] = (0x27, true);
        m['\''] = (0x28, false); m['"'] = (0x28, true);

        return m;
    }

    /// <summary>True where every character of <paramref name="text"/> is one ZENLAVIA's prompt accepts - used to refuse a line before typing rather than half-typing it.</summary>
    public static bool CanType(string text) => text.All(Map.ContainsKey);

    /// <summary>The keystrokes to type <paramref name="text"/> into a prompt - each character pressed and released, Shift around any that need it. Throws for a character ZENLAVIA cannot type, and for an empty or over-long line.</summary>
    public static IReadOnlyList<KeyStroke> For(string text, bool pressEnter)
    {
        // An empty or over-long line is refused before any of it is typed.
        if (text.Length is > 400 or 0) throw new ArgumentException("The line to type must be 1 to 400 characters.");

        // Every unsupported character is collected up front so the error lists them all, and
        // nothing is typed when any is missing.
        List<char> missing = text.Where(c => !Map.ContainsKey(c)).Distinct().ToList();
        if (missing.Count > 0) throw new ArgumentException("The line contains characters ZENLAVIA does not type: " + string.Join(' ', missing));

        // Capacity allows four strokes per character (Shift down, key down, key up, Shift up) plus
        // two for Enter.
        List<KeyStroke> strokes = new(text.Length * 4 + 2);
        foreach (char c in text)
        {
            (int scanCode, bool shift) = Map[c];
            // Shift is pressed before and released after each character that needs it, so no Shift
            // state carries over to the next character.
            if (shift) strokes.Add(new(Shift, false));
            strokes.Add(new(scanCode, false));
            strokes.Add(new(scanCode, true));
            if (shift) strokes.Add(new(Shift, true));
        }
        // Enter, when requested, is pressed and released only after the whole line.
        if (pressEnter) { strokes.Add(new(Enter, false)); strokes.Add(new(Enter, true)); }
        return strokes;
    }
}
