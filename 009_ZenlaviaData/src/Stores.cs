using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zenlavia.Core;

namespace Zenlavia.Data;

/// <summary>
/// Credentials encrypted with AES-256-GCM, one random 12-byte nonce per secret; Cipher holds the
/// ciphertext followed by the 16-byte tag. The key is 32 random bytes in Root/vault.key.
/// </summary>
public sealed class Vault : IVault
{
    private const int TagSize = 16;
    private readonly Repository _repo;
    private readonly byte[] _key;

    public Vault(Repository repo, AppPaths paths)
    {
        _repo = repo;
        var keyFile = Path.Combine(paths.Root, "vault.key");
        if (!File.Exists(keyFile)) File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        _key = File.ReadAllBytes(keyFile);
    }

    public long Store(CredentialRecord meta, ReadOnlySpan<char> secret)
    {
        Seal(meta, secret);
        return _repo.Insert(meta);
    }

    /// <summary>An empty secret is stored as it is; the caller decides whether that is meant.</summary>
    public void UpdateSecret(long credentialId, ReadOnlySpan<char> secret)
    {
        var row = _repo.Get<CredentialRecord>(credentialId)
                  ?? throw new InvalidOperationException($"Credential {credentialId} no longer exists.");
        Seal(row, secret);
        _repo.Update(row);
    }

    /// <summary>Null when the credential is gone, so callers can ask for one instead.</summary>
    public SecretHandle? Fetch(long credentialId)
    {
        if (_repo.Get<CredentialRecord>(credentialId) is not { } row) return null;
        var plain = new byte[row.Cipher.Length - TagSize];
        using (var aes = new AesGcm(_key, TagSize))
            aes.Decrypt(row.Nonce, row.Cipher.AsSpan(0, plain.Length), row.Cipher.AsSpan(plain.Length), plain);
        var chars = Encoding.UTF8.GetChars(plain);
        CryptographicOperations.ZeroMemory(plain);
        return new SecretHandle(row.UserName, string.IsNullOrEmpty(row.Domain) ? null : row.Domain, chars, row.Kind);
    }

    public void Delete(long credentialId) => _repo.Delete<CredentialRecord>(credentialId);

    public IReadOnlyList<CredentialRecord> List(long? customerId = null) => customerId is null
        ? _repo.All<CredentialRecord>()
        : _repo.Where<CredentialRecord>("WHERE customer_id=@customerId ORDER BY id", new { customerId });

    private void Seal(CredentialRecord row, ReadOnlySpan<char> secret)
    {
        var plain = new byte[Encoding.UTF8.GetByteCount(secret)];
        Encoding.UTF8.GetBytes(secret, plain);
        row.Nonce = RandomNumberGenerator.GetBytes(12);
        row.Cipher = new byte[plain.Length + TagSize];
        using (var aes = new AesGcm(_key, TagSize))
            aes.Encrypt(row.Nonce, plain, row.Cipher.AsSpan(0, plain.Length), row.Cipher.AsSpan(plain.Length));
        CryptographicOperations.ZeroMemory(plain);
    }
}

/// <summary>
/// Append-only audit trail as a hash chain: each row's PrevHash is the previous row's Hash, so an
/// edited or removed row breaks the chain from that point on.
/// </summary>
public sealed class AuditLog : IAuditLog
{
    /// <summary>Reading the last hash and inserting must not interleave; a second process cannot
    /// write because SingleInstance locks the data folder.</summary>
    private static readonly object _appendLock = new();
    private readonly Repository _repo;

    public AuditLog(Repository repo) => _repo = repo;

    public AuditEntry Append(AuditEntry entry)
    {
        lock (_appendLock)
        {
            entry.PrevHash = _repo.Scalar<string?>("SELECT hash FROM audit_log ORDER BY id DESC LIMIT 1") ?? "";
            entry.Hash = HashOf(entry);
            _repo.Insert(entry);
        }
        return entry;
    }

    public AuditVerification Verify()
    {
        var rows = _repo.All<AuditEntry>();
        var prev = "";
        foreach (var row in rows)
        {
            if (row.PrevHash != prev)
                return new(false, row.Id, $"Audit chain broken at entry {row.Id}: it does not follow the entry before it (one was removed or changed).");
            if (row.Hash != HashOf(row))
                return new(false, row.Id, $"Audit chain broken at entry {row.Id}: its content was changed.");
            prev = row.Hash;
        }
        return new(true, null, $"Audit chain intact ({rows.Count} entries).");
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<AuditEntry> Recent(int count = 500, long? customerId = null) =>
        _repo.Where<AuditEntry>("WHERE (@customerId IS NULL OR customer_id=@customerId) ORDER BY id DESC LIMIT @count", new { customerId, count });

    /// <summary>SHA-256 hex over PrevHash and the row's fields, joined with U+001F.</summary>
    private static string HashOf(AuditEntry e) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join('\u001F', e.PrevHash, e.Ms.ToString(CultureInfo.InvariantCulture), e.CustomerId?.ToString(CultureInfo.InvariantCulture),
            e.Technician, e.Hosts, e.Action, e.Parameters, ((int)e.Danger).ToString(CultureInfo.InvariantCulture), e.Result))));
}

public sealed class CustomerPolicy : ICustomerPolicy
{
    private readonly Repository _repo;

    public CustomerPolicy(Repository repo) => _repo = repo;

    /// <summary>An unknown customer is not locked.</summary>
    public bool IsProductionLocked(long customerId) => _repo.Get<Customer>(customerId)?.ProductionLock ?? false;
}

/// <summary>Pinned SSH host keys ("SHA256:..."), one per host and port.</summary>
public sealed class HostKeyStore : IHostKeyStore
{
    private readonly Repository _repo;

    public HostKeyStore(Repository repo) => _repo = repo;

    public string? Get(string host, int port) =>
        _repo.Scalar<string?>("SELECT fingerprint FROM host_keys WHERE host=@host AND port=@port", new { host, port });

    public void Set(string host, int port, string fingerprint) =>
        _repo.Execute("INSERT INTO host_keys (host, port, fingerprint) VALUES (@host, @port, @fingerprint) " +
                      "ON CONFLICT(host, port) DO UPDATE SET fingerprint=excluded.fingerprint", new { host, port, fingerprint });
}
