using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Recording;
using Zenlavia.Services;
using Zenlavia.Transfer;
using AxMSTSCLib;
using CommunityToolkit.Mvvm.ComponentModel;
using MSTSCLib;
using Forms = System.Windows.Forms.Integration;

namespace Zenlavia.App.Rdp;

/// <summary>One RDP session hosted inside a WinForms <see cref="AxMsRdpClient9NotSafeForScripting"/>.</summary>
public sealed partial class RdpSession : ObservableObject, IDisposable
{
    private readonly AxMsRdpClient9NotSafeForScripting _ax;
    private readonly RdpSettings _settings;
    private SessionRecord? _record;
    private bool _userDisconnect;
    private System.Windows.Threading.DispatcherTimer? _resizeTimer;

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _state = "Not connected";
    [ObservableProperty] private ActiveRecording? _recording;

    public event Action<RdpSession>? Connected;
    public event Action<RdpSession, string>? Disconnected;

    /// <summary>Per-host drop-drive session; present only when the host's drop-drive
    /// setting is on and its local drives are not shared.</summary>
    public SendSession? Send { get; private set; }
    /// <summary>Whether this host shares the technician's clipboard (drives the toolbar clipboard button).</summary>
    public bool ClipboardRedirected => _settings.RedirectClipboard;
    /// <summary>Whether this host has local-drive sharing on (per-host). While on, the whole
    /// drive is redirected, so the drop drive is not offered separately.</summary>
    public bool LocalDrivesShared => _settings.RedirectDrives;
    /// <summary>Whether this host's send drive is set on in settings (even if not shared because local drives are).</summary>
    public bool SendSettingOn => _settings.SendDrive;

    public RdpSession(ManagedHost host)
    {
        Host = host;
        _settings = ConnectionLibrary.Settings(host);
        _ax = new AxMsRdpClient9NotSafeForScripting();
        ((System.ComponentModel.ISupportInitialize)_ax).BeginInit();
        Surface = new Forms.WindowsFormsHost
        {
            Child = _ax,
            Background = System.Windows.Media.Brushes.Black
        };
        ((System.ComponentModel.ISupportInitialize)_ax).EndInit();

        // Every control event goes through Ui, because observable properties and subscribers touch
        // WPF state.
        _ax.OnConnected += (_, _) => Ui(() => { State = "Connected"; Connected?.Invoke(this); });
        _ax.OnLoginComplete += (_, _) => Ui(() => { State = "Logged in"; });
        _ax.OnDisconnected += (_, e) => Ui(() => OnDisconnected(e.discReason));
        _ax.OnFatalError += (_, e) => Ui(() =>
        {
            State = $"Fatal error {e.errorCode}";
            AppLog.Error($"RDP fatal error {e.errorCode} on {Host}", null);
        });
        _ax.OnAutoReconnecting2 += (_, e) => Ui(() => { State = $"Reconnecting (attempt {e.attemptCount})…"; });

        // Each size change restarts the resize timer, so only the last size in a burst is applied.
        Surface.SizeChanged += (_, _) => ScheduleResize();
    }

    public ManagedHost Host { get; }
    /// <summary>The WinForms host; place it as the tab content.</summary>
    public Forms.WindowsFormsHost Surface { get; }
    public string Header => Host.ToString();

    /// <summary>Marshal back onto the UI thread.</summary>
    private static void Ui(Action a) => System.Windows.Application.Current.Dispatcher.BeginInvoke(a);

