using Zenlavia.Core;

namespace Zenlavia.Remote;

/// <summary>
/// <b>POSIX equivalents of the power-state and system-info scripts</b> — the same IDs as <see cref="Scripts"/>
/// (so a tag / parameters / audit line still read the same) but with <c>/bin/sh</c> command bodies.
///
/// <para><see cref="Scripts"/> stays the Windows ones (PowerShell). A
/// <see cref="HostProtocol.Ssh"/> host swaps to the matching script here via <see cref="For"/> when it runs, so a script never executes on the wrong interpreter.
/// Reboot/shutdown use the <b>non-interactive</b> <c>sudo -n</c> (no terminal, so a password prompt makes the elevated command
/// <i>fail</i> instead of hanging the run) and POSIX <c>shutdown</c>, whose
/// time is in minutes (<c>+0</c> = now): the delay in seconds is rounded <i>up</i> to whole minutes
/// (so a positive delay is never made sooner), and a value that is not a whole number is <b>rejected</b> rather than silently truncated.
/// The ssh user therefore needs non-interactive <c>sudo</c> for <c>shutdown</c>. <c>sys.uptime</c> runs un-elevated.</para>
/// </summary>
public static class PosixScripts
{
    /// <summary>
    /// The case rejects an empty or non-digit delay with exit code 2 before sudo runs. A missing
    /// delay defaults to 0.
    /// </summary>
    static string PosixShutdown(string flag) =>
        "case \"${1:-0}\" in ''|*[!0-9]*) echo 'The delay must be a whole number of seconds.' >&2; exit 2;; esac; "
        + "m=$(( (${1:-0} + 59) / 60 )); sudo -n shutdown " + flag + " \"+$m\" \"ZENLAVIA: $2\"";

    public static readonly RemoteScript Restart = Scripts.Restart with
    {
        Posix = PosixShutdown("-r"),
        PosixParameterOrder = ["DelaySeconds", "Message"],
        Output = ScriptOutput.Text
    };

    public static readonly RemoteScript Shutdown = Scripts.Shutdown with
    {
        Posix = PosixShutdown("-h"),
        PosixParameterOrder = ["DelaySeconds", "Message"],
        Output = ScriptOutput.Text
    };

    // Cancels a pending shutdown.
    public static readonly RemoteScript AbortShutdown = Scripts.AbortShutdown with { Posix = "sudo -n shutdown -c", Output = ScriptOutput.Text };

    // No elevation needed to read the clock; `uptime` is the POSIX way to ask "how long since boot".
    public static readonly RemoteScript Uptime = Scripts.Uptime with { Posix = "uptime", Output = ScriptOutput.Text };

    /// <summary>
    /// The script to actually run on a host of this <paramref name="protocol"/>: the
    /// POSIX version of this Windows script (same id, so tag / parameters / audit still
    /// read the same) when the host speaks SSH and a POSIX one exists, else the script unchanged.
    /// </summary>
    public static RemoteScript For(RemoteScript windows, HostProtocol protocol) =>
        protocol == HostProtocol.Ssh ? windows.Id switch
        {
            "power.restart" => Restart,
            "power.shutdown" => Shutdown,
            "power.abort" => AbortShutdown,
            "sys.uptime" => Uptime,
            _ => windows
        }
        : windows;
}
