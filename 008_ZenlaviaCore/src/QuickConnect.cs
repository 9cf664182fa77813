namespace Zenlavia.Core;

/// <summary>
/// A parsed "type a device, connect to it" target. Every field is optional —
/// <c>IP:port</c>, <c>user@host</c>, a hostname alone, or a full
/// <c>user@host:port</c>.
/// </summary>
public sealed record QuickTarget(string Host, int? Port, string? User);

/// <summary>
/// Pure parsing and matching for quick connect, so it is testable and shared rather
/// than living in a window.
/// </summary>
public static class QuickConnect
{
    /// <summary>
    /// Splits the text into user / host / port, or returns null when it is not
    /// something that can be connected to (whitespace inside, an empty host, a port
    /// out of 1-65535). Brackets keep an IPv6 address whole: <c>[::1]:3389</c>.
    /// </summary>
    public static QuickTarget? Parse(string? text)
    {
        // Any whitespace inside, not only at the ends, rejects the text, so "host name" and "user
        // @host" fail.
        var s = (text ?? "").Trim();
        if (s.Length == 0 || s.Any(char.IsWhiteSpace))
        {
            return null;
        }

        if (s.StartsWith("rdp://", StringComparison.OrdinalIgnoreCase))
        {
            s = s[6..].TrimEnd('/');
        }

        string? user = null;
        // The last '@' is used, so a user part that itself contains '@' stays whole: "a@b@host"
        // gives user "a@b".
        var at = s.LastIndexOf('@');
        if (at >= 0)
        {
            user = s[..at];
            s = s[(at + 1)..];
            if (user.Length == 0)
            {
                return null;
            }
        }

        int? port = null;
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']');
            if (close < 0)
            {
                return null;
            }

            // After the closing bracket only nothing or ":port" is allowed; "[::1]x" is rejected.
            var rest = s[(close + 1)..];
            var host6 = s[1..close];
            if (rest.StartsWith(':'))
            {
                if (!TryPort(rest[1..], out var p))
                {
                    return null;
                }

                port = p;
            }
            else if (rest.Length > 0)
            {
                return null;
            }

            return host6.Length == 0 ? null : new QuickTarget(host6, port, user);
        }

        // A single colon is host:port; more than one is a bare IPv6 address, left
        // whole — it cannot carry a port without brackets.
        var colon = s.LastIndexOf(':');
        if (colon >= 0 && s.IndexOf(':') == colon)
        {
            if (!TryPort(s[(colon + 1)..], out var p))
            {
                return null;
            }

            port = p;
            s = s[..colon];
        }

        // The colon is still allowed so that a bare IPv6 address with several colons passes this
        // check.
        if (s.Length == 0 || s.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_')))
        {
            return null;
        }

        return new QuickTarget(s, port, user);
    }

    /// <summary>
    /// Any port outside 1-65535 is rejected; "0" and "70000" both fail, as does an empty port after
    /// a trailing colon.
    /// </summary>
    private static bool TryPort(string t, out int port)
        => int.TryParse(t, out port) && port is >= 1 and <= 65535;

    /// <summary>
    /// Matches <paramref name="hosts"/> by exact, then prefix, then substring match
    /// on name or address. The order is stable within a rank. Empty text matches
    /// everything.
    /// </summary>
    public static IEnumerable<T> Match<T>(IEnumerable<T> hosts, string? text, Func<T, string> name, Func<T, string> address)
    {
        var q = (text ?? "").Trim();
        if (q.Length == 0)
        {
            return hosts;
        }

        int Rank(T h)
        {
            var n = name(h);
            var a = address(h);
            // The name and the address are both checked at each rank, and the best rank either one
            // reaches is the one used.
            if (n.Equals(q, StringComparison.OrdinalIgnoreCase) || a.Equals(q, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (n.StartsWith(q, StringComparison.OrdinalIgnoreCase) || a.StartsWith(q, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return n.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Contains(q, StringComparison.OrdinalIgnoreCase) ? 2 : 3;
        }

        // Rank 3 means no match and is dropped. OrderBy is a stable sort, so hosts within a rank
        // keep their input order.
        return hosts.Select(h => (h, rank: Rank(h))).Where(x => x.rank < 3).OrderBy(x => x.rank).Select(x => x.h);
    }
}
