using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Services;
using Zenlavia.Tests.Support;

namespace Zenlavia.Tests.Services;

/// <summary>
/// A Workspace and its services wired as the app's AppServices wires them, over a fresh data folder, with a
/// confirmation service that answers as told and records what it was asked.
/// </summary>
public sealed class ServicesTestWorkspace : IAsyncDisposable, IConfirmationService, ICurrentTechnician, INotifier
{
    /// <summary>"This PC" as the app's AppState defines it: not stored, run in-process.</summary>
    public static ManagedHost ThisPc() => new() { Id = 0, Name = "This PC", Address = "localhost", Protocol = HostProtocol.LocalMachine };

    public ServicesTestWorkspace()
    {
        Dir = Directory.CreateTempSubdirectory("zl-services-").FullName;
        Ws = new Workspace(new AppPaths(Dir), this, this, this);
        Id = Ws.Repo.Insert(new Technician { Name = Name });
        Library = new ConnectionLibrary(Ws);
        Admin = new HostAdminService(Ws);
        Power = new PowerService(Ws);
        Commands = new CommandCentreService(Ws);
        Events = new EventService(Ws);
        Recordings = new RecordingService(Ws);
        Discovery = new DiscoveryService(Ws);
        Monitoring = new MonitoringService(Ws);
        Scheduler = new SchedulerService(Ws, Power, Commands);
        Files = new FileService(Ws);
    }

    public string Dir { get; }
    public Workspace Ws { get; }
    public ConnectionLibrary Library { get; }
    public HostAdminService Admin { get; }
    public PowerService Power { get; }
    public CommandCentreService Commands { get; }
    public EventService Events { get; }
    public RecordingService Recordings { get; }
    public DiscoveryService Discovery { get; }
    public MonitoringService Monitoring { get; }
    public SchedulerService Scheduler { get; }
    public FileService Files { get; }

    /// <summary>Every confirmation the gate asked for, in order.</summary>
    public List<ConfirmationRequest> Asked { get; } = [];
    /// <summary>The answer to the next confirmation; by default accept and type the required phrase.</summary>
    public Func<ConfirmationRequest, ConfirmationResponse> Answer { get; set; } = r => new(true, r.RequiredPhrase ?? "");
    public List<AppNotification> Notified { get; } = [];

    public long? Id { get; }
    public string Name => "tester";

    public Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default)
    {
        lock (Asked) Asked.Add(request);
        return Task.FromResult(Answer(request));
    }

    /// <summary>Stored as the app's AppNotifier stores it.</summary>
    public void Notify(AppNotification n)
    {
        if (n.Id == 0) Ws.Repo.Insert(n);
        lock (Notified) Notified.Add(n);
    }

    /// <summary>A stored SSH host on the test sshd: its key in the vault, its host key pinned.</summary>
    public ManagedHost AddSshHost(string name = "ssh1", long? customerId = null)
    {
        var cred = Ws.Vault.Store(new CredentialRecord { Name = name, UserName = SshTestServer.User, Kind = CredentialKind.SshPrivateKey },
            SshTestServer.PrivateKey.AsSpan());
        Ws.HostKeys.Set(SshTestServer.Host, SshTestServer.Port, SshTestServer.HostKeyFingerprint);
        var h = new ManagedHost { Name = name, Address = SshTestServer.Host, SshPort = SshTestServer.Port, Protocol = HostProtocol.Ssh,
            CredentialId = cred, CustomerId = customerId };
        Library.Save(h);
        return h;
    }

    public List<AuditEntry> Audit() => [.. Ws.Audit.Recent(1000)];

    /// <summary>Waits for background work (transfers, recovery tracking, monitors) to reach a state.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 20_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Scheduler.DisposeAsync();
        await Monitoring.DisposeAsync();
        await Files.DisposeAsync();
        await Ws.DisposeAsync();
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// A Windows host that replays output captured once on Windows, per script id, as <see cref="Workspace.HostOverride"/>
/// offers for Windows-only scripts; it records what it was asked to run.
/// </summary>
public sealed class ServicesReplayHost(Dictionary<string, RemoteResult> byScriptId) : IRemoteHost
{
    public static RemoteResult Json(string json) => new(true, json, "", "", TimeSpan.FromMilliseconds(5));

    public List<(string ScriptId, IReadOnlyDictionary<string, object?>? Parameters)> Runs { get; } = [];
    public string Name => "replay";
    public HostProtocol Protocol => HostProtocol.Windows;

    public Task<RemoteResult> RunAsync(RemoteScript script, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default)
    {
        lock (Runs) Runs.Add((script.Id, parameters));
        return Task.FromResult(byScriptId.TryGetValue(script.Id, out var r) ? r : RemoteResult.Fail("not captured: " + script.Id, TimeSpan.Zero));
    }

    public Task<ConnectionTestResult> TestAsync(CancellationToken ct = default) => Task.FromResult(new ConnectionTestResult(true, "replay"));
    public ValueTask DisposeAsync() => default;
}

/// <summary>
/// A <c>sudo</c> for the SSH test user that only logs its arguments, so restart and shutdown over SSH run harmlessly:
/// the real shutdown is never called. It sits first on the test server's PATH while a test holds it.
/// </summary>
public sealed class ServicesSudoShim : IDisposable
{
    private static readonly string ShimPath = Path.Combine(SshTestServer.BinDir, "sudo");
    private static readonly string Log = ShimPath + ".log";

    public static ServicesSudoShim Install()
    {
        File.WriteAllText(Log, "");
        File.SetUnixFileMode(Log, (UnixFileMode)0b110_110_110);
        File.WriteAllText(ShimPath, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> " + Log + "\n");
        File.SetUnixFileMode(ShimPath, (UnixFileMode)0b111_101_101);
        return new ServicesSudoShim();
    }

    /// <summary>What sudo was asked to run so far.</summary>
    public string Calls => File.ReadAllText(Log);

    public void Dispose() { File.Delete(ShimPath); File.Delete(Log); }
}
