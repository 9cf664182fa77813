/*
 * Builds the remote host object for a managed host by its protocol: local PowerShell, SSH, or
 * WinRM for any other protocol. Credentials are passed as callbacks that read the vault by the
 * host's credential id, giving null when no id is set.
 */
using Zenlavia.Core;

namespace Zenlavia.Remote;

public sealed class RemoteHostFactory : IRemoteHostFactory
{
    private readonly IVault _vault;
    private readonly IHostKeyStore _keys;
    /// <summary>
    /// Shown a Read-level prompt with an unknown SSH host key's fingerprint; only its Accepted
    /// answer is returned to the SSH host as the trust decision.
    /// </summary>
    private readonly IConfirmationService _confirm;

    public RemoteHostFactory(IVault vault, IHostKeyStore keys, IConfirmationService confirm)
    {
        _vault = vault;
        _keys = keys;
        _confirm = confirm;
    }

    public IRemoteHost Create(ManagedHost host)
    {
        // The host's ToString text becomes the display name.
        var name = host.ToString();

        // Credentials are fetched from the vault on every connection. Any protocol other than
        // LocalMachine or Ssh gets WinRM.
        return host.Protocol switch
        {
            HostProtocol.LocalMachine => PowerShellHost.Local(name),
            HostProtocol.Ssh => new SshHost(
                name, host.Address, host.SshPort,
                () => host.CredentialId is { } id ? _vault.Fetch(id) : null,
                _keys,
                async (addr, fp) =>
                    (await _confirm.ConfirmAsync(new ConfirmationRequest(
                        "Trust new SSH host key?", DangerLevel.Read, new[] { addr },
                        $"First connection to {addr}. Host key fingerprint:\n{fp}\n" +
                        "Only trust it if it matches the server.", null)).ConfigureAwait(false)).Accepted),
            _ => PowerShellHost.WinRm(
                name, host.Address, host.WinRmHttps,
                () => host.CredentialId is { } id ? _vault.Fetch(id) : null)
        };
    }
}
