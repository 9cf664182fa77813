/*
 * Runs a tabbed workspace of RDP sessions: it opens sessions for a chosen host, tracks the
 * selected tab, and drives the connect, disconnect, full-screen, file-sending, note and recording
 * commands against that tab. Open checks the host's protocol and its customer's recording policy,
 * then creates the session. It wires the session's Connected and Disconnected events to start or
 * stop recording, and defers the actual connect to the dispatcher. Recording start and stop go
 * through RunAsync and refresh a shared indicator in S.State that lists every session currently
 * recording. Turning on a file-sending option rewrites the host's settings, then closes the tab
 * and reopens the host so the new setting is used.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows.Threading;
using Zenlavia.App.Infrastructure;
using Zenlavia.App.Rdp;
using Zenlavia.App.Views;
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Application = System.Windows.Application;

namespace Zenlavia.App.ViewModels;

// ---------------- Sessions (RDP workspace with tabs) ----------------

[Page("Sessions", "\uE7F4", 20)]
public sealed partial class SessionsViewModel : PageViewModel, IPersistentPage
{
    /// <summary>
    /// The open tabs: Open appends to this list, and CloseAsync removes and disposes the session it
    /// closes.
    /// </summary>
    public ObservableCollection<RdpSession> Sessions { get; } = [];

    /// <summary>
    /// Setting this re-queries CanExecute for the listed commands; session changes that do not
    /// change the selection are covered by RefreshCommands instead.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddNoteCommand))]
    [NotifyCanExecuteChangedFor(nameof(FullScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(CtrlAltEndCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenInWindowCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendFilesCommand))]
    private RdpSession? selected;

    /// <summary>
    /// Toggled only by FullScreen; CloseAsync toggles it back off when the last tab closes while
    /// immersive.
    /// </summary>
    [ObservableProperty] private bool isFullScreen;

    public override Task OnActivatedAsync()
    {
        if (Sessions.Count == 0)
            Status = "Open a connection from the Connections page, or pick a host in the top bar and press Connect.";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ConnectCurrent()
    {
        var host = S.State.CurrentHost;
        // A LocalMachine host here is This PC: no concrete host has been picked in the top bar.
        if (host.Protocol == HostProtocol.LocalMachine)
        {
            Status = "Pick a remote host in the top bar first.";
            StatusIsError = true;
            return;
        }

        Open(host);
    }

    public void Open(ManagedHost host)
    {
        // SSH hosts are turned away before any customer lookup or tab creation.
        if (host.Protocol == HostProtocol.Ssh)
        {
            Status = $"{host} is an SSH host. Use the Command Centre or Files for Linux/Unix hosts.";
            StatusIsError = true;
            return;
        }

        // Without a customer id, customer is null, so customer?.RecordingPolicy is null and
        // autoRecord is false.
        var customer = host.CustomerId is { } cid ? S.Ws.Repo.Get<Customer>(cid) : null;
        var autoRecord = customer?.RecordingPolicy == RecordingPolicy.Required;
        // Under a Required policy, consent comes first and no session object or tab is created if
        // it is refused. The later automatic start then passes consent: true on the strength of
        // this answer.
        if (autoRecord && !AskConsent(customer!))
        {
            Status = $"{customer!.Name} requires session recording. The connection was not opened because consent was not confirmed.";
            StatusIsError = true;
            return;
        }

        var session = new RdpSession(host);
        // On connect, a recording that is already running gets a timeline mark; under a Required
        // policy with no recording yet, one is started automatically.
        session.Connected += async s =>
        {
            Status = $"Connected to {s.Host}.";
            s.Recording?.Mark("connect", "Connected");
            if (autoRecord && s.Recording is null)
                await StartRecordingForAsync(s, consent: true);
            RefreshCommands();
        };
        // Any running recording is stopped and saved when the session drops, whatever the reason.
        session.Disconnected += async (s, why) =>
        {
            Status = $"{s.Host}: {why}";
            if (s.Recording is not null)
                await StopRecordingForAsync(s);
            RefreshCommands();
        };
        // The tab is added and selected before connecting, so a failed connect still leaves a tab
        // the user can retry or close.
        Sessions.Add(session);
        Selected = session;

        // Connect after the tab is rendered so the WinForms host has its parent handle.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                session.Connect();
                RefreshCommands();
            }
            catch (Exception ex)
            {
                // The exception message is redacted before it reaches the status bar; the full
                // exception goes only to the log.
                Status = "Could not connect: " + Redactor.Redact(ex.Message);
                StatusIsError = true;
                AppLog.Error("RDP connect", ex);
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The recording and send commands depend on the selected session's connection and recording
    /// state, which can change without Selected changing, so their CanExecute is re-queried here.
    /// </summary>
    private void RefreshCommands()
    {
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        SendFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With a null customer only the confirmation text is shown, without the policy line; Open
    /// always passes a customer, while StartRecordingAsync may not.
    /// </summary>
    private static bool AskConsent(Customer? customer) =>
        Dialogs.YesNo((customer is null ? "" : $"Recording policy for {customer.Name}: {customer.RecordingPolicy}.\n\n") +
            "I confirm that recording this session is lawful and agreed under this customer's policy, and that the people on the remote computer have been informed.",
            "Consent to record this session");

    private bool HasSelection => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Disconnect() => Selected!.Disconnect();

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Reconnect()
    {
        // An already connected session is left alone, so Reconnect does nothing in that state.
        if (Selected!.IsConnected) return;
        try
        {
            Selected.Connect();
            RefreshCommands();
        }
        catch (Exception ex) { Status = Redactor.Redact(ex.Message); StatusIsError = true; }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task CloseAsync()
    {
        // The recording is stopped and saved first, while the session still exists; then the
        // session is disconnected, removed and disposed, and the selection falls back to the last
        // remaining tab or null.
        var s = Selected!;
        if (s.Recording is not null) await StopRecordingForAsync(s);
        s.Disconnect();
        Sessions.Remove(s);
        s.Dispose();
        Selected = Sessions.LastOrDefault();
        if (Sessions.Count == 0 && IsFullScreen) FullScreen();
    }

    private void ShowSendWindow(RdpSession session, IEnumerable<string>? paths)
    {
        // The two callbacks let the send window turn on either the drop drive or clipboard sharing
        // for this session when that route is off.
        var window = new SendWindow(session, paths, () => EnableAsync(session, drop: true),
            () => EnableAsync(session, drop: false)) { Owner = Application.Current.MainWindow };
        window.Show();
    }

    /// <summary>"Send files" opens the send window for the selected session.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task SendFilesAsync()
    {
        ShowSendWindow(Selected!, null);
        return Task.CompletedTask;
    }

    /// <summary>Files dropped on the terminal: skip the picker and go straight to the send window.</summary>
    public void SendDropped(IEnumerable<string> paths)
    {
        if (Selected is not { } session)
        {
            Status = "Open a session first, then drop the files on it.";
            return;
        }

        ShowSendWindow(session, paths);
    }

    /// <summary>
    /// Asks before changing anything; a No leaves the settings and the session untouched.
    /// </summary>
    private async Task EnableAsync(RdpSession session, bool drop)
    {
        var host = session.Host;
        var settings = ConnectionLibrary.Settings(host);
        if (!Dialogs.YesNo(drop
            ? "Sending files through a drop drive is switched off for this host.\n\nTurn it on? ZENLAVIA will share one private drop folder with the host (nothing else from this PC) and reconnect the session."
            : "Clipboard sharing is switched off for this host, so files cannot be pasted into the remote desktop.\n\nTurn it on and reconnect the session?",
            "Send files"))
            return;

        if (drop) settings.SendDrive = true;
        else settings.RedirectClipboard = true;
        ConnectionLibrary.SetSettings(host, settings);
        if (host.Id != 0) S.Library.Save(host); // quick-entry hosts have Id 0 and are never persisted

        // CloseAsync acts on Selected, and this session need not be the selected tab, so it is
        // selected first.
        Selected = session;
        await CloseAsync();
        // The host is reopened as a new tab, which again goes through the protocol and consent
        // checks in Open.
        Open(host);
        Status = "Reconnecting with the new setting. When the session is connected, press Send files again.";
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void FullScreen()
    {
        // Toggles rather than sets, which is why CloseAsync can call it to leave full screen.
        IsFullScreen = !IsFullScreen;
        // Immersive hides the window chrome. The host control does not change layout, so no
        // disconnect / reconnect is needed.
        if (Application.Current.MainWindow is MainWindow m) m.SetImmersive(IsFullScreen);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void CtrlAltEnd() => Selected!.SendCtrlAltDel();

    /// <summary>Leaves the workspace for a standalone window — a second monitor for long sessions.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task OpenInWindowAsync()
    {
        // The host is read before CloseAsync, because closing changes Selected.
        var host = Selected!.Host;
        await CloseAsync();
        new SessionWindow(host) { Owner = Application.Current.MainWindow }.Show();
    }

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private async Task StartRecordingAsync()
    {
        var s = Selected!;
        var customer = s.Host.CustomerId is { } cid ? S.Ws.Repo.Get<Customer>(cid) : null;
        // Consent is asked on every manual start, whatever the customer's policy is, including
        // when there is no customer.
        if (!AskConsent(customer))
        {
            Status = "Recording not started.";
            return;
        }

        await StartRecordingForAsync(s, consent: true);
    }

    private Task StartRecordingForAsync(RdpSession s, bool consent) => RunAsync(async () =>
    {
        var active = await S.Recordings.StartAsync(s.Host, s.Record, s.CreateFrameSource(),
            consent);
        s.Recording = active;
        active.Mark("connect", "Recording attached to session");
        // Each recorder tick is handed to the UI dispatcher, which refreshes the indicator text.
        active.Recorder.Tick += _ => Application.Current.Dispatcher.BeginInvoke(new Action(UpdateIndicator));
        UpdateIndicator();
        // A warning from the recording service is appended to the status and turns it into an
        // error, though recording still runs.
        Status = $"Recording {s.Host}." + (active.Warning is null ? "" : " " + active.Warning);
        if (active.Warning is not null) StatusIsError = true;
        RefreshCommands();
    });

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private Task StopRecordingAsync() => StopRecordingForAsync(Selected!);

    private Task StopRecordingForAsync(RdpSession s) => RunAsync(async () =>
    {
        // Recording is cleared before the await, so a second stop for the same session, for
        // example from CloseAsync followed by the Disconnected event, finds null and returns.
        var active = s.Recording;
        if (active is null) return;
        s.Recording = null;
        UpdateIndicator();
        Status = "Saving recording…";
        var record = await S.Recordings.StopAsync(active);
        // DurationMs is in milliseconds; for example, 90000 becomes a 90-second TimeSpan for
        // formatting.
        Status = $"Recording saved ({DurationConverter.Format(TimeSpan.FromMilliseconds(record.DurationMs))}).";
        RefreshCommands();
    });

    /// <summary>
    /// Start needs a selected, connected session that is not already recording; stop only needs a
    /// selected session with a recording.
    /// </summary>
    private bool CanStartRecording => Selected is { IsConnected: true, Recording: null };
    private bool CanStopRecording => Selected?.Recording is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void AddNote()
    {
        var s = Selected!;
        var text = Dialogs.Prompt("Session note", $"Note for the session on {s.Host}:");
        // A cancelled prompt or blank text stores nothing and leaves the status unchanged.
        if (string.IsNullOrWhiteSpace(text)) return;
        s.Recording?.Mark("note", text);
        // Quick-entry hosts with Id 0 are recorded with a null host id on the customer note.
        if (s.Host.CustomerId is { } cid)
            S.Customers.AddNote(cid, $"Session note: {s.Host}", text, hostId: s.Host.Id == 0 ? null : s.Host.Id);
        // The status names only where the note went; with neither a recording nor a customer it
        // was kept nowhere, and that is shown as an error.
        StatusIsError = s.Recording is null && s.Host.CustomerId is null;
        // The tuple is (no recording, no customer); for example, a recorded session on a host with
        // a customer hits the default arm.
        Status = (s.Recording is null, s.Host.CustomerId is null) switch
        {
            (true, true) => "Note not saved: this host has no customer and the session is not being recorded.",
            (true, false) => "Note saved to the customer's notes.",
            (false, true) => "Note saved to the recording timeline.",
            _ => "Note saved to the recording timeline and the customer's notes.",
        };
    }

    private void UpdateIndicator()
    {
        // All sessions are scanned, not just the selected one, so the indicator lists every
        // recording tab, joined by commas, or is empty when none is recording.
        var recording = Sessions.Where(x => x.Recording is not null).ToList();
        S.State.RecordingIndicator = recording.Count == 0
            ? ""
            : string.Join(", ", recording.Select(r => $"{r.Host} {DurationConverter.Format(r.Recording!.Recorder.Elapsed)}"));
    }
}
