/*
 * Builds the dashboard page. A refresh gathers customer overviews, host, device and down-monitor
 * counts, the audit message, and the recent sessions, quick hosts and alerts, then refills the
 * bound collections and counters. Refresh runs when the page is activated and also through its
 * command. The quick-connect commands turn typed text or a listed host into a ManagedHost and hand
 * it to the sessions page.
 */
namespace Zenlavia.App.ViewModels;

using System.Collections.ObjectModel;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

[Page("Dashboard", "\uE80F")]
public sealed partial class DashboardViewModel : PageViewModel
{
    /// <summary>
    /// These collections are get-only and are cleared and refilled on each refresh, so bindings
    /// keep the same instances.
    /// </summary>
    public ObservableCollection<CustomerOverview> Customers { get; } = [];
    public ObservableCollection<DashboardSession> RecentSessions { get; } = [];
    public ObservableCollection<DashboardHost> QuickHosts { get; } = [];
    public ObservableCollection<DashboardAlert> Alerts { get; } = [];

    [ObservableProperty] private string _quickText = "";
    [ObservableProperty] private int _openSessions;
    [ObservableProperty] private int _sessionsToday;
    [ObservableProperty] private int _unreadAlerts;
    [ObservableProperty] private int _totalHosts;
    [ObservableProperty] private int _totalDevices;
    [ObservableProperty] private int _monitorsDown;
    [ObservableProperty] private int _customersNeedingAttention;
    [ObservableProperty] private string _auditStatus = "";

    public string Greeting
    {
        get
        {
            // Uses local time: hour 11 gives morning, 12 to 17 afternoon, and 18 onward evening.
            int hour = DateTime.Now.Hour;
            string part = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
            return $"{part}, {S.Technician.Name}";
        }
    }

    /// <summary>
    /// Only a count of exactly 1 is singular, so 1 gives "1 open session" and 0 gives "0 open
    /// sessions".
    /// </summary>
    public string HeroSummary =>
        $"{OpenSessions} open session{(OpenSessions == 1 ? "" : "s")}, {UnreadAlerts} alert{(UnreadAlerts == 1 ? "" : "s")}, {MonitorsDown} monitor{(MonitorsDown == 1 ? "" : "s")} down, {TotalHosts} managed host{(TotalHosts == 1 ? "" : "s")}";

    public override Task OnActivatedAsync() => RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        List<CustomerOverview> overview = await Task.Run(() => S.Customers.MspDashboard());
        Customers.Clear();
        // Customers with the most monitors down come first, with ties ordered by name: A with 0, B
        // with 2 and C with 2 gives B, C, A.
        foreach (CustomerOverview item in overview.OrderByDescending(o => o.MonitorsDown).ThenBy(o => o.Customer.Name))
        {
            Customers.Add(item);
        }

        TotalHosts = S.Ws.Repo.Scalar<int>("SELECT count(*) FROM hosts");
        TotalDevices = S.Ws.Repo.Scalar<int>("SELECT count(*) FROM devices");
        MonitorsDown = S.Ws.Repo.Scalar<int>("SELECT count(*) FROM monitors WHERE enabled=1 AND last_state=0");
        // Comes from the overview list, not from the monitors query above.
        CustomersNeedingAttention = overview.Count(static o => o.MonitorsDown > 0);

        AuditVerification audit = await Task.Run(() => S.Ws.Audit.Verify());
        AuditStatus = audit.Message;

        DashboardData data = await Task.Run(() => new DashboardService(S.Ws.Repo).Load(8));
        OpenSessions = data.OpenSessions;
        SessionsToday = data.SessionsToday;
        UnreadAlerts = data.UnreadAlerts;
        RecentSessions.Clear();
        foreach (DashboardSession session in data.RecentSessions)
        {
            RecentSessions.Add(session);
        }
        QuickHosts.Clear();
        foreach (DashboardHost host in data.QuickHosts)
        {
            QuickHosts.Add(host);
        }
        Alerts.Clear();
        foreach (DashboardAlert alert in data.Alerts)
        {
            Alerts.Add(alert);
        }
        // Greeting and HeroSummary are computed and raise no change notice of their own; raising
        // them here brings the summary up to the new counts and the greeting up to the current
        // hour.
        OnPropertyChanged(nameof(Greeting));
        OnPropertyChanged(nameof(HeroSummary));

        Status = $"{overview.Count} customers.";
    });

    [RelayCommand]
    private void QuickConnect()
    {
        // Parse yields null for text it cannot use, and the command then shows an error and stops.
        QuickTarget? target = Zenlavia.Core.QuickConnect.Parse(QuickText);
        if (target is null)
        {
            Status = "Type a host name or address, for example server01 or 10.0.0.5:3389.";
            StatusIsError = true;
            return;
        }

        // Prefer an exact match in the host library.
        HostView? known = Zenlavia.Core.QuickConnect.Match(
            S.State.Hosts.Where(h => h.Host.Id != 0),
            target.Host,
            h => h.Host.Name,
            h => h.Host.Address)
            .FirstOrDefault(h => h.Host.Name.Equals(target.Host, StringComparison.OrdinalIgnoreCase)
                                 || h.Host.Address.Equals(target.Host, StringComparison.OrdinalIgnoreCase));

        ManagedHost host = known?.Host ?? new ManagedHost
        {
            Name = target.Host,
            Address = target.Host,
            RdpPort = target.Port ?? 3389,
            Protocol = HostProtocol.Windows,
        };
        // Skipped when a library host matched, so its stored settings are left as they are.
        if (known is null && target.User is not null)
        {
            // A typed user@ sets the user name of the new connection
            Zenlavia.Core.RdpSettings s = Zenlavia.Services.ConnectionLibrary.Settings(host);
            s.UserName = target.User;
            Zenlavia.Services.ConnectionLibrary.SetSettings(host, s);
        }
        OpenHost(host);
    }

    [RelayCommand]
    private void ConnectQuickHost(DashboardHost? h)
    {
        if (h is null)
        {
            return;
        }
        // Does nothing when no host is given or when no host in the current state has that Id.
        HostView? host = S.State.Hosts.FirstOrDefault(x => x.Host.Id == h.Id);
        if (host is not null)
        {
            OpenHost(host.Host);
        }
    }

    /// <summary>
    /// Switches the main window to the sessions page and opens the host there; the application's
    /// main window must be a MainWindow.
    /// </summary>
    private static void OpenHost(ManagedHost host) =>
        ((MainWindow)System.Windows.Application.Current.MainWindow).ViewModel.Navigate<SessionsViewModel>().Open(host);
}
