using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenlavia.Core;

public enum HostProtocol { Windows, Ssh, LocalMachine }
public enum CredentialKind { Password, SshPrivateKey }
public enum DangerLevel { Read, Change, Disruptive }
public enum RecordingPolicy { Off, Optional, Required }
/// <summary>Whether an action ran, and if not, why: Refused covers the production lock and a wrong typed phrase;
/// Failed means the action passed the gate but the executor threw.</summary>
public enum GateStatus { Executed, Refused, Declined, Failed, Cancelled }
public enum MonitorKind { Ping, Port, Service, DiskFree }
public enum Recurrence { None, Daily, Weekly }
public enum TransferState { Queued, Running, Paused, Completed, Failed, Cancelled }

public sealed record RemoteScript(
    string Id,
    string Title,
    DangerLevel Danger,
    string PowerShell,
    string? Posix = null,
    ScriptOutput Output = ScriptOutput.Json,
    IReadOnlyList<string>? PosixParameterOrder = null,
    TimeSpan? Timeout = null);

public enum ScriptOutput { Json, Text }

public sealed record RemoteResult(bool Ok, string Json, string StdOut, string StdErr, TimeSpan Duration)
    : IAuditSummary
{
    public static RemoteResult Fail(string error, TimeSpan d) => new(false, "", "", error, d);
    /// <summary>
    /// Only the first line of StdErr is kept, so a multi-line error stays one short audit entry.
    /// </summary>
    public string AuditSummary => Ok ? "OK" : $"Failed: {StdErr.Split('\n').FirstOrDefault()?.Trim()}";

    public JsonElement Root()
    {
        // An empty or whitespace Json yields an empty JSON array, so callers can enumerate the
        // root without a null or kind check.
        if (string.IsNullOrWhiteSpace(Json)) return JsonDocument.Parse("[]").RootElement.Clone();
        using var d = JsonDocument.Parse(Json);
        // Clone is needed because the document is disposed on return and the root element would
        // otherwise point into freed memory.
        return d.RootElement.Clone();
    }

    /// <summary>Output for on-screen display: StdOut when there is any, otherwise Json.
    /// Text scripts put their value in StdOut.</summary>
    public string DisplayText => string.IsNullOrEmpty(StdOut) ? Json : StdOut;
}

public sealed record ConnectionTestResult(bool Ok, string Message, string? Detail = null);

/// <summary>Secret held in a char buffer that is cleared on dispose.</summary>
public sealed class SecretHandle : IDisposable
{
    private char[]? _chars;
    private readonly string _registered;

    public SecretHandle(string userName, string? domain, char[] secret, CredentialKind kind)
    {
        UserName = userName; Domain = domain; Kind = kind;
        _chars = secret;
        // A string copy is kept only to register it for log scrubbing; it is unregistered on dispose.
        _registered = new string(secret);
        Redactor.Register(_registered);
    }

    public string UserName { get; }
    public string? Domain { get; }
    public CredentialKind Kind { get; }
    public string QualifiedUser => string.IsNullOrEmpty(Domain) ? UserName : $"{Domain}\\{UserName}";

    /// <summary>
    /// Throws once the handle is disposed, so a cleared buffer is never read as an empty secret.
    /// </summary>
    public ReadOnlySpan<char> Secret => _chars ?? throw new ObjectDisposedException(nameof(SecretHandle));

    /// <summary>Only where an API demands a string. Still registered
    /// for redaction. Prefer Secret everywhere else.</summary>
    public string RevealForApi() => new(Secret);

    /// <summary>Provider boundary: expand once, at the last possible moment, into SecureString.</summary>
    public SecureString ToSecureString()
    {
        var s = new SecureString();
        foreach (var c in Secret) s.AppendChar(c);
        // Made read-only so the receiving provider cannot append to or change the secret.
        s.MakeReadOnly();
        return s;
    }

    public void Dispose()
    {
        // A second Dispose returns here, which keeps the redaction count from being decremented
        // twice.
        if (_chars is null) return;
        // The buffer is cleared in place, so the char array passed to the constructor is wiped as
        // well.
        Array.Clear(_chars);
        _chars = null;
        Redactor.Unregister(_registered);
    }
}
