/*
 * Shows one host's RDP session in its own window, keeps the title in step with the session's
 * state, connects after the first render and disposes the session when the window closes.
 */
using Zenlavia.Core;

namespace Zenlavia.App.Rdp;

/// <summary>One RDP session in a window of its own — an RDP ActiveX can be hosted anywhere.</summary>
public sealed class SessionWindow : System.Windows.Window
{
    private readonly RdpSession _session;

    public SessionWindow(ManagedHost host)
    {
        Title = $"{host} — ZENLAVIA";
        Width = 1280;
        Height = 800;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        _session = new RdpSession(host);
        Content = _session.Surface;
        _session.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(RdpSession.State)) { Title = $"{host} — {_session.State} — ZENLAVIA"; } };
        // Connect sizes the remote desktop from the surface's rendered size and scale, so it waits
        // until the window has rendered; if it throws, the redacted message is shown and the
        // window closes.
        ContentRendered += (_, _) =>
        {
            try { _session.Connect(); }
            catch (Exception e) { Infrastructure.Dialogs.Info("Could not connect: " + Core.Redactor.Redact(e.Message), "ZENLAVIA"); Close(); }
        };
        // Disposing disconnects, removes any drop drive and releases the RDP control.
        Closed += (_, _) => _session.Dispose();
    }
}
