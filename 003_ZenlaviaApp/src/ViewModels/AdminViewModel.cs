/*
 * Backs an administration page for the current managed host, with tabs for system information (0),
 * services (1), processes (2) and sessions and power (3), plus an installed-applications list read
 * on demand. A tab is fetched the first time it is shown for a host and then recorded in a
 * loaded-tab set. A host change, detected by reference, clears the cached lists so data from the
 * previous host is not shown with the new one. Each fetch captures the host before awaiting and
 * drops the result if the current host changed meanwhile. Service and process lists keep an
 * unfiltered copy from which the visible list is rebuilt on every search, filter or sort change,
 * keeping the selection by name or id.
 */
using System.Collections.ObjectModel;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

[Page("Administration", "\uE7EF", 50, "")]
public sealed partial class AdminViewModel : PageViewModel
{
    /// <summary>
    /// Indices of tabs already fetched for _loadedHost. EnsureLoadedAsync skips any tab in this
    /// set, so it must be cleared whenever the host changes.
    /// </summary>
    private readonly HashSet<int> _loadedTabs = [];
    /// <summary>
    /// Drives process auto-refresh only; UpdateTimer starts it just while the page is active,
    /// AutoRefresh is on and the processes tab is selected.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Host whose data the collections currently hold, compared by reference with
    /// S.State.CurrentHost to decide when to reset.
    /// </summary>
    private ManagedHost _loadedHost;
    private bool _active;
    /// <summary>
    /// Full, unfiltered results; the bound Apps, Services and Processes lists are rebuilt from
    /// these by the Apply*Filter methods.
    /// </summary>
    private List<ServiceInfo> _allServices = [];
    private List<ProcessInfo> _allProcesses = [];
    private List<InstalledApp> _allApps = [];

