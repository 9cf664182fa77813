/*
 * Builds the monitoring page: monitor rows with availability, a per-customer health board, the
 * selected monitor's samples, and the restart or command schedules. Activation subscribes once to
 * the monitoring service's state events, then rebuilds host choices, loads monitors and loads
 * schedules. Slow service calls run through Task.Run, and the results are copied into the bound
 * collections afterwards. Selecting a monitor fills the editor fields, which Save validates and
 * turns back into a MonitorDefinition. Schedule targets arrive separately through SetTargets and
 * are read by CreateSchedule.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Monitoring;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Zenlavia.App.Infrastructure.PageViewModel;

namespace Zenlavia.App.ViewModels;

/// <summary>
/// Health monitoring of the fleet: the monitors checked on every host, a per-customer health
/// board and each monitor's recent samples, plus the schedules that restart a machine or run
/// a saved command. Restarts due within 24 hours can be handed to the host's own shutdown
/// timer so the restart survives ZENLAVIA being closed.
/// </summary>
[Page("Monitoring", "\uE9D9", 90, "")]
public sealed partial class MonitoringViewModel : PageViewModel
{
    /// <summary>
    /// Guards the StateChanged subscription so repeated activations of the page do not attach
    /// OnStateChanged more than once.
    /// </summary>
    private bool _subscribed;

    public MonitoringViewModel()
    {
    }

    public ObservableCollection<MonitorRow> Monitors { get; } = new();
    public ObservableCollection<HealthRow> Health { get; } = new();
    public ObservableCollection<MonitorSample> Samples { get; } = new();

    /// <summary>Hosts the monitor editor can point a monitor at.</summary>
    public ObservableCollection<HostView> HostChoices { get; } = new();

    /// <summary>Hosts the schedule editor can select as restart targets.</summary>
    public ObservableCollection<HostView> TargetChoices { get; } = new();
    public ObservableCollection<ScheduleRow> Schedules { get; } = new();
    public ObservableCollection<SavedCommand> Commands { get; } = new();

    /// <summary>
    /// Filled only by SetTargets and emptied by every RebuildHosts, so targets must be handed over
    /// again after a host refresh before CreateSchedule will accept them.
    /// </summary>
    private List<HostView> _targets = new();

    [ObservableProperty]
    private bool _engineRunning;

    [ObservableProperty]
    private MonitorRow? _selectedMonitor;

    // Monitor editor.
    [ObservableProperty]
    private HostView? _editHost;
    /// <summary>
    /// Changing the kind also notifies KindHint, IsDiskFree and IsTargetEnabled, so the hint text,
    /// the threshold field and the target field follow the chosen kind.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KindHint), nameof(IsDiskFree), nameof(IsTargetEnabled))]
    private MonitorKind _editKind;
    [ObservableProperty]
    private string _editTarget = "";
    /// <summary>
    /// Kept as text for the editor; SaveMonitor parses it only for DiskFree and stores 0 for every
    /// other kind.
    /// </summary>
    [ObservableProperty]
    private string _editThreshold = "10";
    /// <summary>
    /// Seconds as text; SaveMonitor rejects anything below 60, so "45" fails and "90" is accepted.
    /// </summary>
    [ObservableProperty]
    private string _editInterval = "60";
    [ObservableProperty]
    private bool _editEnabled = true;

    [ObservableProperty]
    private ScheduleRow? _selectedSchedule;

    // Schedule editor.
    [ObservableProperty]
    private string _scheduleName = "";
    /// <summary>"power" or "command".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPowerKind), nameof(IsCommandKind))]
    private string _scheduleKind = "power";
    /// <summary>
    /// Stored verbatim as the schedule payload for power schedules and expected to be one of
    /// PowerActions.
    /// </summary>
    [ObservableProperty]
    private string _powerAction = "restart";
    [ObservableProperty]
    private SavedCommand? _selectedCommand;
    /// <summary>
    /// Only the date part is used; CreateSchedule adds RunTime to it and refuses a null value.
    /// </summary>
    [ObservableProperty]
    private DateTime? _runDate = DateTime.Today;
    /// <summary>
    /// Parsed in CreateSchedule with the "HH:mm" or "H:mm" pattern, so "7:05" and "22:30" are both
    /// accepted.
    /// </summary>
    [ObservableProperty]
    private string _runTime = "22:00";
    [ObservableProperty]
    private Recurrence _scheduleRecurrence = Recurrence.None;

    public bool IsDiskFree => EditKind == MonitorKind.DiskFree;
    public bool IsTargetEnabled => EditKind != MonitorKind.Ping;

    /// <summary>
    /// The default arm covers DiskFree and any other kind not listed above.
    /// </summary>
    public string KindHint => EditKind switch
    {
        MonitorKind.Ping => "No target needed: the host's address is pinged.",
        MonitorKind.Port => "TCP port number, for example 3389 or 443.",
        MonitorKind.Service => "Windows service name (not display name), for example Spooler.",
        _ => "Drive letter, for example C. Down when free space drops below the threshold.",
    };

    /// <summary>
    /// These string comparisons must match the values in ScheduleKinds, and LoadSchedulesAsync also
    /// tests the stored Kind against "command".
    /// </summary>
    public bool IsPowerKind => ScheduleKind == "power";
    public bool IsCommandKind => ScheduleKind == "command";

    public static MonitorKind[] MonitorKinds { get; } = Enum.GetValues<MonitorKind>();
    public static Recurrence[] Recurrences { get; } = Enum.GetValues<Recurrence>();
    public static string[] ScheduleKinds { get; } = { "power", "command" };
    public static string[] PowerActions { get; } = { "restart", "shutdown" };

    public const string SchedulerNote =
        "Restarts due within 24 hours are handed to the computer's own shutdown timer and happen " +
        "even if ZENLAVIA is closed; other schedules run while ZENLAVIA is running.";

    public override async Task OnActivatedAsync()
    {
        if (!_subscribed)
        {
            _subscribed = true;
            // The event can be raised off the UI thread; OnStateChanged marshals its work onto the
            // dispatcher.
            S.Monitoring.StateChanged += OnStateChanged;
        }

        await RunAsync(async () =>
        {
            RebuildHosts();
            await LoadMonitorsAsync();
            await LoadSchedulesAsync();
        });
    }

    /// <summary>
    /// Host id 0 is left out of both choice lists. The editor's host is looked up again by Id
    /// because the HostView objects are rebuilt, and it becomes null if that host is gone.
    /// </summary>
    private void RebuildHosts()
    {
        long? editId = EditHost?.Host.Id;
        HostChoices.Clear();
        TargetChoices.Clear();
        foreach (var host in S.State.Hosts.Where(h => h.Host.Id != 0))
        {
            HostChoices.Add(host);
            TargetChoices.Add(host);
        }

        EditHost = HostChoices.FirstOrDefault(h => h.Host.Id == editId);
        _targets = new List<HostView>();
    }

    private async Task LoadMonitorsAsync()
    {
        long? keep = SelectedMonitor?.Def.Id;
        // Host names keyed by Id; a monitor whose host is missing is shown as "(host 5)" for
        // HostId 5.
        var hosts = S.State.Hosts.ToDictionary(h => h.Host.Id, h => h.Host.ToString());

        // Availability is computed off the UI thread.
        var rows = await Task.Run(() => S.Monitoring.Monitors()
            .Select(m => (Def: m, Avail: S.Monitoring.Availability(m.Id)))
            .ToList());

        Monitors.Clear();
        foreach (var (def, avail) in rows)
        {
            Monitors.Add(new MonitorRow(def, hosts.TryGetValue(def.HostId, out var name) ? name : $"(host {def.HostId})")
            {
                Availability = avail,
            });
        }

        // Rows are new objects after each load, so the selection is restored by Id. Assigning it
        // runs OnSelectedMonitorChanged, which reloads the editor fields and samples from the
        // stored definition.
        SelectedMonitor = keep is { } id ? Monitors.FirstOrDefault(m => m.Def.Id == id) : null;
        RefreshHealth();
    }

    /// <summary>
    /// Also copies the engine's running flag. Health rows with no CustomerId, or with an Id not
    /// among the known customers, are labelled "No customer".
    /// </summary>
    private void RefreshHealth()
    {
        EngineRunning = S.Monitoring.IsRunning;
        var customers = S.State.Customers.ToDictionary(c => c.Id, c => c.Name);
        Health.Clear();
        foreach (var row in S.Monitoring.Health())
        {
            Health.Add(new HealthRow(row.CustomerId is { } cid && customers.TryGetValue(cid, out var name)
                    ? name
                    : "No customer", row.Up, row.Down, row.Unknown));
        }
    }

    private void OnStateChanged(MonitorDefinition def)
    {
        // If there is no current Application, the update is skipped. The lambda is async void, so
        // the catch below is the only place its failures are handled.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var row = Monitors.FirstOrDefault(r => r.Def.Id == def.Id);
                // Events for monitors not in the current list are ignored; they appear on the next
                // full load.
                if (row is null)
                {
                    return;
                }

                // The row is updated in place rather than reloading the whole list, so the
                // selection and editor fields are left untouched.
                row.State = def.LastState;
                row.LastCheckMs = def.LastCheckMs;
                row.Availability = await Task.Run(() => S.Monitoring.Availability(def.Id));

                RefreshHealth();
                // Samples are reloaded only when the changed monitor is the one being viewed.
                if (SelectedMonitor?.Def.Id == def.Id)
                {
                    await LoadSamplesAsync(row);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Monitor refresh failed: " + ex.Message);
            }
        }));
    }

    partial void OnSelectedMonitorChanged(MonitorRow? value)
    {
        // Clearing first means a null selection, as set by NewMonitor and DeleteMonitor, leaves an
        // empty sample list.
        Samples.Clear();
        if (value is null)
        {
            return;
        }

        var def = value.Def;
        EditHost = HostChoices.FirstOrDefault(h => h.Host.Id == def.HostId);
        EditKind = def.Kind;
        EditTarget = def.Target;
        // Formatted with the current culture and at most two decimals, for example 12.345 becomes
        // "12.35". SaveMonitor parses it with the current culture first, so the text round-trips.
        EditThreshold = def.Threshold.ToString("0.##", CultureInfo.CurrentCulture);
        EditInterval = def.IntervalSec.ToString(CultureInfo.InvariantCulture);
        EditEnabled = def.Enabled;
        // Started without awaiting, because a property-change handler cannot await.
        _ = RunAsync(() => LoadSamplesAsync(value));
    }

    private async Task LoadSamplesAsync(MonitorRow row)
    {
        var samples = await Task.Run(() => S.Monitoring.Samples(row.Def.Id));
        // After the await the selection may have moved to another monitor; the check stops an
        // older load from overwriting the newer monitor's samples.
        if (SelectedMonitor != row)
        {
            return;
        }

        Samples.Clear();
        foreach (var sample in samples)
        {
            Samples.Add(sample);
        }
    }

    [RelayCommand]
    private void NewMonitor()
    {
        // Clearing the selection makes SaveMonitor create a new definition with Id 0. EditHost is
        // kept, so the last chosen host stays preselected.
        SelectedMonitor = null;
        EditKind = MonitorKind.Ping;
        EditTarget = "";
        EditThreshold = "10";
        EditInterval = "60";
        EditEnabled = true;
        Status = "Enter the details of the new monitor and press Save.";
    }

    [RelayCommand]
    private Task RefreshMonitorsAsync() => RunAsync(async () =>
    {
        RebuildHosts();
        await LoadMonitorsAsync();
        Status = $"{Monitors.Count} monitor(s).";
    });

    [RelayCommand]
    private Task SaveMonitorAsync() => RunAsync(async () =>
    {
        if (EditHost is null)
        {
            throw new ArgumentException("Choose the host to monitor.");
        }

        // Validation failures are raised as exceptions inside RunAsync, and nothing is saved after
        // the first one.
        if (!int.TryParse(EditInterval.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval) || interval < 60)
        {
            throw new ArgumentException("The interval must be a whole number of seconds, 60 or more.");
        }

        var target = EditTarget.Trim();
        double threshold = 0;
        switch (EditKind)
        {
            case MonitorKind.Ping:
                // Ping needs no target, so any text left in the field is dropped rather than
                // stored.
                target = "";
                break;
            case MonitorKind.Port:
                // The port is only validated here; the trimmed text, not the parsed number, is
                // what gets stored as Target.
                if (!int.TryParse(target, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                {
                    throw new ArgumentException("The port must be a number from 1 to 65535.");
                }

                break;
            case MonitorKind.Service:
                if (target.Length == 0)
                {
                    throw new ArgumentException("Enter the Windows service name.");
                }

                break;
            case MonitorKind.DiskFree:
                if (target.Length == 0)
                {
                    throw new ArgumentException("Enter the drive letter, for example C.");
                }

                // The condition groups as (both parses fail) or out of range. In a comma-decimal
                // culture "12,5" parses as 12.5 on the first try, and "12.5" fails that culture
                // but parses with the invariant fallback.
                if (!double.TryParse(EditThreshold.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out threshold)
                    && !double.TryParse(EditThreshold.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out threshold)
                    || threshold is < 0 or > 100)
                {
                    throw new ArgumentException("The threshold is a minimum free-space percentage from 0 to 100.");
                }

                break;
        }

        var existing = SelectedMonitor;
        // An Id of 0 marks a new monitor. A new one starts with LastState -1 and no last check; an
        // edited one keeps its current state and check time.
        var def = new MonitorDefinition
        {
            Id = existing?.Def.Id ?? 0,
            HostId = EditHost.Host.Id,
            Kind = EditKind,
            Target = target,
            Threshold = threshold,
            IntervalSec = interval,
            Enabled = EditEnabled,
            LastState = existing?.State ?? -1,
            LastCheckMs = existing?.LastCheckMs,
        };

        long id = await Task.Run(() => S.Monitoring.Save(def));
        await LoadMonitorsAsync();
        // For a new monitor def.Id is still 0, so the Id returned by Save is used to select the
        // new row.
        SelectedMonitor = Monitors.FirstOrDefault(m => m.Def.Id == (def.Id > 0 ? def.Id : id));
        Status = "Monitor saved. Checks start within the next engine cycle.";
    });

    [RelayCommand]
    private Task DeleteMonitorAsync() => RunAsync(async () =>
    {
        var row = SelectedMonitor;
        if (row is null)
        {
            Status = "Select a monitor to delete.";
            StatusIsError = true;
            return;
        }

        if (!Dialogs.YesNo($"Delete the {row.KindText} monitor on {row.HostName}?"))
        {
            Status = "Cancelled.";
            return;
        }

        await Task.Run(() => S.Monitoring.Delete(row.Def.Id));
        // Clearing the selection before reloading keeps LoadMonitorsAsync from trying to restore
        // the deleted row.
        SelectedMonitor = null;
        await LoadMonitorsAsync();
        Status = "Monitor deleted.";
    });

    private async Task LoadSchedulesAsync()
    {
        long? keep = SelectedSchedule?.Schedule.Id;
        // Schedules and the command library are fetched together off the UI thread.
        var (schedules, commands) = await Task.Run(() => (S.Scheduler.Schedules(), S.Commands.Library()));
        var hosts = S.State.Hosts.ToDictionary(h => h.Host.Id, h => h.Host.ToString());
        var commandNames = commands.ToDictionary(c => c.Id, c => c.Name);
        // The chosen command is remembered by Id and restored after the Commands list is refilled,
        // or cleared if it no longer exists.
        var selectedCommandId = SelectedCommand?.Id;

        Commands.Clear();
        foreach (var command in commands)
        {
            Commands.Add(command);
        }

        SelectedCommand = Commands.FirstOrDefault(c => c.Id == selectedCommandId);

        Schedules.Clear();
        foreach (var schedule in schedules)
        {
            // A command schedule's payload is the command Id, shown by its name, or as "command
            // 42" when Id 42 is not in the library. Power payloads such as "restart" are shown as
            // they are.
            var what = schedule.Kind == "command" && long.TryParse(schedule.Payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out var commandId)
                ? (commandNames.TryGetValue(commandId, out var name) ? name : $"command {commandId}")
                : schedule.Payload;
            // Target ids are stored comma-separated. Each token that parses and matches a known
            // host becomes that host's name, and anything else is shown raw, so "3, 9" with only
            // host 3 known shows host 3's name followed by "9".
            var target = string.Join(", ", schedule.TargetHostIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hid) && hosts.TryGetValue(hid, out var h1) ? h1 : t));
            Schedules.Add(new ScheduleRow(schedule, what, target));
        }

        SelectedSchedule = keep is { } id ? Schedules.FirstOrDefault(r => r.Schedule.Id == id) : null;
    }

    /// <summary>Hands over the hosts selected as schedule targets.</summary>
    public void SetTargets(IEnumerable<HostView> hosts) => _targets = hosts.ToList();

    [RelayCommand]
    private Task RefreshSchedulesAsync() => RunAsync(async () =>
    {
        await LoadSchedulesAsync();
        Status = $"{Schedules.Count} schedule(s).";
    });

    [RelayCommand]
    private Task CreateScheduleAsync() => RunAsync(async () =>
    {
        var name = ScheduleName.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("Give the schedule a name.");
        }

        if (_targets.Count == 0)
        {
            throw new ArgumentException("Select at least one target host.");
        }

        string payload;
        if (IsPowerKind)
        {
            payload = PowerAction;
        }
        else
        {
            if (SelectedCommand is null)
            {
                throw new ArgumentException("Choose the command to run.");
            }

            payload = SelectedCommand.Id.ToString(CultureInfo.InvariantCulture);
        }

        // A null date is possible when the date picker is cleared.
        if (RunDate is not { } date)
        {
            throw new ArgumentException("Choose the date to run.");
        }

        if (!TimeOnly.TryParseExact(RunTime.Trim(), new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            throw new FormatException("Enter the time as HH:mm, for example 22:30.");
        }

        // The DateTimeOffset constructor reads a DateTime of Local or Unspecified kind as local
        // time, so the chosen date at 22:00 local is turned into Unix milliseconds.
        long at = new DateTimeOffset(date.Date + time.ToTimeSpan()).ToUnixTimeMilliseconds();
        // Must be strictly later than Time.NowMs; a time equal to now is rejected as well.
        if (at <= Time.NowMs)
        {
            throw new ArgumentException("The run time must be in the future (local time).");
        }

        var schedule = new Schedule
        {
            Name = name,
            Kind = ScheduleKind,
            Payload = payload,
            RunAtMs = at,
            Recurrence = ScheduleRecurrence,
            Enabled = true,
        };

        var outcome = await S.Scheduler.CreateAsync(schedule, _targets.Select(h => h.Host).ToList());
        // The name is cleared and the list reloaded only when Report returns true for the outcome.
        if (Report(outcome, "Schedule created."))
        {
            ScheduleName = "";
            await LoadSchedulesAsync();
        }
    });

    [RelayCommand]
    private Task ToggleScheduleAsync() => RunAsync(async () =>
    {
        var row = SelectedSchedule;
        if (row is null)
        {
            Status = "Select a schedule first.";
            StatusIsError = true;
            return;
        }

        // The list is reloaded whatever the outcome, and the message depends on the returned
        // schedule's Enabled flag. A null Value therefore produces "Schedule disabled."
        var outcome = await S.Scheduler.SetEnabledAsync(row.Schedule, !row.Schedule.Enabled);
        await LoadSchedulesAsync();
        Report(outcome, outcome.Value?.Enabled == true ? "Schedule enabled." : "Schedule disabled.");
    });

    [RelayCommand]
    private Task DeleteScheduleAsync() => RunAsync(async () =>
    {
        var row = SelectedSchedule;
        if (row is null)
        {
            Status = "Select a schedule first.";
            StatusIsError = true;
            return;
        }

        if (!Dialogs.YesNo($"Delete the schedule \"{row.Schedule.Name}\"? A restart already handed to a computer's own shutdown timer is not cancelled by this."))
        {
            Status = "Cancelled.";
            return;
        }

        // Deletes the stored row directly through the repository rather than through the
        // scheduler, which is why the prompt warns that a restart already handed to a host's
        // shutdown timer stays in place.
        await Task.Run(() => S.Ws.Repo.Delete<Schedule>(row.Schedule.Id));
        SelectedSchedule = null;
        await LoadSchedulesAsync();
        Status = "Schedule deleted.";
    });
}