    public void Connect()
    {
        var svc = AppServices.Current;
        _ax.Server = Host.Address;
        IMsRdpClientAdvancedSettings8 adv = _ax.AdvancedSettings9;

        adv.RDPPort = Host.RdpPort;
        adv.EnableCredSspSupport = _settings.RequireNla;
        adv.AuthenticationLevel = 2; // sign in to a server we can reach but cannot prove
        adv.RedirectClipboard = _settings.RedirectClipboard;
        adv.RedirectDrives = _settings.RedirectDrives;
        // The drop drive is offered only when local drives are not shared, because the full
        // redirection already reaches the host. It is set up before _ax.Connect runs.
        if (_settings.SendDrive && !_settings.RedirectDrives)
        {
            ShareDropDrive(svc);
        }
        adv.RedirectPrinters = _settings.RedirectPrinters;
        adv.RedirectSmartCards = _settings.RedirectSmartCards;
        adv.RedirectPorts = _settings.RedirectPorts;
        adv.RedirectPOSDevices = _settings.RedirectDevices;
        // This goes through AdvancedSettings9 directly. A failure is ignored and the rest of the
        // setup continues.
        try { _ax.AdvancedSettings9.RedirectDevices = _settings.RedirectDevices; } catch { /* not on this client */ }
        adv.SmartSizing = _settings.SmartSizing;
        adv.EnableAutoReconnect = _settings.AutoReconnect;
        adv.ConnectToAdministerServer = _settings.AdminSession;
        adv.ContainerHandledFullScreen = 0;
        adv.BitmapPersistence = 1;

        _ax.SecuredSettings3.AudioRedirectionMode = _settings.AudioMode;
        try { _ax.SecuredSettings3.KeyboardHookMode = 1; } catch (Exception e) { AppLog.Warn($"Keyboard hook mode: {e.Message}"); }

        // Color depth is one of 15/16/24/32 — never send '0'.
        _ax.ColorDepth = _settings.ColorDepth is 15 or 16 or 24 or 32 ? _settings.ColorDepth : 32;
        (int w, int h) = TargetSize();
        // The desktop is sized to the surface in device pixels before connecting. Later changes go
        // through ScheduleResize.
        _ax.DesktopWidth = w;
        _ax.DesktopHeight = h;
        _ax.FullScreen = _settings.FullScreen;
        if (_settings.MultiMonitor)
        {
            // Multi-monitor is set through the non-scriptable OCX interface. A failure is logged
            // and the connection still proceeds.
            try { ((IMsRdpClientNonScriptable5)_ax.GetOcx()).UseMultimon = true; }
            catch (Exception e) { AppLog.Warn($"Multi-monitor not available: {e.Message}"); }
        }

        // The gateway is separate from the connection account; its credential comes from the same vault.
        if (!string.IsNullOrWhiteSpace(_settings.Gateway))
        {
            IMsRdpClientTransportSettings2 gw = _ax.TransportSettings2;
            gw.GatewayHostname = _settings.Gateway;
            gw.GatewayUsageMethod = 1;               // always gateway
            gw.GatewayProfileUsageMethod = 1;        // explicit settings, not the profile
            gw.GatewayCredsSource = 0;               // use the supplied username + password
            // Gateway credentials are set only when an id is configured and the vault returns a
            // secret. The handle is disposed after the password is handed over.
            if (_settings.GatewayCredentialId is { } gid)
            {
                using SecretHandle? gs = svc.Ws.Vault.Fetch(gid);
                if (gs is not null)
                {
                    gw.GatewayUsername = gs.UserName;
                    gw.GatewayDomain = gs.Domain;
                    gw.GatewayPassword = gs.RevealForApi();
                }
            }
        }

        // This stays false unless the vault supplied the account. Only then is the prompt path
        // skipped.
        bool stored = false;
        if (Host.CredentialId is { } id)
        {
            using SecretHandle? secret = svc.Ws.Vault.Fetch(id);
            if (secret is not null)
            {
                _ax.UserName = secret.UserName;
                _ax.Domain = secret.Domain;
                adv.ClearTextPassword = secret.RevealForApi();
                stored = true;
            }
        }
        // Without a vault secret, the user name and domain are prefilled if configured, and the
        // client asks for the password.
        if (!stored)
        {
            if (!string.IsNullOrWhiteSpace(_settings.UserName)) // explicit credentials on the connection
            {
                _ax.UserName = _settings.UserName;
                _ax.Domain = _settings.Domain;
            }
            // No password is stored for this host: let the RDP client prompt for it.
            try
            {
                IMsRdpClientNonScriptable5 ns = (IMsRdpClientNonScriptable5)_ax.GetOcx();
                ns.AllowPromptingForCredentials = true;
                ns.PromptForCredsOnClient = true;
            }
            catch (Exception e) { AppLog.Warn($"Credential prompt not available: {e.Message}"); }
        }

        // Reset before each attempt, so a disconnect is classed by its reason and not by an
        // earlier user disconnect.
        _userDisconnect = false;
        State = "Connecting…";
        // If Connect throws, the record is ended with the failure state and cleared, so
        // OnDisconnected cannot end it again.
        _record = svc.Library.StartSession(Host, "rdp");
        try { _ax.Connect(); }
        catch
        {
            State = "Could not start the connection.";
            svc.Library.EndSession(_record, State);
            _record = null;
            throw;
        }
        // Set once Connect returns, without waiting for OnConnected. ScheduleResize relies on it,
        // and OnDisconnected clears it.
        IsConnected = true;
    }

