/*
 * Runs remote hosts against real endpoints: the in-process PowerShell host for this machine and
 * the SSH test server from the support namespace. In-memory fakes stand in for the host-key pin
 * store, the credential vault and the trust prompt. Tests build a ManagedHost, store its
 * credential in the fake vault, and create the host through RemoteHostFactory, which checks the
 * pin and asks the prompt when there is none. Further tests cover parameter passing, JSON output
 * reading, multi-host runs, param-block parsing and event-level text.
 */
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Tests.Support;

namespace Zenlavia.Tests.Remote;

/// <summary>Pins kept in memory, as the Data layer's host_keys table would keep them.</summary>
public sealed class RemoteTestKeyStore : IHostKeyStore
{
    /// <summary>
    /// Pins are keyed by host and port together; GetValueOrDefault returns null for a pair that has
    /// never been set.
    /// </summary>
    public readonly Dictionary<(string, int), string> Pins = new();
    public string? Get(string host, int port) => Pins.GetValueOrDefault((host, port));
    public void Set(string host, int port, string fingerprint) => Pins[(host, port)] = fingerprint;
}

/// <summary>Secrets kept in memory; each Fetch hands out a fresh handle, as the real vault does.</summary>
public sealed class RemoteTestVault : IVault
{
    private readonly Dictionary<long, (CredentialRecord Meta, string Secret)> _items = new();
    /// <summary>
    /// Ids follow the item count starting at 1 and are written back into the metadata object. Fetch
    /// copies the stored string into a new char array, so each handle owns its own array.
    /// </summary>
    public long Store(CredentialRecord meta, ReadOnlySpan<char> secret)
    {
        meta.Id = _items.Count + 1;
        _items[meta.Id] = (meta, new string(secret));
        return meta.Id;
    }
    public void UpdateSecret(long credentialId, ReadOnlySpan<char> secret) => _items[credentialId] = (_items[credentialId].Meta, new string(secret));
    public SecretHandle? Fetch(long credentialId) => _items.TryGetValue(credentialId, out var c)
        ? new SecretHandle(c.Meta.UserName, null, c.Secret.ToCharArray(), c.Meta.Kind) : null;
    public void Delete(long credentialId) => _items.Remove(credentialId);
    public IReadOnlyList<CredentialRecord> List(long? customerId = null) => [.. _items.Values.Select(v => v.Meta)];
}

/// <summary>Answers every trust prompt the same way and keeps what it was asked.</summary>
public sealed class RemoteTestConfirm(bool accept) : IConfirmationService
{
    /// <summary>
    /// Asked records each prompt so tests can check how often trust was asked and what details were
    /// shown.
    /// </summary>
    public readonly List<ConfirmationRequest> Asked = [];
    public Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default)
    {
        Asked.Add(request);
        return Task.FromResult(new ConfirmationResponse(accept));
    }
}

/// <summary>A test here counts the process's runspaces, so no other test may open any meanwhile.</summary>
[CollectionDefinition(nameof(RemoteTests), DisableParallelization = true)]
public sealed class RemoteSerial;

/// <summary>
/// The collection definition above disables parallel runs, so these tests do not overlap other
/// tests while runspaces are counted.
/// </summary>
[Collection(nameof(RemoteTests))]
public sealed class RemoteTests
{
    private readonly RemoteTestKeyStore _keys = new();
    private readonly RemoteTestVault _vault = new();

    /// <summary>
    /// A null kind leaves the host without a credential. Otherwise a credential is stored holding
    /// the server's password or private key, unless a secret such as a wrong password overrides it.
    /// </summary>
    private ManagedHost SshHost(CredentialKind? kind = CredentialKind.Password, string? secret = null) => new()
    {
        Name = "ssh-test", Address = SshTestServer.Host, SshPort = SshTestServer.Port, Protocol = HostProtocol.Ssh,
        CredentialId = kind is { } k
            ? _vault.Store(new CredentialRecord { UserName = SshTestServer.User, Kind = k },
                secret ?? (k == CredentialKind.SshPrivateKey ? SshTestServer.PrivateKey : SshTestServer.Password))
            : null
    };

    /// <summary>
    /// The prompt declines by default, so a host without a pin cannot connect unless the test pins
    /// first.
    /// </summary>
    private IRemoteHost Create(ManagedHost host, RemoteTestConfirm? confirm = null)
        => new RemoteHostFactory(_vault, _keys, confirm ?? new RemoteTestConfirm(false)).Create(host);

    private void Pin(string? fingerprint = null)
        => _keys.Set(SshTestServer.Host, SshTestServer.Port, fingerprint ?? SshTestServer.HostKeyFingerprint);

