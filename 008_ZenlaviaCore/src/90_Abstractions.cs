using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenlavia.Core;

public interface IEntity
{
    long Id { get; set; }
}

public interface IVault
{
    long Store(CredentialRecord meta, ReadOnlySpan<char> secret);
    void UpdateSecret(long credentialId, ReadOnlySpan<char> secret);
    SecretHandle? Fetch(long credentialId);
    void Delete(long credentialId);
    IReadOnlyList<CredentialRecord> List(long? customerId = null);
}

public interface ICurrentTechnician
{
    long? Id { get; }
    string Name { get; }
}

public interface ICustomerPolicy
{
    bool IsProductionLocked(long customerId);
}

public interface IConfirmationService
{
    Task<ConfirmationResponse> ConfirmAsync(ConfirmationRequest request, CancellationToken ct = default);
}

public interface IAuditLog
{
    AuditEntry Append(AuditEntry entry);
    AuditVerification Verify();
    IReadOnlyList<AuditEntry> Recent(int count = 500, long? customerId = null);
}

public interface IAuditSummary { string AuditSummary { get; } }

public interface IHostKeyStore
{
    string? Get(string host, int port);
    void Set(string host, int port, string fingerprint);
}

public sealed class SingleInstance : IDisposable
{
    private readonly Mutex? _mutex;
    private readonly string _showName;

    public bool IsFirst { get; }

    /// <summary>The names are keyed on a hash of the data directory (its first 12 bytes, as hex),
    /// so instances on different data directories never share a lock.</summary>
    public SingleInstance(string dataRoot)
    {
        var key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataRoot).TrimEnd('\\', '/').ToUpperInvariant())), 0, 12);

        _showName = @"Local\ZENLAVIA-show-" + key;

        // Global\, not Local\: Local\ is scoped to one session, so an instance started from
        // another logged-on session would not see the lock on the same data directory.
        try
        {
            _mutex = new Mutex(true, @"Global\ZENLAVIA-store-" + key, out var created);
            // created is false when another process already owns the mutex, and this instance must
            // then defer to it.
            IsFirst = created;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                        or WaitHandleCannotBeOpenedException)
        {
            // Without the lock, this instance is not treated as the first one.
            AppLog.Warn($"Instance lock not available: {ex.Message}");
            IsFirst = false;
        }
    }

    /// <summary>First instance calls this once its UI exists, to be told when a later instance was
    /// started instead.</summary>
    public void OnSecondInstance(Action show)
    {
        // Runs once per instance; later calls, and any call from an instance that is not first, do
        // nothing.
        if (!IsFirst || _show is not null) return;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, _showName);
        // AutoReset with executeOnlyOnce false makes each Set from a later instance call show
        // once.
        _wait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => show(), null, Timeout.Infinite, false);
    }

    private EventWaitHandle? _show;
    private RegisteredWaitHandle? _wait;

    /// <summary>Second instance calls this, then exits.</summary>
    ///
    /// <remarks>The first instance may hold the mutex before it has created its event, so opening
    /// the event is retried for a while before giving up.</remarks>
    public bool SignalFirst()
    {
        // 20 attempts of 100 ms give the first instance about two seconds to create its event.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (EventWaitHandle.TryOpenExisting(_showName, out var h))
            {
                using (h) { h.Set(); return true; }
            }
            Thread.Sleep(100);
        }
        return false;
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        _show?.Dispose();
        if (_mutex is null) return;
        // Only the owner releases; ApplicationException is ignored in case Dispose runs on a
        // thread that does not own the mutex.
        if (IsFirst) { try { _mutex.ReleaseMutex(); } catch (ApplicationException) { } }
        _mutex.Dispose();
    }
}

public interface IActionGate
{
    Task<GateOutcome<T>> RunAsync<T>(ActionRequest request,
        Func<CancellationToken, Task<T>> action, CancellationToken ct = default);
}
