using Zenlavia.Core;
using Zenlavia.Data;

namespace Zenlavia.Services;

/// <summary>
/// An event/collaboration session in the dashboard's leanest form: just what the greeting,
/// metric strip, and recent-sessions list read.
/// </summary>
public sealed record DashboardSession(string HostName, long StartMs, long DurationMs, bool Open, string? Outcome);

/// <summary>One quick-connect host in the dashboard's leanest form.</summary>
public sealed record DashboardHost(long Id, string Name, string? Address, long? LastConnectedMs, bool Favourite);

/// <summary>One alert (unread notification) in the dashboard's leanest form.</summary>
public sealed record DashboardAlert(long Id, long Ms, Severity Severity, string? Title, string? Body);

/// <summary>
/// Everything the shell dashboard shows, bundled as one model so View can stay an honest renderer.
/// </summary>
/// <param name="Hosts">Number of managed hosts in the address book.</param>
/// <param name="Customers">Number of saved customer tenants.</param>
/// <param name="OpenSessions">Sessions with no end time yet — i.e., live right now.</param>
/// <param name="SessionsToday">Sessions that started at or after local midnight today.</param>
/// <param name="UnreadAlerts">Notifications not yet marked read.</param>
/// <param name="MonitorsDown">Enabled monitors whose last fired state was "down".</param>
/// <param name="RecentSessions">The <c>recent</c> newest sessions, newest first.</param>
/// <param name="QuickHosts">Hosts recently connected or favourited.</param>
/// <param name="Alerts">The newest unread notifications.</param>
public sealed record DashboardData(
    int Hosts,
    int Customers,
    int OpenSessions,
    int SessionsToday,
    int UnreadAlerts,
    int MonitorsDown,
    IReadOnlyList<DashboardSession> RecentSessions,
    IReadOnlyList<DashboardHost> QuickHosts,
    IReadOnlyList<DashboardAlert> Alerts);

/// <summary>
/// [FEATURE:SHELL] (API) The main-shell dashboard's data: counts for the metric strip, the
/// recent sessions (open and past), a short list of frequently-used hosts (favourites and
/// last-connected), and the newest unread alerts.
/// </summary>
public sealed class DashboardService
{
    /// <summary>
    /// All reads go through this one repository; the service holds no other state.
    /// </summary>
    private readonly Repository repo;

    /// <summary>
    /// Builds a dashboard service over the given repository.
    /// </summary>
    /// <param name="repo">The repository to read all dashboard data through.</param>
    public DashboardService(Repository repo) => this.repo = repo;

    /// <summary>
    /// Assembles the whole dashboard model: totals, the newest sessions, the quick-connect
    /// hosts, and the newest unread alerts, all through the repository.
    /// </summary>
    /// <param name="recent">How many newest sessions and quick-connect hosts to return
    /// (each list is independently capped at this many).</param>
    /// <returns>The populated <see cref="DashboardData"/> model.</returns>
    public DashboardData Load(int recent = 8)
    {
        // The day boundary is taken in local time so "today" matches the user's wall clock, not
        // UTC.
        DateTimeOffset localNow = Time.Now().ToLocalTime();
        // Midnight is rebuilt with the current offset; at UTC+2 on a date D this gives D 00:00
        // local, i.e. D-1 22:00 UTC as Unix milliseconds.
        long todayStart = new DateTimeOffset(localNow.Date, localNow.Offset).ToUnixTimeMilliseconds();
        // Newest first by start time, capped at recent rows; open sessions are included alongside
        // finished ones.
        List<SessionRecord> sessions = repo.Where<SessionRecord>("ORDER BY start_ms DESC LIMIT @n", new { n = recent });
        // Favourites sort ahead of everything, then by last connection; a favourite never
        // connected still qualifies through favourite=1.
        List<ManagedHost> hosts = repo.Where<ManagedHost>(
            "WHERE last_connected_ms IS NOT NULL OR favourite=1 ORDER BY favourite DESC, last_connected_ms DESC LIMIT @n",
            new { n = recent });
        // The alert list is capped at six regardless of recent, while UnreadAlerts below still
        // counts every unread row.
        List<AppNotification> alerts = repo.Where<AppNotification>("WHERE \"read\"=0 ORDER BY ms DESC LIMIT @n", new { n = 6 });
        // Each count is a separate query, so the totals and the lists can disagree if rows change
        // between reads.
        return new DashboardData(
            Hosts: repo.Scalar<int>("SELECT count(*) FROM hosts"),
            Customers: repo.Scalar<int>("SELECT count(*) FROM customers"),
            OpenSessions: repo.Scalar<int>("SELECT count(*) FROM sessions WHERE end_ms IS NULL"),
            SessionsToday: repo.Scalar<int>("SELECT count(*) FROM sessions WHERE start_ms>=@s", new { s = todayStart }),
            UnreadAlerts: repo.Scalar<int>("SELECT count(*) FROM notifications WHERE \"read\"=0"),
            MonitorsDown: repo.Scalar<int>("SELECT count(*) FROM monitors WHERE enabled=1 AND last_state=0"),
            RecentSessions: sessions
                .Select(s => new DashboardSession(s.HostName, s.StartMs, s.DurationMs, !s.EndMs.HasValue, s.Outcome))
                .ToList(),
            QuickHosts: hosts
                .Select(h => new DashboardHost(h.Id, h.Name, h.Address, h.LastConnectedMs, h.Favourite))
                .ToList(),
            Alerts: alerts
                .Select(a => new DashboardAlert(a.Id, a.Ms, a.Severity, a.Title, a.Body))
                .ToList());
    }
}
