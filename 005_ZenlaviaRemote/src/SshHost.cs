using System.Diagnostics;
using Zenlavia.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Zenlavia.Remote;

/// <summary>
/// SSH transport via Renci.SshNet. Linux scripts run through <c>sh -c</c> with parameters passed as
/// positional arguments (<c>$1</c>, <c>$2</c>…) — never interpolated into the script text.
/// Host key pinned per host (TOFU / strict).
/// </summary>
public sealed class SshHost : IRemoteHost, IAsyncDisposable
{
    private readonly string _address;
    private readonly int _port;
    private readonly Func<SecretHandle?> _credential;
    private readonly IHostKeyStore _keys;
    private readonly Func<string, string, Task<bool>> _trustNewKey;
    private SshClient? _client;

    public SshHost(string name, string address, int port, Func<SecretHandle?> credential, IHostKeyStore keys, Func<string, string, Task<bool>> trustNewKey)
    {
        Name = name;
        _address = address;
        _port = port;
        _credential = credential;
        _keys = keys;
        _trustNewKey = trustNewKey;
    }

    public string Name { get; }

    public HostProtocol Protocol => HostProtocol.Ssh;

    /// <summary>
    /// Single-quote a value for POSIX sh — the only injection-safe way to pass an argument when the
    /// remote command must be a single string (SSH). Embedded single quotes are escaped.
    /// </summary>
    public static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>Builds the remote command string: <c>sh -c '&lt;script&gt;' zenlavia 'arg1' 'arg2'</c>.</summary>
    public static string BuildCommand(RemoteScript script, IReadOnlyDictionary<string, object?>? parameters)
    {
        if (script.Posix is null)
            throw new NotSupportedException($"{script.Title} is not available on Linux/Unix hosts.");
        var sb = new System.Text.StringBuilder();
        foreach (var key in script.PosixParameterOrder ?? Array.Empty<string>())
        {
            // A missing or null parameter still adds an empty quoted argument, so later parameters
            // keep their $N positions.
            var value = parameters is not null && parameters.TryGetValue(key, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";
            sb.Append(' ').Append(ShellQuote(value));
        }
        // The " zenlavia" word becomes $0 inside sh -c, so the first quoted value lands in $1. For
        // example, order [path, mode] gives sh -c '<script>' zenlavia '/tmp' 'r'.
        return "sh -c " + ShellQuote(script.Posix) + " zenlavia" + sb;
    }

    private async Task<SshClient> ConnectAsync(CancellationToken ct)
    {
        // Reuses the client while it is still connected. A dropped connection is disposed and
        // replaced by a fresh connect.
        if (_client is { IsConnected: true })
            return _client;
        _client?.Dispose();
        _client = null;
        using var cred = _credential() ?? throw new InvalidOperationException($"Set a credential for {Name} to connect over SSH.");
        // A credential of kind SshPrivateKey holds the key text (OpenSSH/PEM) as its secret, as
        // FileService reads it. Any other kind is used as the password.
        AuthenticationMethod auth = cred.Kind == CredentialKind.SshPrivateKey
            ? new PrivateKeyAuthenticationMethod(cred.UserName, new PrivateKeyFile(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cred.RevealForApi()))))
            : new PasswordAuthenticationMethod(cred.UserName, cred.RevealForApi());
        var client = new SshClient(new ConnectionInfo(_address, _port, cred.UserName, auth));
        client.HostKeyReceived += (_, e) =>
        {
            // The fingerprint is SHA-256, base64 with the '=' padding removed. It must match the
            // stored string exactly, "SHA256:" prefix included.
            var presented = "SHA256:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(e.HostKey)).TrimEnd('=');
            var expected = _keys.Get(_address, _port);
            // A host with no stored fingerprint is pinned on its first key once the person accepts
            // it (Connect runs on Task.Run, so blocking here does not block the UI); a declined
            // prompt or a changed key is rejected, so the connection fails.
            if (expected is null && _trustNewKey(_address, presented).GetAwaiter().GetResult())
            {
                _keys.Set(_address, _port, presented);
                expected = presented;
            }
            e.CanTrust = expected is not null && expected == presented;
        };
        try
        {
            await Task.Run(() => client.Connect(), ct).ConfigureAwait(false);
        }
        catch
        {
            // Not cached, so nothing else would release its socket.
            client.Dispose();
            throw;
        }
        // Cached only after Connect succeeds, so a failed handshake is retried on the next call.
        _client = client;
        return client;
    }

    public async Task<RemoteResult> RunAsync(RemoteScript script, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var command = BuildCommand(script, parameters);
            var client = await ConnectAsync(ct).ConfigureAwait(false);
            using var cmd = client.CreateCommand(command);
            // Scripts with no timeout of their own are limited to five minutes.
            cmd.CommandTimeout = script.Timeout ?? TimeSpan.FromMinutes(5);
            await cmd.ExecuteAsync(ct).ConfigureAwait(false);   // SshCommand.ExecuteAsync takes ct directly
            var ok = cmd.ExitStatus == 0;
            var stdout = cmd.Result ?? "";
            var stderr = Redactor.Redact(cmd.Error ?? "");
            // JSON output is trimmed only at the end, so leading content stays intact.
            return script.Output == ScriptOutput.Text
                ? new RemoteResult(ok, Json: "", StdOut: stdout.Trim(), StdErr: stderr.Trim(), sw.Elapsed)
                : new RemoteResult(ok, Json: stdout.TrimEnd(), StdOut: "", StdErr: stderr.Trim(), sw.Elapsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SshAuthenticationException) { return RemoteResult.Fail("SSH authentication failed. Check the user name, password or key.", sw.Elapsed); }
        catch (Exception ex) { return RemoteResult.Fail(Redactor.Redact(ex.Message), sw.Elapsed); }
    }

    public async Task<ConnectionTestResult> TestAsync(CancellationToken ct = default)
    {
        var r = await RunAsync(new RemoteScript("conn.test", "Connection test", DangerLevel.Read, PowerShell: "", Posix: "uname -sn; id -un", Output: ScriptOutput.Text), ct: ct).ConfigureAwait(false);
        // uname and id print on separate lines. They are joined with a space so the message fits
        // on one line.
        return r.Ok ? new ConnectionTestResult(true, "Connected: " + r.StdOut.Replace('\n', ' ')) : new ConnectionTestResult(false, r.StdErr);
    }

    public ValueTask DisposeAsync()
    {
        _client?.Dispose();
        _client = null;
        return ValueTask.CompletedTask;
    }
}