    [Fact]
    public async Task This_pc_connection_test_runs_in_process()
    {
        await using var host = Create(new ManagedHost { Name = "This PC", Protocol = HostProtocol.LocalMachine });
        var r = await host.TestAsync();
        Assert.True(r.Ok, r.Message);
        // The message must report PowerShell 7.6 and the current user name.
        Assert.Matches(@"^Connected to .* \(PowerShell 7\.6\.\d+\) as " + Environment.UserName + @"\.$", r.Message);
    }

    [Fact]
    public async Task Cancelling_while_the_pool_opens_leaves_no_runspace_behind()
    {
        // Counts runspaces whose id is above this instance's own default runspace; the count must
        // be zero before the local host opens and again after it is disposed.
        using var newer = System.Management.Automation.PowerShell.Create()
            .AddScript("@(Get-Runspace | Where-Object Id -gt ([runspace]::DefaultRunspace.Id)).Count");
        Assert.Equal(0, newer.Invoke<int>()[0]);
        await using (var host = PowerShellHost.Local())
        {
            using var cts = new CancellationTokenSource();
            // RunAsync first yields while the pool opens, so the cancel lands mid-open.
            var run = host.RunAsync(new RemoteScript("t.open", "Open", DangerLevel.Read, "1"), ct: cts.Token);
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }
        await Task.Delay(1000);   // time for an abandoned open to finish, then for its release
        // Then the count is polled for up to about ten more seconds (50 × 200 ms) before the final
        // check.
        for (var i = 0; i < 50 && newer.Invoke<int>()[0] > 0; i++) await Task.Delay(200);
        Assert.Equal(0, newer.Invoke<int>()[0]);
    }

    [Fact]
    public async Task First_ssh_connection_pins_the_key_once_the_prompt_accepts()
    {
        var confirm = new RemoteTestConfirm(true);
        await using (var host = Create(SshHost(), confirm))
        {
            var r = await host.TestAsync();
            Assert.True(r.Ok, r.Message);
            Assert.Equal($"Connected: Linux {Environment.MachineName} {SshTestServer.User}", r.Message);
        }
        // With an accepting prompt, the first connection stores the server's fingerprint as the
        // pin, and the prompt's details showed that fingerprint.
        Assert.Equal(SshTestServer.HostKeyFingerprint, _keys.Get(SshTestServer.Host, SshTestServer.Port));
        Assert.Contains(SshTestServer.HostKeyFingerprint, Assert.Single(confirm.Asked).Details);

        // A later connection finds the pin and does not ask again.
        await using var again = Create(SshHost(), confirm);
        Assert.True((await again.TestAsync()).Ok);
        Assert.Single(confirm.Asked);
    }

    [Theory]
    [InlineData(null)]                 // prompt declined
    [InlineData("SHA256:changedKey")]  // pinned key no longer matches
    public async Task Ssh_host_key_that_is_not_trusted_is_refused(string? pinned)
    {
        // With no pin, the declining prompt is asked once. A mismatched pin is refused without
        // asking. In both cases the stored pin is left as it was.
        if (pinned is not null) Pin(pinned);
        var confirm = new RemoteTestConfirm(false);
        await using var host = Create(SshHost(), confirm);
        Assert.False((await host.TestAsync()).Ok);
        Assert.Equal(pinned, _keys.Get(SshTestServer.Host, SshTestServer.Port));
        Assert.Equal(pinned is null ? 1 : 0, confirm.Asked.Count);
    }

    [Theory]
    [InlineData(CredentialKind.Password, null, true, "Connected: ")]
    [InlineData(CredentialKind.SshPrivateKey, null, true, "Connected: ")]
    [InlineData(CredentialKind.Password, "wrong-password", false, "SSH authentication failed.")]
    [InlineData(null, null, false, "Set a credential for ssh-test")]
    public async Task Ssh_login_by_password_or_key(CredentialKind? kind, string? secret, bool ok, string message)
    {
        // Pinning first settles host-key trust so that only authentication differs between cases;
        // a host with no credential gets a message asking for one.
        Pin();
        await using var host = Create(SshHost(kind, secret));
        var r = await host.TestAsync();
        Assert.Equal(ok, r.Ok);
        Assert.StartsWith(message, r.Message);
    }

