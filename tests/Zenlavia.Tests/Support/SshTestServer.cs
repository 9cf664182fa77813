using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Zenlavia.Tests.Support;

/// <summary>
/// A real OpenSSH server (Debian's openssh-server) on 127.0.0.1 at a free high port, with its own config, host key
/// and a key and password for the test user, started once per test run and stopped when the run ends.
/// </summary>
public static class SshTestServer
{
    public const string Host = "127.0.0.1";
    public const string User = "zltest";

    private static readonly Lazy<Started> _started = new(Start, LazyThreadSafetyMode.ExecutionAndPublication);

    public static int Port => _started.Value.Port;
    public static string Password => _started.Value.Password;
    /// <summary>The user's private key in OpenSSH text form, as the vault stores an SshPrivateKey secret.</summary>
    public static string PrivateKey => _started.Value.PrivateKey;
    /// <summary>The server's host key as "SHA256:&lt;unpadded base64&gt;", the form the host-key store pins.</summary>
    public static string HostKeyFingerprint => _started.Value.Fingerprint;
    /// <summary>A folder first on the test user's PATH, where a test puts harmless stand-ins for commands.</summary>
    public static string BinDir => Path.Combine(_started.Value.Dir, "bin");

    private sealed record Started(string Dir, int Port, string Password, string PrivateKey, string Fingerprint, Process Daemon);

    private static Started Start()
    {
        var dir = Directory.CreateTempSubdirectory("zl-sshd-").FullName;
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/host_key");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/user_key");
        File.Copy($"{dir}/user_key.pub", $"{dir}/authorized_keys");
        // sshd reads the authorized keys as the test user, after it has dropped root.
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);
        File.SetUnixFileMode(Directory.CreateDirectory($"{dir}/bin").FullName, (UnixFileMode)0b111_101_101);
        File.SetUnixFileMode($"{dir}/authorized_keys", (UnixFileMode)0b110_100_100);
        var fingerprint = Run("ssh-keygen", $"-l -E sha256 -f {dir}/host_key.pub").Split(' ')[1];

        // The test user is made once on this machine. Its password is fixed, so that test runs side by side don't
        // reset it under each other; only this loopback server, which allows no other user, takes it.
        if (Run("id", $"-u {User}", check: false).Length == 0)
            Run("useradd", $"-m -s /bin/sh {User}");
        const string password = "Zl-loopback-test-only";
        Run("chpasswd", "", input: $"{User}:{password}\n");
        Directory.CreateDirectory("/run/sshd");

        var port = FreePort();
        File.WriteAllText($"{dir}/sshd_config", $"""
            ListenAddress {Host}
            Port {port}
            HostKey {dir}/host_key
            PidFile {dir}/sshd.pid
            AuthorizedKeysFile {dir}/authorized_keys
            StrictModes no
            UsePAM no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication yes
            PermitRootLogin no
            AllowUsers {User}
            Subsystem sftp internal-sftp
            SetEnv PATH={dir}/bin:/usr/local/bin:/usr/bin:/bin
            """);
        var daemon = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {dir}/sshd_config")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        daemon.ErrorDataReceived += (_, _) => { };
        daemon.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { daemon.Kill(); } catch (InvalidOperationException) { }
        };

        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(Host, port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !daemon.HasExited)
            {
                Thread.Sleep(100);
            }
        }
        return new Started(dir, port, password, File.ReadAllText($"{dir}/user_key"), fingerprint, daemon);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Run(string file, string args, bool check = true, string? input = null)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        if (input is not null)
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
        }
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (check && p.ExitCode != 0)
            throw new InvalidOperationException($"{file} {args} failed: {error}");
        return p.ExitCode == 0 ? output.Trim() : "";
    }
}
