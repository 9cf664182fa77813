using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zenlavia.Core;

public static class Redactor
{
    // Reference-counted: the same secret may be registered by more than one handle at a time.
    private static readonly ConcurrentDictionary<string, int> Secrets = new();
    private static readonly Regex KeyValue = new(
        "(?i)\\b(password|passwd|pwd|secret|token|apikey|api_key|privatekey|passphrase)\\b(\\s*[=:]\\s*)(\"[^\"]*\"|'[^']*'|\\S+)",
        RegexOptions.Compiled);
    public const string Mask = "***";

    public static void Register(string secret)
    {
        // Shorter strings are ignored, since masking one or two characters would garble ordinary
        // log text.
        if (secret.Length >= 3) Secrets.AddOrUpdate(secret, 1, (_, n) => n + 1);
    }

    public static void Unregister(string secret)
    {
        // Each change is made only if the count is still the one read, and retried otherwise, so a
        // concurrent Register or Unregister of the same secret is not lost.
        while (Secrets.TryGetValue(secret, out var count))
        {
            // Removes the entry when the last holder unregisters; any higher count is decremented
            // instead.
            if (count <= 1)
            {
                if (Secrets.TryRemove(KeyValuePair.Create(secret, count))) return;
                continue;
            }
            if (Secrets.TryUpdate(secret, count - 1, count)) return;
        }
    }

    public static bool IsSensitiveKey(string key) =>
        Regex.IsMatch(key, "(?i)pass|secret|token|key|credential");

    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Exact secrets are replaced first, longest first so a secret that contains another is
        // masked whole; the key=value pattern then masks values that were never registered.
        foreach (var secret in Secrets.Keys.OrderByDescending(s => s.Length))
        {
            text = text.Replace(secret, Mask, StringComparison.Ordinal);
        }
        // The key and separator are kept and only the value is masked, for example "pwd: abc"
        // becomes "pwd: ***".
        return KeyValue.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + Mask);
    }

    public static string FormatParameters(IReadOnlyDictionary<string, object?>? parameters)
    {
        if (parameters is null || parameters.Count == 0) return "";
        return string.Join("; ",
            parameters.Select(kv => kv.Key + "=" +
                (IsSensitiveKey(kv.Key) ? Mask : Redact(Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""))));
    }
}