    [Fact]
    public async Task Posix_parameters_arrive_literally_in_order()
    {
        Pin();
        await using var host = Create(SshHost());
        // The POSIX body receives parameters positionally in the script's listed order (A, B, C),
        // not in dictionary order. Quotes, $() and backticks arrive literally, null becomes an
        // empty argument and 42 becomes its text. Text output leaves Json empty.
        var script = new RemoteScript("t.args", "Args", DangerLevel.Read, "", "printf '%s|%s|%s' \"$1\" \"$2\" \"$3\"",
            ScriptOutput.Text, ["A", "B", "C"]);
        var r = await host.RunAsync(script, new Dictionary<string, object?> { ["C"] = 42, ["A"] = "it's $(id) `x` \"q\"", ["B"] = null });
        Assert.True(r.Ok, r.StdErr);
        Assert.Equal("it's $(id) `x` \"q\"||42", r.StdOut);
        Assert.Equal("", r.Json);
    }

    [Fact]
    public async Task Saved_command_passes_its_form_values_to_the_shell_body()
    {
        Pin();
        await using var host = Create(SshHost());
        var saved = new SavedCommand
        {
            Name = "Probe", ScriptPs = "param([string]$Target = 'www.microsoft.com', [int]$Port = 443)\n\"$Target`:$Port\"",
            ScriptSh = "echo \"${1:-none}:${2:-none}\""
        };
        // The form values reach $1 and $2 in the PowerShell param order, Target then Port, even
        // though the dictionary lists Port first.
        var r = await host.RunAsync(Scripts.FromCommand(saved), new Dictionary<string, object?> { ["Port"] = 22, ["Target"] = "127.0.0.1" });
        Assert.Equal("127.0.0.1:22", r.StdOut);
    }

    [Fact]
    public async Task Ssh_json_output_goes_to_Json_and_a_lone_object_reads_as_one_row()
    {
        Pin();
        await using var host = Create(SshHost());
        // Output that is JSON goes to Json and leaves StdOut empty.
        var r = await host.RunAsync(new RemoteScript("t.json", "Json", DangerLevel.Read, "",
            """printf '{"log":"System","Critical":2,"Error":"3"}\n'"""));
        Assert.Equal("", r.StdOut);
        // A lone object reads as a one-row list; the property names bind regardless of case, and
        // the string "3" still fills the numeric Error field.
        var row = Assert.Single(RemoteJson.List<EventCount>(r.Json));
        Assert.Equal(("System", 2, 3), (row.Log, row.Critical, row.Error));
    }

    [Fact]
    public async Task Multi_host_run_reports_each_host_and_survives_one_failing()
    {
        Pin();
        var hosts = new[]
        {
            new ManagedHost { Name = "This PC", Protocol = HostProtocol.LocalMachine },
            SshHost(CredentialKind.Password, "wrong-password")
        };
        var script = new RemoteScript("t.multi", "Multi", DangerLevel.Read, "param([int]$N) \"n=$N\"", "echo \"n=$1\"",
            ScriptOutput.Text, ["N"]);
        // The local host runs the PowerShell body while the SSH host with a wrong password fails.
        // Results stay in host order, the failure lands in StdErr, and the summary names the
        // failed host.
        var result = await new MultiHostRunner(h => Create(h)).RunAsync(hosts, script, new Dictionary<string, object?> { ["N"] = 5 });
        Assert.Equal("n=5", result.Results[0].Result.StdOut);
        Assert.StartsWith("SSH authentication failed", result.Results[1].Result.StdErr);
        Assert.Equal("1 succeeded, 1 failed: ssh-test", result.AuditSummary);
    }

