using System.Runtime.InteropServices;
using Zenlavia.Core;

namespace Zenlavia.App.Infrastructure;

/// <summary>
/// Clipboard writes from this app can be clobbered by a remote clipboard sync channel that
/// races the process. Writing CF_UNICODE_TEXT natively, retrying, and VERIFYING by
/// reading back converges on the value we set — and reports failure instead of
/// leaving the last copy in place unnoticed.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// Windows standard clipboard format id for UTF-16 text.
    /// </summary>
    private const uint CfUnicodeText = 13;
    /// <summary>
    /// SetClipboardData requires movable global memory.
    /// </summary>
    private const uint GmemMoveable = 2;

    /// <summary>Set the clipboard to <paramref name="text"/> and confirm it stuck. False = clobbered every time / could not place it.</summary>
    public static bool TrySetText(System.Windows.Window owner, string text, out string error)
    {
        error = "";
        // A null owner opens the clipboard with no owning window.
        var handle = owner == null ? nint.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        // Up to three native attempts with an 80 ms pause between them, then one framework
        // attempt.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // A set only counts if reading the clipboard back gives the same text, since a
                // sync channel may overwrite it right after.
                if (SetNative(handle, text) && Verify(text))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
            {
                error = ex.Message; // a racing remote clipboard can hold the lock; retry
            }

            Thread.Sleep(80);
        }

        // Last resort: let the framework do its own set.
        try
        {
            System.Windows.Clipboard.SetText(text);
            if (Verify(text))
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            error = ex.Message;
        }

        // An empty error means every set went through but never read back as the same text.
        AppLog.Warn("Clipboard: could not place text on the clipboard" +
            (error.Length > 0 ? ": " + error : " (it did not read back)"));
        return false;
    }

    private static bool Verify(string text)
    {
        try
        {
            return System.Windows.Clipboard.GetText() == text;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool SetNative(nint hwnd, string text)
    {
        var opened = false;
        // Polls for up to about one second (20 tries × 50 ms) while another process holds the
        // clipboard open.
        for (var i = 0; i < 20 && !(opened = OpenClipboard(hwnd)); i++)
        {
            Thread.Sleep(50);
        }

        if (!opened)
        {
            return false;
        }

        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }

            // Example: "abc" needs (3 + 1) × 2 = 8 bytes.
            var bytes = (text.Length + 1) * 2; // UTF-16 with terminator
            var mem = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (mem == nint.Zero)
            {
                return false;
            }

            var ptr = GlobalLock(mem);
            if (ptr == nint.Zero)
            {
                // Freed here because the clipboard has not taken ownership of the block yet.
                GlobalFree(mem);
                return false;
            }

            try
            {
                Marshal.Copy((text + "\0").ToCharArray(), 0, ptr, text.Length + 1);
            }
            finally
            {
                // The block must be unlocked before it is handed to the clipboard.
                GlobalUnlock(mem);
            }

            if (SetClipboardData(CfUnicodeText, mem) == nint.Zero)
            {
                // On failure the clipboard does not own the memory, so it is freed here; on
                // success it must not be freed.
                GlobalFree(mem);
                return false;
            }
            return true;
        }
        finally
        {
            // Runs on every path after a successful open, so the clipboard is never left locked.
            CloseClipboard();
        }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWnd);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint hMem);
}
