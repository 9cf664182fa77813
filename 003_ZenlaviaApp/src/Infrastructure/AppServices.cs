/*
 * Builds every service once around one shared Workspace and publishes the result through the
 * static Current property that other code reads. Start constructs the graph, seeds command
 * presets, resolves or creates the local technician, records the trial start on first run, and
 * fills AppState with hosts, customers and recent notifications. StartBackgroundAsync must be
 * called afterwards to run housekeeping and start monitoring and the scheduler. DisposeAsync stops
 * recordings and workers before disposing the workspace they all share.
 */
using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Discovery;
using Zenlavia.Licensing;
using Zenlavia.Monitoring;
using Zenlavia.Recording;
using Zenlavia.Services;

namespace Zenlavia.App.Infrastructure;

/// <summary>The composition root — every service, wired once, alive for the process.</summary>
public sealed class AppServices : IAsyncDisposable
{
    /// <summary>
    /// Null until Start runs, despite the null! initializer, so reading it earlier yields null.
    /// </summary>
    public static AppServices Current { get; private set; } = null!;

    public Workspace Ws { get; }
    public AppNotifier Notifier { get; }
    public SettingsTechnician Technician { get; }
    public AppState State { get; } = new();

    public ConnectionLibrary Library { get; }
    public HostAdminService Admin { get; }
    public PowerService Power { get; }
    public CommandCentreService Commands { get; }
    public EventService Events { get; }
    public CustomerService Customers { get; }
    public RecordingService Recordings { get; }
    public DiscoveryService Discovery { get; }
    public MonitoringService Monitoring { get; }
    public SchedulerService Scheduler { get; }
    public FileService Files { get; }
    public LicenseManager License { get; }

    private AppServices(AppPaths paths)
    {
        Notifier = new AppNotifier();
        Technician = new SettingsTechnician();
        Ws = new Workspace(paths, new WpfConfirmationService(), Technician, Notifier);
        // Workspace takes the notifier in its constructor, so the notifier's repository can only
        // be attached once the workspace exists.
        Notifier.Repo = Ws.Repo;

        Library = new ConnectionLibrary(Ws);
        Admin = new HostAdminService(Ws);
        Power = new PowerService(Ws);
        Commands = new CommandCentreService(Ws);
        Events = new EventService(Ws);
        Customers = new CustomerService(Ws);
        Recordings = new RecordingService(Ws);
        Discovery = new DiscoveryService(Ws);
        Monitoring = new MonitoringService(Ws);
        // Scheduler depends on Power and Commands, so both must be constructed before this line.
        Scheduler = new SchedulerService(Ws, Power, Commands);
        Files = new FileService(Ws);
        // Enforcement is read once, here, from the "license.enforce" setting, and only the exact
        // string "true" turns it on.
        License = new LicenseManager(
            new LicenseVerifier(
                LicenseKeys.PublicKeyPem,
                "ZENLAVIA"),
            () => DateTimeOffset.UtcNow)
        {
            Enforce = Ws.Repo.GetSetting("license.enforce") == "true",
        };
    }

    /// <summary>Build the service graph, wire the core and open the workspace. No UI yet.</summary>
    public static AppServices Start(AppPaths paths)
    {
        var s = new AppServices(paths);
        // Current is published before the steps below, so anything they reach through
        // AppServices.Current already sees this instance.
        Current = s;

        s.Commands.SeedPresets();

        // The local technician; one is created on first run.
        var name = s.Ws.Repo.GetSetting("technician.name") ?? Environment.UserName;
        // Looks the technician up by name. If none exists, the row returned by Insert supplies the
        // new id. The name falls back to the OS user name when no setting is stored.
        var tech = s.Ws.Repo.Where<Technician>("WHERE name=@name", new { name }).FirstOrDefault();
        s.Technician.Id = tech?.Id ?? s.Ws.Repo.Insert(new Technician { Name = name });
        s.Technician.Name = name;

        // The trial start is written only when absent and in round-trip "o" format, which
        // LicenseStatus parses back.
        if (s.Ws.Repo.GetSetting("trial.started") == null)
        {
            s.Ws.Repo.SetSetting("trial.started", DateTimeOffset.UtcNow.ToString("o"));
        }

        s.State.Reload(s);
        // Loads at most 200 notifications, newest first by id. The unread count below covers only
        // these.
        foreach (var n in s.Ws.Repo.Where<AppNotification>("ORDER BY id DESC LIMIT 200"))
        {
            s.State.Notifications.Add(n);
        }
        s.State.UnreadNotifications = s.State.Notifications.Count(n => !n.Read);
        // Subscribed after the initial load. Each new notification is inserted at index 0 to keep
        // the newest-first order.
        s.Notifier.Raised += n =>
        {
            s.State.Notifications.Insert(0, n);
            s.State.UnreadNotifications++;
        };
        return s;
    }

    /// <summary>
    /// Start the periodic workers and run the on-start housekeeping. Failures are
    /// logged per step.
    /// </summary>
    public async Task StartBackgroundAsync()
    {
        try
        {
            // Each housekeeping step has its own try/catch, so one failure is logged and the later
            // steps still run.
            await Task.Run(() => Recordings.ApplyRetention(90)); // 90-day default retention
        }
        catch (Exception ex)
        {
            Zenlavia.Core.AppLog.Error("Retention", ex);
        }
        try
        {
            await Task.Run(() => Zenlavia.Recording.SessionRecorder.SweepOrphans(TimeSpan.FromHours(1)));
        }
        catch (Exception ex)
        {
            AppLog.Error("Recording cleanup", ex);
        }
        // Resume an interrupted transfer before starting checks.
        try
        {
            await Files.RestoreAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Transfer restore", ex);
        }
        // Monitoring is on unless the setting is exactly "false", so a missing setting means
        // enabled.
        if (Ws.Repo.GetSetting("monitoring.enabled") != "false")
        {
            Monitoring.Start(minInterval: 60);
        }
        Scheduler.Start();
    }

    /// <summary>The current license state.</summary>
    public LicenseStatus LicenseStatus()
    {
        // A missing or unparsable trial.started value passes null as the start time.
        DateTimeOffset? started = DateTimeOffset.TryParse(Ws.Repo.GetSetting("trial.started"), out var t)
            ? t : null;
        return License.Evaluate(Ws.Repo.GetSetting("license.text"), started);
    }

    /// <summary>Orderly shutdown — stop recordings and the workers, then close the workspace.</summary>
    public async ValueTask DisposeAsync()
    {
        // Recordings and workers stop first and the workspace is disposed last, since every
        // service was built on it.
        await Recordings.StopAllAsync();
        await Scheduler.DisposeAsync();
        await Monitoring.DisposeAsync();
        await Files.DisposeAsync();
        await Ws.DisposeAsync();
    }
}