    private void ShareDropDrive(AppServices s)
    {
        if (Host.CustomerId is { } cid && s.Ws.Policy.IsProductionLocked(cid))
        {
            AppLog.Warn("Drop drive not shared: the customer is production-locked.");
            return;
        }
        try
        {
            // An existing send drive is reused on reconnect, so a second Connect does not
            // substitute another letter.
            Send ??= SendSession.Create(SendSession.DropParent(s.Ws.Paths.Root));
            if (Send is null)
            {
                AppLog.Warn("No free drive letter for the drop drive.");
                return;
            }
            IMsRdpDriveCollection drives = ((IMsRdpClientNonScriptable5)_ax.GetOcx()).DriveCollection;
            // The rescan makes the freshly substituted letter appear before any states are set.
            drives.RescanDrives(false);

            bool offered = false;
            var seen = new List<string>();
            for (uint i = 0; i < drives.DriveCount; i++)
            {
                IMsRdpDrive d = drives.get_DriveByIndex(i);
                bool ours = d.Name.StartsWith(Send.Letter + ":", StringComparison.OrdinalIgnoreCase);
                // Every listed drive gets an explicit state. Only names starting with the drop
                // letter and a colon are shared.
                d.RedirectionState = ours; // share only the drop drive
                offered |= ours;
                seen.Add(d.Name + (ours ? "=shared" : "=private"));
            }
            AppLog.Info($"Drop drive {Send.Letter}: for {Host}: control lists {drives.DriveCount} drive(s) [{string.Join(", ", seen)}]; offered={offered}; clipboard={_settings.RedirectClipboard}");
            // When the letter is missing from the control's list, only a warning is logged and the
            // drive stays allocated.
            if (!offered) { AppLog.Warn("The drop drive was not offered to the remote host."); }
        }
        catch (Exception e)
        {
            AppLog.Warn($"Drop drive not shared: {e.Message}");
            // On failure the letter and folder are released, and Send is cleared so the next
            // Connect creates a new one.
            Send?.Dispose();
            Send = null;
        }
    }

    /// <summary>Desktop size in device pixels for the surface's current size.</summary>
    private (int w, int h) TargetSize()
    {
        // The scale falls back to 1 when the surface has no presentation source yet.
        double scale = System.Windows.PresentationSource.FromVisual(Surface)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        var (w, h) = DisplaySizing.Target(Surface.ActualWidth, Surface.ActualHeight, scale);
        return (w, h);
    }

    /// <summary>
    /// Resizes the remote desktop to the surface once the layout has settled, and only
    /// while connected.
    /// </summary>
    private void ScheduleResize()
    {
        // Before connection the size is taken in Connect, so resizes only apply to a live session.
        if (!IsConnected) { return; }
        if (_resizeTimer is null)
        {
            // The timer is created once. It fires 600 ms after the last size change, at Background
            // priority, so dragging a window sends one resize.
            _resizeTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(600), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
            {
                // Stopping first makes each burst fire only once.
                _resizeTimer!.Stop();
                try
                {
                    (int w, int h) = TargetSize();
                    if (!DisplaySizing.ShouldResize((_ax.DesktopWidth, _ax.DesktopHeight), (w, h))) { return; }
                    // The display update is sent only when the control reports 1.
                    if (_ax.Connected == 1) { _ax.UpdateSessionDisplaySettings((uint)w, (uint)h, (uint)w, (uint)h, 0, 100, 100); }
                }
                catch (Exception e) { AppLog.Warn($"Display resize not supported by the server: {e.Message}"); }
            }, System.Windows.Application.Current.Dispatcher);
        }
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private void OnDisconnected(int reason)
    {
        IsConnected = false;
        string message;
        // The control's description is used when it has one. If the call throws, the numeric code
        // is shown instead.
        try { message = _ax.GetErrorDescription((uint)reason, (uint)_ax.ExtendedDisconnectReason); }
        catch { message = $"Disconnected (code {reason})."; }
        // Only a failure is an error; a local, remote-user or server disconnect is a normal end.
        bool closed = reason is 1 or 2 or 3;
        // A user-initiated disconnect shows the plain message whatever the reason code.
        if (closed || _userDisconnect) { message = "Disconnected."; }
        State = message;
        // The record is cleared after ending, so a repeated disconnect event does not end it
        // twice.
        if (_record is not null)
        {
            AppServices.Current.Library.EndSession(_record, message);
            _record = null;
        }
        Recording?.Mark("disconnect", message);
        Disconnected?.Invoke(this, message);
    }

    public void Disconnect()
    {
        // The flag is set before disconnecting, so the resulting OnDisconnected reports a normal
        // end.
        _userDisconnect = true;
        try { if (_ax.Connected != 0) { _ax.Disconnect(); } }
        catch (Exception e) { AppLog.Warn($"Disconnect: {e.Message}"); }
    }

    /// <summary>Ctrl+Alt+End — the remote Ctrl+Alt+Del.</summary>
    public void SendCtrlAltDel()
    {
        try
        {
            _ax.Focus();
            // "^%{END}" is Ctrl+Alt+End, sent to the control that was just focused.
            System.Windows.Forms.SendKeys.SendWait("^%{END}");
        }
        catch (Exception e) { AppLog.Warn($"Ctrl+Alt+End: {e.Message}"); }
    }