    [Fact]
    public async Task Wake_relay_script_sends_the_magic_packet_from_the_relay_host()
    {
        using var listener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        int port = ((System.Net.IPEndPoint)listener.Client.LocalEndPoint!).Port;
        await using var host = PowerShellHost.Local();
        // The relay script runs locally and sends to the loopback listener. The packet must be six
        // 0xFF bytes and then the MAC sixteen times, 102 bytes in all.
        var r = await host.RunAsync(Scripts.WakeRelay,
            new Dictionary<string, object?> { ["Mac"] = "0123456789AB", ["Broadcast"] = "127.0.0.1", ["Port"] = port });
        Assert.True(r.Ok, r.StdErr);
        var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
        byte[] mac = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB];
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)), packet);
    }

    [Fact]
    public void Script_parameters_are_read_from_the_param_block()
    {
        // Types come back as .NET type names, an untyped parameter is Object, Mandatory is read in
        // any letter case, and a default value keeps its text.
        var ps = ScriptParameters.Parse(
            "param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory=$false)][int]$Port = 443, $Any, [switch]$Force)", out var error);
        Assert.Null(error);
        Assert.Equal(new ScriptParameters.Param[] { new("Name", "String", true, null), new("Port", "Int32", false, "443"),
            new("Any", "Object", false, null), new("Force", "SwitchParameter", false, null) }, ps);
        // A script with no param block gives no parameters and no error. An unclosed block still
        // yields the parameter it could read, together with an error.
        Assert.Empty(ScriptParameters.Parse("Get-Date", out error));
        Assert.Null(error);
        Assert.Equal("Name", Assert.Single(ScriptParameters.Parse("param([string]$Name", out error)).Name);
        Assert.NotNull(error);
        Assert.True(Assert.Single(ScriptParameters.Parse("param([parameter(mandatory)]$Name)", out _)).Mandatory);
    }

    [Fact]
    public async Task Process_list_script_output_reads_into_ProcessInfo()
    {
        await using var host = PowerShellHost.Local();
        // Get-CimInstance is missing off Windows, so the run reports an error; the rows still come back.
        var r = await host.RunAsync(Scripts.ListProcesses, new Dictionary<string, object?> { ["SampleMs"] = 200 });
        var me = Assert.Single(RemoteJson.List<ProcessInfo>(r.Json), p => p.Id == Environment.ProcessId);
        Assert.True(me.WorkingSetBytes > 0 && me.Threads > 0 && me.StartTime is not null);
        // WorkingSetMb is the byte count divided by 1,048,576 and rounded to one decimal;
        // 52,428,800 bytes gives 50.0.
        Assert.Equal(Math.Round(me.WorkingSetBytes / 1048576.0, 1), me.WorkingSetMb);
    }

    [Fact]
    public async Task System_info_shape_reads_nested_items_and_uptime()
    {
        await using var host = PowerShellHost.Local();
        // UptimeSeconds 90061 is 86,400 + 3,600 + 60 + 1 seconds, one day, hour, minute and
        // second. A null LoadPercent reads as null, an empty Gateways array as empty, and a
        // missing Disks property as an empty list.
        var r = await host.RunAsync(new RemoteScript("t.info", "Info", DangerLevel.Read, """
            [pscustomobject]@{ ComputerName = 'pc1'; LastBoot = [datetime]::new(2024,1,5,8,30,0,[DateTimeKind]::Utc); UptimeSeconds = [int64]90061
              Processors = @([pscustomobject]@{ Name = 'CPU'; Cores = 4; LogicalProcessors = 8; MaxClockMHz = [uint32]3000; LoadPercent = $null })
              Volumes = @([pscustomobject]@{ Drive = 'C:'; SizeBytes = [int64]100; FreeBytes = [int64]40 })
              Adapters = @([pscustomobject]@{ Mac = 'AA'; IpAddresses = @('10.0.0.2'); Gateways = @(); DnsServers = @('10.0.0.1','10.0.0.9'); Dhcp = $true }) }
            """));
        Assert.True(r.Ok, r.StdErr);
        var info = RemoteJson.First<SystemInfo>(r.Json)!;
        Assert.Equal(new TimeSpan(1, 1, 1, 1), info.Uptime);
        Assert.Equal(new DateTimeOffset(2024, 1, 5, 8, 30, 0, TimeSpan.Zero), info.LastBoot);
        Assert.Equal((8, (int?)null), (info.Processors[0].LogicalProcessors, info.Processors[0].LoadPercent));
        Assert.Equal(40, Assert.Single(info.Volumes).FreeBytes);
        var nic = Assert.Single(info.Adapters);
        Assert.Equal(["10.0.0.2"], nic.IpAddresses);
        Assert.Equal((0, 2, true), (nic.Gateways.Length, nic.DnsServers.Length, nic.Dhcp));
        Assert.Empty(info.Disks);
        // Empty JSON gives null from First instead of throwing.
        Assert.Null(RemoteJson.First<SystemInfo>(""));
    }

    [Theory]
    [InlineData(2, "Fehler", "Fehler")]
    [InlineData(1, null, "Critical")]
    [InlineData(3, "", "Warning")]
    [InlineData(0, null, "Information")]
    public void Event_level_text_prefers_the_hosts_level_name(int level, string? levelName, string expected)
    {
        // LevelText uses the host's LevelName when it is non-empty. A null or empty name falls
        // back to the numeric level, so 1 gives Critical, 3 Warning and 0 Information.
        var json = $$"""[{"Log":"System","RecordId":7,"Time":"2024-01-05T08:30:00.0000000Z","Id":41,"Level":{{level}},"LevelName":{{(levelName is null ? "null" : $"\"{levelName}\"")}},"Provider":"Kernel-Power","Message":null}]""";
        var e = Assert.Single(RemoteJson.List<EventRecordInfo>(json));
        Assert.Equal((expected, 7L, 41), (e.LevelText, e.RecordId, e.Id));
    }
}
