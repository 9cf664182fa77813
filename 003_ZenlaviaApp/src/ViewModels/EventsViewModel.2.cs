/*
 * Drives the event log page: filter inputs become an EventFilter, which goes with one or several
 * non-SSH hosts to S.Events.QueryAsync. Grouping, recurring events and a cross-host comparison are
 * then computed off the UI thread and published as bindable lists. The merged raw records kept in
 * _all feed CSV and JSON export and the HTML report, and _lastLog names those files. A host change
 * reruns an earlier single-host query while the page is active. A separate dashboard command
 * counts 24 h critical and error events per host and log.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

/// <summary>
/// Event Viewer: queries Windows event logs on the selected host or on several hosts, filters,
/// groups, finds recurring events, compares hosts, exports, and builds a 24 h critical/error overview.
/// </summary>
[Page("Event Viewer", "\uE7BA", 70)]
public sealed partial class EventsViewModel : PageViewModel
{
    /// <summary>
    /// Set by OnActivatedAsync and cleared by Deactivate, so a host switch made while the page is
    /// hidden does not start a query.
    /// </summary>
    bool _active;
    /// <summary>
    /// Set only after a query succeeds, so a host change reruns a query only once the user has run
    /// one.
    /// </summary>
    bool _hasQueried;
    /// <summary>
    /// Merged records of the last successful query, newest first, used by export, report and
    /// HasEvents.
    /// </summary>
    List<Zenlavia.Remote.EventRecordInfo> _all = [];
    /// <summary>
    /// Log of the last successful query rather than the current SelectedLog, so export names match
    /// the data even if the selection changed afterwards.
    /// </summary>
    string _lastLog = "System";

    public string[] LogNames { get; } = ["System", "Application", "Security", "Setup"];

    [ObservableProperty]
    string _selectedLog = "System";

    [ObservableProperty]
    bool _includeCritical = true;

    [ObservableProperty]
    bool _includeError = true;

    [ObservableProperty]
    bool _includeWarning = true;

    [ObservableProperty]
    bool _includeInformation;

    [ObservableProperty]
    string _provider = "";

    [ObservableProperty]
    string _eventIdText = "";

    [ObservableProperty]
    DateTime? _fromDate;

    [ObservableProperty]
    DateTime? _toDate;

    [ObservableProperty]
    string _maxEventsText = "500";

    [ObservableProperty]
    string _searchText = "";

    [ObservableProperty]
    bool _multiHost;

    /// <summary>Hosts available for the multi-host view (SSH hosts are not Windows, so excluded).</summary>
    public ObservableCollection<HostChoice> HostChoices { get; } = [];

    /// <summary>Per-host query outcome for the last multi-host query.</summary>
    public ObservableCollection<EventHostStatusRow> HostStatuses { get; } = [];

    [ObservableProperty]
    IReadOnlyList<EventRow> _events = [];

    [ObservableProperty]
    IReadOnlyList<EventGroup> _groups = [];

    [ObservableProperty]
    IReadOnlyList<EventGroup> _recurring = [];

    [ObservableProperty]
    IReadOnlyList<EventCompareRow> _comparison = [];

    [ObservableProperty]
    EventRow? _selectedEvent;

    [ObservableProperty]
    string _detailText = "";

    [ObservableProperty]
    string _summaryText = "No query run yet.";

    /// <summary>Per-host 24h critical/error overview rows.</summary>
    public ObservableCollection<EventDashRow> DashboardRows { get; } = [];

    [ObservableProperty]
    bool _hasDashboard;

    [ObservableProperty]
    string _dashboardText = "";

    public EventsViewModel()
    {
        S.State.PropertyChanged += OnStateChanged;
        // Starts with the last 24 hours and no end bound.
        ResetTimeRange();
    }

    public string HostName => S.State.CurrentHost.ToString();

    public override Task OnActivatedAsync()
    {
        _active = true;
        OnPropertyChanged(nameof(HostName));
        RebuildHostChoices();
        return Task.CompletedTask;
    }

    public void Deactivate() => _active = false;

    void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the selected host matters; other state changes are ignored.
        if (e.PropertyName != nameof(AppState.SelectedHost))
        {
            return;
        }

        OnPropertyChanged(nameof(HostName));
        // In multi-host mode the query targets come from the ticked HostChoices, not the selected
        // host, so nothing is rerun.
        if (!_active || MultiHost)
        {
            return;
        }

        if (_hasQueried)
        {
            _ = QueryAsync();
        }
    }

    void RebuildHostChoices()
    {
        // Preserve the current tick-selection across rebuilds.
        var selected = HostChoices.Where(h => h.IsSelected).Select(h => h.Host.Id).ToHashSet();
        // Rebuilt on each activation so hosts added or removed since are picked up.
        HostChoices.Clear();

        // SSH hosts are left out because they have no Windows event
        // logs.
        foreach (var hostView in S.State.Hosts.Where(h => h.Host.Protocol != HostProtocol.Ssh))
        {
            // On the first build nothing is ticked yet, so only the current host gets ticked;
            // later rebuilds keep earlier ticks. If every host was unticked, the current host is
            // ticked again.
            HostChoices.Add(new HostChoice(hostView)
            {
                IsSelected = selected.Contains(hostView.Host.Id) || (selected.Count == 0 && hostView.Host.Id == S.State.CurrentHost.Id)
            });
        }
    }

    void ResetTimeRange()
    {
        FromDate = DateTime.Now.AddHours(-24);
        ToDate = null;
    }

    [RelayCommand]
    void Last24Hours() => ResetTimeRange();

    [RelayCommand]
    void SelectAllHosts()
    {
        foreach (var choice in HostChoices)
        {
            choice.IsSelected = true;
        }
    }

    [RelayCommand]
    void ClearHosts()
    {
        foreach (var choice in HostChoices)
        {
            choice.IsSelected = false;
        }
    }

    EventFilter BuildFilter()
    {
        // Numbers follow the Windows event level values: 1 Critical, 2 Error, 3 Warning, 4
        // Information.
        List<int> levels = [];
        if (IncludeCritical)
        {
            levels.Add(1);
        }

        if (IncludeError)
        {
            levels.Add(2);
        }

        if (IncludeWarning)
        {
            levels.Add(3);
        }

        if (IncludeInformation)
        {
            levels.Add(4);
        }

        int? eventId = null;
        if (!string.IsNullOrWhiteSpace(EventIdText))
        {
            // "0", "-5" and "abc" are rejected, while " 4624 " is accepted after trimming.
            if (!int.TryParse(EventIdText.Trim(), out var parsed) || parsed <= 0)
            {
                throw new ArgumentException("Event id must be a positive number.");
            }

            eventId = parsed;
        }

        // "10000" becomes 5000, "0" becomes 1, and unparsable text falls back to 500.
        var maxEvents = int.TryParse(MaxEventsText.Trim(), out var max) ? Math.Clamp(max, 1, 5000) : 500;

        var to = ToDate;
        // A To value at exactly midnight, as a date-only pick gives, is moved to the last tick of
        // that day; a To with a time part is kept as is.
        if (to is { TimeOfDay: var time } && time == TimeSpan.Zero)
        {
            to = to.Value.Date.AddDays(1).AddTicks(-1); // include the whole 'to' day
        }

        // Checked against the adjusted end, so From and To on the same day pass.
        if (FromDate is { } from && to is { } toValue && toValue < from)
        {
            throw new ArgumentException("The 'to' date is before the 'from' date.");
        }

        return new EventFilter
        {
            LogName = SelectedLog,
            Levels = levels.Count is 0 or 4 ? [] : levels.ToArray(),
            Provider = string.IsNullOrWhiteSpace(Provider) ? null : Provider.Trim(),
            EventId = eventId,
            From = FromDate,
            To = to,
            MaxEvents = maxEvents,
            Text = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim()
        };
    }

    [RelayCommand]
    Task QueryAsync() => RunAsync(async () =>
    {
        var filter = BuildFilter();
        // Multi-host mode uses the ticked choices; otherwise only the current host is queried.
        var hosts = MultiHost
            ? HostChoices.Where(h => h.IsSelected).Select(h => h.Host).ToList()
            : [S.State.CurrentHost];
        if (hosts.Count == 0)
        {
            throw new ArgumentException("Select at least one host.");
        }

        var results = await S.Events.QueryAsync(hosts, filter);
        // Events from all hosts are merged into one list, newest first.
        var all = results.SelectMany(r => r.Events).OrderByDescending(e => e.Time).ToList();
        // The three analyses run on the thread pool so large result sets do not block the UI.
        var (groups, recurring, comparison) = await Task.Run(() =>
            (EventService.Group(all), EventService.Recurring(all, TimeSpan.FromHours(24), 3, 5), EventService.Compare(all)));

        // These fields change only after every await has succeeded, so a failed or rejected query
        // leaves the previous data and export source in place.
        _all = all;
        _hasQueried = true;
        _lastLog = filter.LogName;

        HostStatuses.Clear();
        foreach (var result in results)
        {
            HostStatuses.Add(new EventHostStatusRow(result.Host.ToString(), result.Status));
        }

        // Cleared before Events is replaced, so the detail pane does not keep showing a record
        // from the old list.
        SelectedEvent = null;
        Events = [.. all.Select(e => new EventRow(e))];
        Groups = groups;
        Recurring = recurring;
        // Each row holds the number of hosts and text such as "hostA: 12,  hostB: 3", ordered by
        // count descending.
        Comparison = [.. comparison.Select(c => new EventCompareRow(c.Provider, c.EventId, c.Level, c.CountByHost.Count,
            string.Join(",  ", c.CountByHost.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}: {kv.Value}"))))];
        // Counts only hosts that returned events; with three hosts queried and one empty, this
        // reads "from 2 of 3 hosts".
        SummaryText = $"{all.Count} events from {results.Count(r => r.Events.Count > 0)} of {hosts.Count} hosts ({filter.LogName} log).";
        Status = SummaryText;
    }, "Querying event logs...");

    /// <summary>
    /// Sets the error status as a side effect, so export and report callers only need to return.
    /// </summary>
    bool HasEvents()
    {
        if (_all.Count > 0)
        {
            return true;
        }

        Status = "No events to export. Run a query first.";
        StatusIsError = true;
        return false;
    }

    [RelayCommand]
    Task ExportCsvAsync() => RunAsync(async () =>
    {
        if (!HasEvents())
        {
            return;
        }

        // The name carries the queried log and a minute-level local timestamp.
        var fileName = $"events-{_lastLog}-{DateTime.Now:yyyyMMdd-HHmm}.csv";
        var path = Dialogs.SaveFile(fileName, "CSV files (*.csv)|*.csv");
        // A null path means the dialog was cancelled and nothing is written.
        if (path is null)
        {
            return;
        }

        // Serialization runs on the thread pool; only the file write is awaited afterwards.
        var csv = await Task.Run(() => EventService.ExportCsv(_all));
        await File.WriteAllTextAsync(path, csv);
        Status = $"Exported {_all.Count} events to {path}.";
    });

    [RelayCommand]
    Task ExportJsonAsync() => RunAsync(async () =>
    {
        if (!HasEvents())
        {
            return;
        }

        var fileName = $"events-{_lastLog}-{DateTime.Now:yyyyMMdd-HHmm}.json";
        var path = Dialogs.SaveFile(fileName, "JSON files (*.json)|*.json");
        if (path is null)
        {
            return;
        }

        var json = await Task.Run(() => EventService.ExportJson(_all));
        await File.WriteAllTextAsync(path, json);
        Status = $"Exported {_all.Count} events to {path}.";
    });

    [RelayCommand]
    Task ReportAsync() => RunAsync(async () =>
    {
        if (!HasEvents())
        {
            return;
        }

        var title = $"Event analysis - {_lastLog} log - {DateTime.Now:yyyy-MM-dd HH:mm}";
        var html = await Task.Run(() => EventService.Report(_all, title));
        // Written to the temp folder with a seconds-level stamp, then opened through the shell.
        var path = Path.Combine(Path.GetTempPath(), $"zenlavia-events-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        await File.WriteAllTextAsync(path, html);
        Dialogs.OpenWithShell(path);
        Status = $"Analysis report written to {path}.";
    });

    [RelayCommand]
    Task DashboardAsync() => RunAsync(async () =>
    {
        // Covers every non-SSH host, whatever the tick selection or multi-host mode.
        var hosts = S.State.Hosts.Select(h => h.Host).Where(h => h.Protocol != HostProtocol.Ssh).ToList();
        var counts = await S.Events.DashboardAsync(hosts, 24);

        DashboardRows.Clear();
        foreach (var row in counts.OrderBy(c => c.Host, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Log, StringComparer.OrdinalIgnoreCase))
        {
            // A negative Critical count marks a host that could not be reached; its log and counts
            // are shown as "-".
            var unreachable = row.Critical < 0;
            // The state column checks Critical before Errors, so a row with both shows "Critical".
            DashboardRows.Add(new EventDashRow(
                row.Host,
                unreachable ? "-" : row.Log,
                unreachable ? "-" : row.Critical.ToString(CultureInfo.InvariantCulture),
                unreachable ? "-" : row.Error.ToString(CultureInfo.InvariantCulture),
                unreachable ? "Unreachable" : row.Critical > 0 ? "Critical" : row.Error > 0 ? "Errors" : "OK"));
        }

        // Only positive counts are summed so unreachable markers do not lower totals; Critical
        // values -1 and 4 give 4, not 3.
        var critical = counts.Where(c => c.Critical > 0).Sum(c => c.Critical);
        var error = counts.Where(c => c.Error > 0).Sum(c => c.Error);
        var unreachableCount = counts.Count(c => c.Critical < 0);
        // hosts.Count is the number of hosts asked, while unreachableCount counts negative rows.
        DashboardText = $"Last 24 h across {hosts.Count} Windows hosts: {critical} critical, {error} errors" +
                        (unreachableCount > 0 ? $", {unreachableCount} unreachable." : ".");
        HasDashboard = true;
        Status = DashboardText;
    }, "Collecting 24 h overview...");

    partial void OnSelectedEventChanged(EventRow? value)
    {
        // A null selection, as after a new query, clears the detail pane.
        if (value is null)
        {
            DetailText = "";
            return;
        }

        var e = value.Source;
        // The event time is converted to local time for display.
        DetailText = $"{e.Time.ToLocalTime():yyyy-MM-dd HH:mm:ss}   {e.LevelText}   Event {e.Id}   {e.Provider}{Environment.NewLine}" +
                     $"Host: {e.Host}   Log: {e.Log}   Record: {e.RecordId}{Environment.NewLine}{Environment.NewLine}{e.Message}";
    }
}
