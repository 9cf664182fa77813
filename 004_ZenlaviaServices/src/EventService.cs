/*
 * Queries, analyses and exports Windows event-log records across a fleet of managed hosts.
 * QueryAsync and DashboardAsync run one remote script per host concurrently through the workspace.
 * They turn an authorisation marker or a RemoteOperationException into a per-host status or
 * sentinel row instead of failing the whole batch. The static methods transform rows that are
 * already loaded: Search filters by text, Group collapses by provider and event id, Recurring
 * narrows Group to recent errors, and Compare spreads groups across hosts. Report combines
 * Recurring and Group into one HTML page and passes each string value through H for encoding.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Zenlavia.Core;
using Zenlavia.Remote;

namespace Zenlavia.Services;

/// <summary>
/// Fleet event-log retrieval and analysis. Queries run per host in parallel; a host whose log the operator
/// may not read is reported as "Not authorised", never hidden as "no events".
/// </summary>
public sealed class EventService(Workspace ws)
{
    /// <summary>
    /// Status text returned for a host whose script output carries the not_authorised marker, so
    /// the empty row list is not read as a host with no events.
    /// </summary>
    public const string NotAuthorised = "Not authorised to read this log on this host.";

    public async Task<List<HostEventResult>> QueryAsync(IReadOnlyList<ManagedHost> hosts, EventFilter f, CancellationToken ct = default)
    {
        var parameters = f.ToParameters();
        // The audited flag passed to ReadAsync is true only for the Security log, matched
        // case-insensitively.
        var audited = f.LogName.Equals("Security", StringComparison.OrdinalIgnoreCase);
        // Task.WhenAll returns results in the same order as the input, so the result list lines up
        // with the order of hosts.
        var all = await Task.WhenAll(hosts.Select(async h =>
        {
            try
            {
                // SSH hosts get an explanatory status instead of a query, so they still show in
                // the results.
                if (h.Protocol == HostProtocol.Ssh)
                {
                    return new HostEventResult(h, Array.Empty<EventRecordInfo>(), "Event logs are available for Windows hosts.");
                }
                var r = await ws.ReadAsync(h, Scripts.QueryEvents, parameters, audited, ct).ConfigureAwait(false);
                // This is an ordinal substring test on the raw JSON, so it matches only the
                // compact form with no whitespace around the colon.
                if (r.Json.Contains("\"_status\":\"not_authorised\"", StringComparison.Ordinal))
                {
                    return new HostEventResult(h, Array.Empty<EventRecordInfo>(), NotAuthorised);
                }
                var rows = RemoteJson.List<EventRecordInfo>(r.Json);
                foreach (var e in rows)
                {
                    // The host is stamped on each row here because the remote rows do not carry
                    // it, and Search, Group, Compare and Report group or display by Host.
                    e.Host = h.ToString();
                }
                // The status counts rows before the text filter, so "12 events" can sit beside
                // fewer displayed rows when f.Text is set.
                return new HostEventResult(h, Search(rows, f.Text), $"{rows.Count} events");
            }
            catch (RemoteOperationException ex)
            {
                // Only RemoteOperationException is turned into a status row; any other exception
                // faults the whole WhenAll.
                return new HostEventResult(h, Array.Empty<EventRecordInfo>(), ex.Message);
            }
        })).ConfigureAwait(false);
        return all.ToList();
    }

    /// <summary>Event logs carry the searchable text in Message; Provider and the numeric Id are searchable too.</summary>
    public static List<EventRecordInfo> Search(IEnumerable<EventRecordInfo> events, string? text)
        => string.IsNullOrWhiteSpace(text)
            ? [.. events]
            : [.. events.Where(e =>
                (e.Message?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                || e.Provider.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Id.ToString(CultureInfo.InvariantCulture) == text)];

    /// <summary>Top event sources: group by provider + event id so repeated noise is collapsed.</summary>
    public static List<EventGroup> Group(IEnumerable<EventRecordInfo> events) =>
    [.. events.GroupBy(e => (e.Provider, e.Id))
        .Select(g => new EventGroup(g.Key.Provider, g.Key.Id, g.Min(e => e.Level == 0 ? 4 : e.Level), g.Count(),
            g.Select(e => e.Host).Distinct().Count(), g.Min(e => e.Time), g.Max(e => e.Time),
            g.OrderByDescending(e => e.Time).First().Message ?? ""))
        .OrderByDescending(g => g.Count)
        .ThenBy(g => g.Provider, StringComparer.OrdinalIgnoreCase)];

    /// <summary>Recurring errors only (Critical/Error, ≥ minOccurrences) within a window, top N by count.</summary>
    public static List<EventGroup> Recurring(IEnumerable<EventRecordInfo> events, TimeSpan window, int minOccurrences = 3, int top = 5)
    {
        // Levels 1 and 2 are the Critical and Error levels, matching the c and e styling in
        // Report.
        var bad = events.Where(e => e.Level is 1 or 2).ToList();
        if (bad.Count == 0)
        {
            return [];
        }
        // The window is anchored at the newest error in the rows, not at the current time. For
        // example, with the newest error at 10:00 and a 24 h window, errors from 10:00 the
        // previous day onward are kept, however old the log is.
        var newest = bad.Max(e => e.Time);
        // Group already sorts by descending count, so Take(top) keeps the most frequent groups
        // that survive the minOccurrences filter.
        return [.. Group(bad.Where(e => e.Time >= newest - window)).Where(g => g.Count >= minOccurrences).Take(top)];
    }

    /// <summary>Same provider and event id across hosts: rows are host-spanning groups ordered by host spread.</summary>
    public static List<EventComparisonRow> Compare(IEnumerable<EventRecordInfo> events) =>
    [.. events.GroupBy(e => (e.Provider, e.Id))
        .Select(g => new EventComparisonRow(g.Key.Provider, g.Key.Id, g.First().LevelText,
            g.GroupBy(e => e.Host).ToDictionary(h => h.Key, h => h.Count())))
        .OrderByDescending(r => r.CountByHost.Count)
        .ThenByDescending(r => r.CountByHost.Values.Sum())];

    /// <summary>Fleet dashboard: per-host Critical/Error/Warning counts over the recent window. Unreachable hosts surface, not omitted.</summary>
    public async Task<List<EventCount>> DashboardAsync(IReadOnlyList<ManagedHost> hosts, int hours = 24, CancellationToken ct = default)
    {
        // SSH hosts are left out here, so they appear neither as counts nor as unreachable.
        var all = await Task.WhenAll(hosts.Where(h => h.Protocol != HostProtocol.Ssh).Select(async h =>
        {
            try
            {
                // The script receives the hour window as its Hours parameter, and the query is not
                // flagged as audited.
                var r = await ws.ReadAsync(h, Scripts.EventCounts, new Dictionary<string, object?> { ["Hours"] = hours }, false, ct).ConfigureAwait(false);
                var counts = RemoteJson.List<EventCount>(r.Json);
                foreach (var c in counts)
                {
                    c.Host = h.ToString();
                }
                return counts;
            }
            catch (RemoteOperationException)
            {
                // A sentinel row marks the host unreachable: Log is "unreachable" and Critical and
                // Error are -1. Consumers must tell this apart from a real zero count.
                return new List<EventCount> { new() { Host = h.ToString(), Log = "unreachable", Critical = -1, Error = -1 } };
            }
        })).ConfigureAwait(false);
        // Each host contributes as many rows as its script returned, so a host can appear more
        // than once.
        return [.. all.SelectMany(x => x)];
    }

    /// <summary>Export shaping: CSV or JSON for the loaded rows.</summary>
    public static string ExportCsv(IEnumerable<EventRecordInfo> events)
        => Csv.Write(new[] { "Host", "Log", "Time", "Level", "Id", "Provider", "RecordId", "Message" },
            events.Select(e => new object?[] { e.Host, e.Log, e.Time, e.LevelText, e.Id, e.Provider, e.RecordId, e.Message }));

    /// <summary>
    /// Default serializer options apart from indentation, so property names keep their C# casing.
    /// </summary>
    public static string ExportJson(IEnumerable<EventRecordInfo> events)
        => JsonSerializer.Serialize(events, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Operator handover report over exactly the loaded rows.</summary>
    public static string Report(IReadOnlyList<EventRecordInfo> events, string title)
    {
        // Sections are appended in a fixed order: header, level summary, recurring errors, top
        // sources, then the event list.
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(H(title)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,sans-serif;margin:24px;color:#222}table{border-collapse:collapse;width:100%;margin-bottom:24px}")
          .Append("th,td{border:1px solid #ccc;padding:4px 8px;text-align:left;font-size:13px;vertical-align:top}th{background:#f0f0f0}")
          .Append(".c{color:#a00;font-weight:600}.e{color:#c40}.w{color:#a70}</style></head><body>");
        // The "u" format on a DateTimeOffset converts to UTC before formatting. The host count
        // counts distinct Host strings among the rows.
        sb.Append("<h1>").Append(H(title)).Append("</h1><p>Generated ").Append(DateTimeOffset.Now.ToString("u"))
          .Append(" by ZENLAVIA. ").Append(events.Count).Append(" events from ")
          .Append(events.Select(e => e.Host).Distinct().Count()).Append(" hosts.</p>");

        sb.Append("<h2>Summary by level</h2><table><tr><th>Level</th><th>Count</th></tr>");
        // Levels are sorted alphabetically by their text, not by severity.
        foreach (var g in events.GroupBy(e => e.LevelText).OrderBy(g => g.Key))
        {
            sb.Append("<tr><td>").Append(H(g.Key)).Append("</td><td>").Append(g.Count()).Append("</td></tr>");
        }
        sb.Append("</table>");

        sb.Append("<h2>Recurring errors (24 h window)</h2><table><tr><th>Provider</th><th>Id</th><th>Count</th><th>Hosts</th><th>Last</th><th>Message</th></tr>");
        // The report uses a looser threshold than Recurring's defaults: 2 or more occurrences and
        // up to 20 groups instead of 3 and 5.
        foreach (var g in Recurring(events, TimeSpan.FromHours(24), 2, 20))
        {
            sb.Append("<tr><td>").Append(H(g.Provider)).Append("</td><td>").Append(g.EventId).Append("</td><td>")
              .Append(g.Count).Append("</td><td>").Append(g.Hosts).Append("</td><td>").Append(g.Last.ToString("u"))
              .Append("</td><td>").Append(H(Trim(g.SampleMessage))).Append("</td></tr>");
        }
        sb.Append("</table>");

        sb.Append("<h2>Top event sources</h2><table><tr><th>Provider</th><th>Id</th><th>Level</th><th>Count</th></tr>");
        // Only the 25 most frequent provider/id groups are shown.
        foreach (var g in Group(events).Take(25))
        {
            sb.Append("<tr><td>").Append(H(g.Provider)).Append("</td><td>").Append(g.EventId).Append("</td><td>")
              .Append(g.Level).Append("</td><td>").Append(g.Count).Append("</td></tr>");
        }
        sb.Append("</table>");

        sb.Append("<h2>Events</h2><table><tr><th>Time</th><th>Host</th><th>Level</th><th>Provider</th><th>Id</th><th>Message</th></tr>");
        // Only the newest 2000 rows are listed, while the header and level summary still count
        // every row.
        foreach (var e in events.OrderByDescending(e => e.Time).Take(2000))
        {
            // The class names map to the .c, .e and .w styles declared in the head.
            var css = e.Level switch { 1 => "c", 2 => "e", 3 => "w", _ => "" };
            sb.Append("<tr><td>").Append(e.Time.ToString("u")).Append("</td><td>").Append(H(e.Host)).Append("</td><td class=\"")
              .Append(css).Append("\">").Append(H(e.LevelText)).Append("</td><td>").Append(H(e.Provider)).Append("</td><td>")
              .Append(e.Id).Append("</td><td>").Append(H(Trim(e.Message))).Append("</td></tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Messages longer than 500 characters are cut and marked with an ellipsis. For example, a
    /// 700-character message becomes its first 500 characters plus "…"; null becomes empty.
    /// </summary>
    private static string Trim(string? s) => s is null ? "" : s.Length <= 500 ? s : s[..500] + "…";
    /// <summary>
    /// Null is treated as empty, so any nullable field can be appended without a check.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
}
