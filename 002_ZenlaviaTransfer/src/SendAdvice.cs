// src/Zenlavia.Transfer/SendAdvice.cs
namespace Zenlavia.Transfer;

/// <summary>
/// CanEnable is true only when the fix is a setting ZENLAVIA can turn on itself.
/// </summary>
public sealed record DropAdvice(DropState State, string Message, bool CanEnable);

/// <summary>
/// What to tell a remote user about getting files to and from their own computer, from the drop
/// drive's state alone.
///
/// Sending and receiving are the same route - the drop drive carries files in both directions - so
/// this answers both.
/// </summary>
public static class SendAdvice
{
    /// <summary>
    /// Answers are checked in order: mounted, then local drives shared, then send setting off, then
    /// unavailable.
    /// </summary>
    public static DropAdvice Drop(bool mounted, bool sendSetting, bool localDrives)
    {
        if (mounted) return new DropAdvice(DropState.Ready,
            "Ready. Files go through one private drop drive; ZENLAVIA checks every file arrived intact.", false);

        // When the host shares all local drives the drop drive is not used, so that is said first;
        // the other two answers would be wrong then.
        if (localDrives)
            return new DropAdvice(DropState.LocalDrivesShared,
                "This host shares all your local drives, so the drop drive is not used. In File Explorer on the remote desktop open \\\\tsclient and copy from there, or turn off 'Local drives' for this host and reconnect to use the drop drive.", false);
        // The only state the user can fix from here, hence CanEnable true.
        if (!sendSetting)
            return new DropAdvice(DropState.SwitchedOff,
                "Sending through a drop drive is switched off for this host. Turn it on and ZENLAVIA reconnects the session.", true);
        // Reached only when the drive is enabled and local drives are not shared, yet nothing
        // mounted.
        return new DropAdvice(DropState.Unavailable,
            "The drop drive could not be shared this time (the customer may be production-locked, or no drive letter was free). Reconnect to try again.", false);
    }

    /// <summary>
    /// The clipboard message is separate from Drop and depends only on this host's clipboard
    /// setting.
    /// </summary>
    public static string Clipboard(bool clipboardOn) => clipboardOn
        ? "Quick route for a few small files: copy them to the clipboard here, then press Ctrl+V in a File Explorer window on the remote desktop."
        : "Clipboard sharing is off for this host, so files cannot be pasted into the remote desktop. Turn on 'Clipboard' in the host settings and reconnect.";
}