    public AdminViewModel()
    {
        S.State.PropertyChanged += OnStateChanged;
        // Power operation events are marshalled onto the UI dispatcher before the history is
        // reloaded; if there is no current Application the reload is skipped.
        S.Power.OperationChanged += op => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            _ = RefreshHistoryAsync();
        }));

        _timer.Tick += (_, _) =>
        {
            // Busy is checked so a slow refresh is not overlapped by the next five-second tick.
            if (_active && !Busy && AutoRefresh && SelectedTab == 2) _ = RefreshProcessesAsync();
        };
    }

    public string HostName => S.State.CurrentHost.ToString();

    /// <summary>
    /// These strings must match the literal comparisons in ApplyServiceFilter; any other value
    /// shows every service.
    /// </summary>
    public string[] ServiceFilters => ServiceFilterValues;
    private static readonly string[] ServiceFilterValues = ["All", "Running", "Stopped"];

    // ------------------------------------------------------------- activation

    public override Task OnActivatedAsync()
    {
        // _active must be set before UpdateTimer, which only starts the timer for an active page.
        _active = true;
        OnPropertyChanged(nameof(HostName));
        UpdateTimer();
        return EnsureLoadedAsync();
    }

    /// <summary>
    /// Cached data is kept, so activating again shows it without refetching unless the host
    /// changed.
    /// </summary>
    public void Deactivate()
    {
        _active = false;
        _timer.Stop();
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the selected host matters here; other state properties are ignored.
        if (e.PropertyName != "SelectedHost") return;
        OnPropertyChanged(nameof(HostName));
        if (_active) _ = EnsureLoadedAsync();
    }

    private void UpdateTimer()
    {
        if (AutoRefresh && _active && SelectedTab == 2) _timer.Start();
        else _timer.Stop();
    }

    /// <summary>
    /// Reference identity, not equality: used after each await so a result for a host the user has
    /// since left is discarded.
    /// </summary>
    private static bool Same(ManagedHost host) => ReferenceEquals(host, S.State.CurrentHost);

    /// <summary>
    /// Example: with tab 1 already loaded for host A, reselecting tab 1 returns at once; switching
    /// to host B first resets, so tab 1 is fetched again. Unknown tab indices do nothing.
    /// </summary>
    private Task EnsureLoadedAsync()
    {
        if (!ReferenceEquals(_loadedHost, S.State.CurrentHost)) ResetForHost();
        if (_loadedTabs.Contains(SelectedTab)) return Task.CompletedTask;
        return SelectedTab switch
        {
            0 => RefreshInfoAsync(),
            1 => RefreshServicesAsync(),
            2 => RefreshProcessesAsync(),
            3 => RefreshPowerAsync(),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// _loadedHost is set immediately so later calls see the new host as current and do not reset
    /// again. History is not cleared here.
    /// </summary>
    private void ResetForHost()
    {
        _loadedTabs.Clear();
        _loadedHost = S.State.CurrentHost;
        Info = null;
        Processors.Clear();
        MemoryModules.Clear();
        Disks.Clear();
        Volumes.Clear();
        Adapters.Clear();
        _allApps = [];
        Apps = [];
        _allServices = [];
        Services = [];
        SelectedService = null;
        _allProcesses = [];
        Processes = [];
        SelectedProcess = null;
        Sessions.Clear();
        UptimeText = "";
        Status = "";
        StatusIsError = false;
    }

    // ================================================================= Info

    [ObservableProperty] private SystemInfo? _info;
    [ObservableProperty] private string _uptimeText = "";

    public ObservableCollection<ProcessorInfo> Processors { get; } = [];
    public ObservableCollection<MemoryModule> MemoryModules { get; } = [];
    public ObservableCollection<DiskInfo> Disks { get; } = [];
    public ObservableCollection<VolumeInfo> Volumes { get; } = [];
    public ObservableCollection<AdapterRow> Adapters { get; } = [];

    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// Fires on every tab switch, so the timer follows the processes tab and other tabs load
    /// lazily.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        UpdateTimer();
        if (_active) _ = EnsureLoadedAsync();
    }

    [RelayCommand]
    private Task RefreshInfoAsync() => RunAsync(async () =>
    {
        // Host is captured before the await; MarkLoaded records tab 0 only if the result is still
        // for the current host.
        var host = S.State.CurrentHost;
        var info = await S.Admin.GetSystemInfoAsync(host);
        if (!Same(host)) return;
        ApplyInfo(info);
        MarkLoaded(0, host);
        Status = $"System information loaded for {host}.";
    }, "Reading system information...");

    private void ApplyInfo(SystemInfo info)
    {
        Info = info;
        Fill(Processors, info.Processors);
        Fill(MemoryModules, info.MemoryModules);
        Fill(Disks, info.Disks);
        Fill(Volumes, info.Volumes);
        // Adapter data is flattened into display rows: null description or MAC becomes empty, and
        // address, gateway and DNS lists are joined with ", ".
        Fill(Adapters, info.Adapters.Select(a => new AdapterRow(
            a.Description ?? "",
            a.Mac ?? "",
            string.Join(", ", a.IpAddresses),
            string.Join(", ", a.Gateways),
            string.Join(", ", a.DnsServers),
            a.Dhcp ? "Yes" : "No")));
        // With a known boot time the uptime is followed by the local boot time as yyyy-MM-dd
        // HH:mm; otherwise only the formatted uptime is shown.
        UptimeText = info.LastBoot is { } boot
            ? $"{DurationConverter.Format(info.Uptime)} (since {boot.ToLocalTime():yyyy-MM-dd HH:mm})"
            : DurationConverter.Format(info.Uptime);
    }

    // ================================================================= Apps

    [ObservableProperty] private IReadOnlyList<InstalledApp> _apps = [];
    [ObservableProperty] private string _appSearch = "";

    [RelayCommand]
    private Task RefreshAppsAsync() => RunAsync(async () =>
    {
        var host = S.State.CurrentHost;
        var apps = await S.Admin.GetInstalledAppsAsync(host);
        if (!Same(host)) return;
        // Sorted case-insensitively by name; this list is not recorded in _loadedTabs, so it is
        // read only through the command.
        _allApps = apps.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        ApplyAppFilter();
        Status = $"{_allApps.Count} installed applications on {host}.";
    }, "Reading installed applications...");

    partial void OnAppSearchChanged(string value) => ApplyAppFilter();

    private void ApplyAppFilter()
    {
        var text = AppSearch.Trim();
        // An empty or whitespace-only search shows the whole sorted list; otherwise a name or
        // publisher match is kept, and a null publisher never matches.
        Apps = text.Length == 0 ? _allApps
            : _allApps.Where(a => a.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                                  || (a.Publisher?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
    }

    // ============================================================= Services

    [ObservableProperty] private IReadOnlyList<ServiceInfo> _services = [];
    [ObservableProperty] private string _serviceSearch = "";
    [ObservableProperty] private string _serviceFilter = "All";
    [ObservableProperty] private ServiceInfo? _selectedService;
    [ObservableProperty] private string _serviceDependsText = "";
    [ObservableProperty] private string _serviceDependentsText = "";

    [RelayCommand]
    private Task RefreshServicesAsync() => RunAsync(async () =>
    {
        var host = S.State.CurrentHost;
        await FetchServicesAsync(host);
        Status = $"{_allServices.Count} services on {host}.";
    }, "Reading services...");

    private async Task FetchServicesAsync(ManagedHost host)
    {
        var list = await S.Admin.ListServicesAsync(host);
        if (!Same(host)) return;
        _allServices = list;
        ApplyServiceFilter();
        MarkLoaded(1, host);
    }

    partial void OnServiceSearchChanged(string value) => ApplyServiceFilter();
    partial void OnServiceFilterChanged(string value) => ApplyServiceFilter();

    /// <summary>
    /// The selection is remembered by service name and restored from the new list; if the filter
    /// hides that service, the selection becomes null, which also clears the dependency texts.
    /// </summary>
    private void ApplyServiceFilter()
    {
        var keep = SelectedService?.Name;
        IEnumerable<ServiceInfo> filtered = _allServices;
        if (ServiceFilter == "Running") filtered = filtered.Where(s => s.IsRunning);
        else if (ServiceFilter == "Stopped") filtered = filtered.Where(s => !s.IsRunning);

        var text = ServiceSearch.Trim();
        if (text.Length > 0)
            filtered = filtered.Where(s => s.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                                           || s.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase));

        var visible = filtered.ToList();
        Services = visible;
        SelectedService = keep is null ? null : visible.FirstOrDefault(s => s.Name == keep);
    }

    partial void OnSelectedServiceChanged(ServiceInfo? value)
    {
        ServiceDependsText = value is null ? "" : string.Join(", ", value.DependsOn);
        ServiceDependentsText = value is null ? "" : string.Join(", ", value.Dependents);
    }

    [RelayCommand]
    private Task ControlServiceAsync(string? action) => RunAsync(async () =>
    {
        var svc = SelectedService;
        // Both a missing selection and a null command parameter report the same message.
        if (svc is null || action is null) { Status = "Select a service first."; StatusIsError = true; return; }
        var host = S.State.CurrentHost;
        var outcome = await S.Admin.ControlServiceAsync(host, svc.Name, action);
        // If Report returns true the list is reloaded; the message Report set is captured and
        // written back so it remains the final status.
        if (Report(outcome, $"{action} completed for {svc.DisplayName}."))
        {
            var msg = Status;
            await FetchServicesAsync(host);
            Status = msg;
        }
    });

    // ============================================================= Processes

    [ObservableProperty] private IReadOnlyList<ProcessInfo> _processes = [];
    [ObservableProperty] private string _processSearch = "";
    [ObservableProperty] private bool _topConsumers = true;
    [ObservableProperty] private bool _autoRefresh;
    [ObservableProperty] private ProcessInfo? _selectedProcess;
    [ObservableProperty] private string _processParentText = "";

    [RelayCommand]
    private Task RefreshProcessesAsync() => RunAsync(async () =>
    {
        var host = S.State.CurrentHost;
        await FetchProcessesAsync(host);
        // The timestamp shows when the list was last read, which matters when the timer refreshes
        // it.
        Status = $"{_allProcesses.Count} processes on {host} at {DateTime.Now:HH:mm:ss}.";
    });

    private async Task FetchProcessesAsync(ManagedHost host)
    {
        var list = await S.Admin.ListProcessesAsync(host);
        if (!Same(host)) return;
        // _allProcesses is replaced before filtering because OnSelectedProcessChanged looks up the
        // parent in it.
        _allProcesses = list;
        ApplyProcessFilter();
        MarkLoaded(2, host);
    }

    partial void OnProcessSearchChanged(string value) => ApplyProcessFilter();
    partial void OnTopConsumersChanged(bool value) => ApplyProcessFilter();

    partial void OnAutoRefreshChanged(bool value) => UpdateTimer();

    partial void OnSelectedProcessChanged(ProcessInfo? value)
    {
        // No parent id gives empty text; a parent found in the list shows as "name (id)"; a parent
        // not in the list shows only its id in invariant digits.
        if (value?.ParentId is not { } pid) { ProcessParentText = ""; return; }
        var parent = _allProcesses.FirstOrDefault(p => p.Id == pid);
        ProcessParentText = parent is null ? pid.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{parent.Name} ({pid})";
    }

    private void ApplyProcessFilter()
    {
        var keep = SelectedProcess?.Id;
        IEnumerable<ProcessInfo> filtered = _allProcesses;
        var text = ProcessSearch.Trim();
        if (text.Length > 0)
            filtered = filtered.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                                           || (p.Path?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                                           || p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == text);

        // Top consumers sorts by CPU descending, then working set descending; otherwise by name
        // case-insensitively, then by id for equal names.
        filtered = TopConsumers
            ? filtered.OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.WorkingSetBytes)
            : filtered.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id);

        var visible = filtered.ToList();
        Processes = visible;
        SelectedProcess = keep is null ? null : visible.FirstOrDefault(p => p.Id == keep);
    }

    [RelayCommand]
    private Task EndProcessAsync() => RunAsync(async () =>
    {
        var p = SelectedProcess;
        if (p is null) { Status = "Select a process first."; StatusIsError = true; return; }
        var host = S.State.CurrentHost;
        var outcome = await S.Admin.StopProcessAsync(host, p.Id, p.Name);
        if (Report(outcome, $"Ended {p.Name} ({p.Id})."))
        {
            var msg = Status;
            await FetchProcessesAsync(host);
            Status = msg;
        }
    });

    [RelayCommand]
    private Task ExportProcessesAsync() => RunAsync(async () =>
    {
        // The export uses the full list, not the filtered view, and requires at least one fetched
        // process.
        if (_allProcesses.Count == 0) { Status = "Nothing to export. Refresh the process list first."; StatusIsError = true; return; }
        var host = S.State.CurrentHost;
        var path = Dialogs.SaveFile($"processes-{host}-{DateTime.Now:yyyyMMdd-HHmm}.csv", "CSV files (*.csv)|*.csv");
        // A null path means the save dialog was cancelled; nothing is written and the status is
        // left as it was.
        if (path is null) return;
        var text = HostAdminService.ProcessReportCsv(host, _allProcesses);
        await System.IO.File.WriteAllTextAsync(path, text);
        Status = $"Process report saved to {path}.";
    });

    // ============================================================== Power

    [ObservableProperty] private string _delayText = "0";
    [ObservableProperty] private string _powerMessage = "";

    public ObservableCollection<UserSession> Sessions { get; } = [];
    [ObservableProperty] private UserSession? _selectedSession;

    public ObservableCollection<PowerOperation> History { get; } = [];

    [RelayCommand]
    private Task RefreshPowerAsync() => RunAsync(async () =>
    {
        var host = S.State.CurrentHost;
        var sessions = await S.Admin.ListSessionsAsync(host);
        if (!Same(host)) return;
        Fill(Sessions, sessions);
        // System information is read here only if missing so the uptime can show on this tab; a
        // RemoteOperationException leaves it blank, other exceptions propagate.
        if (Info is null)
        {
            try
            {
                var info = await S.Admin.GetSystemInfoAsync(host);
                if (Same(host)) ApplyInfo(info);
            }
            catch (RemoteOperationException) { /* uptime simply stays blank */ }
        }
        await RefreshHistoryAsync();
        MarkLoaded(3, host);
        Status = $"{sessions.Count} sessions on {host}.";
    }, "Reading sessions...");

    private async Task RefreshHistoryAsync()
    {
        // The history call runs on a thread-pool thread; Fill then runs after the await.
        var ops = await Task.Run(() => S.Power.History(null, 200));
        Fill(History, ops);
    }

    [RelayCommand]
    private Task PowerActionAsync(string? action) => RunAsync(async () =>
    {
        if (action is null) return;
        var host = S.State.CurrentHost;
        // Non-numeric, zero or negative text gives 0: "30" gives 30, "-5" and "abc" give 0.
        var delay = int.TryParse(DelayText, out var d) && d > 0 ? d : 0;
        var selected = SelectedSession;
        // Log off and lock act on one session, so they need a selection; restart, shutdown and
        // abort do not.
        if (action is "logoff" or "lock" && selected is null)
        {
            Status = "Select a user session first.";
            StatusIsError = true;
            return;
        }

        // Session id 0 is sent when no session is selected.
        var outcome = await S.Power.ExecuteAsync([host], action, delay, selected?.Id ?? 0, PowerMessage);

        // Any action other than the four named ones gets the lock text from the default arm.
        var text = action switch
        {
            "restart" => delay <= 0 ? "Restart requested." : $"Restart scheduled in {delay} s.",
            "shutdown" => delay <= 0 ? "Shutdown requested." : $"Shutdown scheduled in {delay} s.",
            "abort" => "Pending shutdown or restart aborted.",
            "logoff" => $"Session {selected?.Id} logged off.",
            _ => $"Session {selected?.Id} locked.",
        };
        var ok = Report(outcome, text);
        // Status is captured before the history and session reloads and restored afterwards, so
        // the outcome message is what remains shown.
        var status = Status;
        var error = StatusIsError;

        await RefreshHistoryAsync();

        if (ok && action is "logoff" or "lock")
        {
            // A failed session reload is ignored; the old session list stays.
            try { Fill(Sessions, await S.Admin.ListSessionsAsync(host)); } catch (RemoteOperationException) { }
        }

        Status = status;
        StatusIsError = error;
    });

    // -------------------------------------------------------------- helpers

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    private void MarkLoaded(int tab, ManagedHost host)
    {
        _loadedTabs.Add(tab);
        // Also records the host, so a fetch for the current host keeps EnsureLoadedAsync from
        // resetting.
        _loadedHost = host;
    }
}