    /// <summary>Switches the session in or out of full screen.</summary>
    public void ToggleFullScreen()
    {
        try { _ax.FullScreen = !_ax.FullScreen; }
        catch (Exception e) { AppLog.Warn($"Full screen: {e.Message}"); }
    }

    /// <summary>
    /// Where the session sits on the technician's screens, or null when it is minimized,
    /// hidden or too small to show.
    /// </summary>
    public Rectangle? ScreenRectangle() => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        // Invoke lets a non-UI caller use this, and it blocks until the UI thread answers. A
        // surface under 10 px wide counts as too small.
        var window = System.Windows.Window.GetWindow(Surface);
        // A minimized session has no on-screen size.
        if (window is null || window.WindowState == System.Windows.WindowState.Minimized
            || !Surface.IsVisible || Surface.ActualWidth < 10)
        {
            return (Rectangle?)null;
        }
        var a = Surface.PointToScreen(new System.Windows.Point(0, 0));
        var b = Surface.PointToScreen(new System.Windows.Point(Surface.ActualWidth, Surface.ActualHeight));
        // Example: corners (100,50) and (1380,770) give 1280×720 at (100,50).
        return new Rectangle((int)a.X, (int)a.Y, (int)(b.X - a.X), (int)(b.Y - a.Y));
    });

    /// <summary>A capturer for this session's on-screen rectangle, scaled to at most 1920×1080.</summary>
    public IFrameSource CreateFrameSource()
    {
        // With no visible rectangle, a 1280×720 frame is assumed.
        Rectangle r = ScreenRectangle() ?? new Rectangle(0, 0, 1280, 720);
        // The scale never exceeds 1, so smaller sessions are not enlarged. Examples: 2560×1440
        // gives 0.75, which is 1920×1080. 3840×1200 gives min(0.5, 0.9) = 0.5, which is 1920×600.
        double scale = Math.Min(1d, Math.Min(1920d / r.Width, 1080d / r.Height));
        // ScreenRectangle is passed as a callback, so capture follows the window while the output
        // size stays fixed.
        return new ScreenRegionSource(ScreenRectangle, new System.Drawing.Size(
            (int)(r.Width * scale), (int)(r.Height * scale)));
    }

    /// <summary>The stored session, so the recorder's end mark can reach it.</summary>
    public SessionRecord? Record => _record;

    public void Dispose()
    {
        // The control is disconnected and detached from the host before it is disposed, and the
        // host is disposed last. The drop drive is released along the way.
        Disconnect();
        _resizeTimer?.Stop();
        Send?.Dispose();
        Surface.Child = null;
        _ax.Dispose();
        Surface.Dispose();
    }

    /// <summary>
    /// Types the given scan codes into the session, sixteen at a time. Returns null on
    /// success, otherwise a message for the operator.
    /// </summary>
    public async Task<string?> TypeOnHostAsync(IReadOnlyList<KeyStroke> keys)
    {
        try
        {
            if (_ax.Connected != 1) { return "The session is not connected."; }
            IRdpKeySender sender = (IRdpKeySender)_ax.GetOcx();
            _ax.Focus();
            // Keys are sent sixteen per call, with 25 ms between calls. For example, 40 keys go as
            // 16, 16 and 8.
            for (int i = 0; i < keys.Count; i += 16)
            {
                KeyStroke[] batch = keys.Skip(i).Take(16).ToArray();
                // Each key gets a short: -1 marks key-up and 0 marks key-down.
                short[] keyUp = batch.Select(k => (short)(k.Up ? -1 : 0)).ToArray();
                int[] keyData = batch.Select(k => k.ScanCode).ToArray();
                sender.SendKeys(batch.Length, keyUp, keyData);
                await Task.Delay(25);
            }
            return null;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            AppLog.Warn($"Type on host: {e.Message}");
            return "ZENLAVIA could not type into the session: " + e.Message;
        }
    }

    /// <summary>
    /// COM calls through this IUnknown interface by slot order. The placeholders keep SendKeys in
    /// twelfth place, so none may be removed or reordered.
    /// </summary>
    [ComImport]
    [Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IRdpKeySender
    {
        void Slot1();
        void Slot2();
        void Slot3();
        void Slot4();
        void Slot5();
        void Slot6();
        void Slot7();
        void Slot8();
        void Slot9();
        void Slot10();
        void NotifyRedirectDeviceChange(nuint wParam, nint lParam);
        void SendKeys(int numKeys, [MarshalAs(UnmanagedType.LPArray)] short[] keyUp, [MarshalAs(UnmanagedType.LPArray)] int[] keyData);
    }
}
