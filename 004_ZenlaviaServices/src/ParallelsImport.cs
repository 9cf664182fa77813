using System.Globalization;
using System.Xml;
using Zenlavia.Core;

namespace Zenlavia.Services;

/// <summary>One uplifted farm, with everything ZENLAVIA could take from it and a list of what it couldn't.</summary>
public sealed record ParallelsFarm(
    string Alias, string Server, int Port, IReadOnlyList<string> AlternateServers,
    string UserName, string Domain, bool HadSavedPassword,
    RdpSettings Settings, IReadOnlyList<string> Notes);

/// <summary>
/// Reads Parallels Client settings exports. A Parallels settings file is plain XML with a
/// &lt;TuxSettings&gt; root, so ZENLAVIA parses it directly. Saved passwords are not taken over;
/// only whether one was saved is recorded.
/// </summary>
public static class ParallelsImport
{
    public static IReadOnlyList<ParallelsFarm> Parse(string xml)
    {
        var document = new XmlDocument { XmlResolver = null };   // no external entities, ever
        using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            document.Load(reader);

        // Any other root is rejected before farms are read.
        if (document.DocumentElement is not { Name: "TuxSettings" } root)
            throw new FormatException("This is not a Parallels Client settings file (expected <TuxSettings>).");

        // A file with no Farms element is valid and yields an empty list rather than an error.
        if (root["Farms"] is not { } farms) return Array.Empty<ParallelsFarm>();

        var result = new List<ParallelsFarm>();
        foreach (var farm in farms.ChildNodes.OfType<XmlElement>())
        {
            // A missing element reads as an empty string, and surrounding whitespace is trimmed
            // before any parse.
            string Text(string name) => farm[name]?.InnerText.Trim() ?? "";
            // Parsing is invariant-culture integers only; blank, non-numeric or overflowing text
            // yields the fallback.
            int Number(string name, int fallback = 0) =>
                int.TryParse(Text(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

            var server = Text("Server");
            if (server.Length == 0) continue;   // a farm record with no gateway is not a connection

            var port = Number("ServerPort", 443);

            // Alternate gateways: the BackupServer entry, plus any Conn1..ConnN lines that
            // point elsewhere.
            var alternates = new List<string>();
            var others = farm.ChildNodes.OfType<XmlElement>()
                .Where(e => e.Name.StartsWith("Conn",StringComparison.Ordinal) && e.Name.Length > 4 && char.IsDigit(e.Name[4]))
                .Select(e => (Host: e["Server"]?.InnerText.Trim() ?? "", Port: e["ServerPort"]?.InnerText.Trim() ?? ""))
                .Where(c => c.Host.Length > 0 && !(c.Host.Equals(server, StringComparison.OrdinalIgnoreCase) && c.Port == port.ToString(CultureInfo.InvariantCulture)))
                .Select(c => c.Port.Length > 0 ? c.Host + ":" + c.Port : c.Host);
            // BackupServer goes last; duplicates are removed case-insensitively, so the first
            // spelling of a host wins.
            var alternatesList = others.Concat(Text("BackupServer").Length > 0 ? new[] { Text("BackupServer") } : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Notes hold human-readable lines, not the addresses themselves, which travel
            // separately in AlternateServers.
            if (alternatesList.Count > 0) alternates.Add("Alternate gateways: " + string.Join(", ", alternatesList));

            if (Number("UseProxyServer") == 1)
                alternates.Add($"Parallels used a proxy ({Text("ProxyHost")}:{Text("ProxyPort")}); ZENLAVIA connects directly.");
            if (Number("SSO") == 1)
                alternates.Add("Parallels single sign-on was enabled; ZENLAVIA uses the credential stored in its vault.");

            // Colour depth codes: 1 gives 15 bits, 2 gives 16, 3 gives 24, and anything else,
            // including a missing or unparsable value, gives 32.
            var depth = Number("ColorDepth");
            var settings = new RdpSettings
            {
                Width = Number("Width"),
                Height = Number("Height"),
                ColorDepth = depth == 1 ? 15 : depth == 2 ? 16 : depth == 3 ? 24 : 32,
                SmartSizing = Number("SmartSizing") != 0,
                MultiMonitor = Number("UseAllMonitors") == 1,
                RedirectClipboard = Number("RedirectClipboard", 1) == 1,
                RedirectDrives = Number("RedirectDrives") == 1,
                RedirectPrinters = Number("RedirectPrinters") == 1,
                AudioMode = Number("AudioMode") is >= 0 and <= 2 ? Number("AudioMode") : 0,
                AutoReconnect = Number("EnableReconnection", 1) == 1,
                AdminSession = Number("ConnConsole") == 1,
                RequireNla = true
            };

            // Parallels may fold the domain into DOMAIN\user inside UserName; the settings
            // keep the two fields apart.
            var (user, domain) = SplitUser(Text("UserName"), Text("Domain"));
            settings.UserName = user; settings.Domain = domain;
            // The farm keeps the raw UserName and Domain text, while the settings hold the split
            // pair.
            result.Add(new ParallelsFarm(Text("Alias").Length > 0 ? Text("Alias") : server, server, port, alternatesList,
                                         Text("UserName"), Text("Domain"), Text("Password").Length > 0,
                                         settings, alternates));
        }
        return result;
    }

    /// <summary>Split the combined Parallels user field into the two fields a vault wants.</summary>
    public static (string User, string Domain) SplitUser(string userName, string domain)
    {
        // Only the first backslash splits: "CORP\a\b" becomes user "a\b" with domain "CORP", and
        // the Domain field is then ignored.
        if (userName.Contains('\\'))
        {
            var parts = userName.Split('\\', 2);
            return (parts[1], parts[0]);
        }
        return (userName, domain);
    }
}
