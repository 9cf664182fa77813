/*
 * Lets a technician move files between this PC and a remote host over an open RDP session, by two
 * routes that need no network connection from the host. To send, local paths are collected by
 * drag-and-drop or dialogs into _sources. The clipboard route places them on this PC's clipboard
 * as a file-drop list and audits that. The drop route stages copies and a script on the redirected
 * drive, then starts _poll; every 1.5 s it reads the host's result file, or the robocopy log while
 * there is no result yet, until a complete result is parsed, audited and shown. The Receive tab
 * runs its own 1.5 s timer over the drive's in folder, picks up a fetch report's checksums for
 * Save, and one cancellation source shared by staging and saving is cancelled when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zenlavia.App.Infrastructure;
using Zenlavia.App.Rdp;
using Zenlavia.Core;
using Zenlavia.Transfer;

namespace Zenlavia.App.Views;

/// <summary>
/// Sending files, or receiving one back, to/from a remote host over an open RDP session.
/// </summary>
/// <remarks>
/// <para>Two routes, neither of which needs a network connection from the host:</para>
/// <list type="bullet">
///   <item><b>Clipboard</b> — put the chosen files on this PC's clipboard (CF_HDROP) so
///         the remote session's clipboard redirection delivers real files to the remote
///         clipboard. The technician then pastes in the remote File Explorer. Cheapest;
///         does not survive a session with clipboard redirection off.</item>
///   <item><b>Drop folder</b> — write a staged copy to the session's drive redirection
///         (<c>\\tsclient\DROP</c>) plus a script, then paste one line on the host. The
///         only route that can verify: the host script reports back a
///         <see cref="TransferResult"/> that we parse against the manifest. If drive
///         redirection is off, drop mode is explained and offered, not silently failed.</item>
/// </list>
/// </remarks>

public partial class SendWindow : Window
{
    /// <summary>
    /// Supplies the host, the optional drop drive (Send), the redirection flags and keystroke
    /// typing; every route reads it, and nothing here reassigns it.
    /// </summary>
    private readonly RdpSession _session;
    /// <summary>
    /// Optional callbacks that turn on drive or clipboard redirection; OnEnableDrop and
    /// OnEnableClipboard close this window before awaiting them.
    /// </summary>
    private readonly Func<Task>? _enableDrop;
    private readonly Func<Task>? _enableClipboard;
    /// <summary>
    /// The pending fetch, set only by OnFetchPrepare; CheckFetchResult uses its Id to find
    /// recv-&lt;Id&gt;.json in the in folder.
    /// </summary>
    private FetchRequest? _fetch;
    /// <summary>
    /// Checksums from the host's fetch report. Null means no report yet, so CheckFetchResult keeps
    /// looking; once set it stops. OnFetchPrepare resets it to null for each new fetch, and Save
    /// passes it to InboxSaver, null included.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _hostHashes;
    /// <summary>
    /// The manifest of the last successful staging; null before staging and while staging runs,
    /// which makes CheckResult and ShowHostProgress return at once.
    /// </summary>
    private DropManifest? _manifest;
    /// <summary>
    /// Set once a complete result has been parsed, so a tick that is already queued cannot audit
    /// and report the same transfer a second time.
    /// </summary>
    private bool _resultHandled;
    /// <summary>
    /// Failed result checks since the last staging; at 5, SafeCheck stops polling, which at 1500 ms
    /// per tick is about 7.5 s of failures.
    /// </summary>
    private int _badTicks;
    /// <summary>
    /// Rate sampling state: _rateAt left at default means no sample yet, and _rate stays null until
    /// the first window of at least 4 s has passed.
    /// </summary>
    private long _rateBytes;
    private DateTime _rateAt;
    private double? _rate;
    /// <summary>
    /// One source for the window's life, shared by staging and saving, so closing cancels both
    /// even when they overlap.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Local paths chosen for sending, deduplicated case-insensitively by AddSource and mirrored
    /// one for one in the Sources list box.
    /// </summary>
    private readonly List<string> _sources = new();
    /// <summary>
    /// Drives SafeCheck. Only a successful OnStage starts it; it stops on the next staging, once a
    /// result is handled, after 5 failed ticks, or when the window closes.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    /// <summary>
    /// Shorthand for the shared application services: workspace audit, policy and the technician's
    /// name.
    /// </summary>
    private static AppServices S => AppServices.Current;

    public SendWindow(RdpSession session, IEnumerable<string>? initial = null, Func<Task>? enableDrop = null, Func<Task>? enableClipboard = null)
    {
        InitializeComponent();
        _session = session;
        _enableDrop = enableDrop;
        _enableClipboard = enableClipboard;
        Title.Text = $"Send files to {session.Host}";
        // Send?.Letter makes the letter empty when the session has no drop drive, so the text
        // still builds.
        Warning.Text =
            $"This host can read and write the drop drive {session.Send?.Letter}: while this session is open. Only copies of the files you add are put on it, " +
            "and they are removed when the session closes. Nothing runs on the host until you paste the line shown after you prepare.";
        _poll.Tick += (_, _) => SafeCheck();
        // Cancelling the shared source here ends any staging or save still running; both handlers
        // catch OperationCanceledException.
        Closed += (_, _) =>
        {
            _poll.Stop();
            _cts?.Cancel();
        };

        // When drop mode is not ready, the drop panel is hidden and the advice is shown instead.
        // The enable button appears only if the advice allows it and a callback was passed in.
        var advice = SendAdvice.Drop(session.Send is not null, session.SendSettingOn, session.LocalDrivesShared);
        if (advice.State != DropState.Ready)
        {
            DropBanner.Visibility = Visibility.Visible;
            DropText.Text = advice.Message;
            EnableButton.Visibility = advice.CanEnable && enableDrop is not null ? Visibility.Visible : Visibility.Collapsed;
            DropPanel.Visibility = Visibility.Collapsed;
            // Selects the clipboard tab (index 1) as the starting route, but only when clipboard
            // redirection can actually deliver.
            if (session.ClipboardRedirected) Routes.SelectedIndex = 1;
        }
        ClipText.Text = SendAdvice.Clipboard(session.ClipboardRedirected);
        ClipButton.IsEnabled = session.ClipboardRedirected;
        // Offered only when the clipboard is not redirected and a callback exists to turn it on.
        ClipEnableButton.Visibility = !session.ClipboardRedirected && enableClipboard is not null ? Visibility.Visible : Visibility.Collapsed;
        // Receive setup reuses the same advice, so its banner shows the same message as the drop
        // banner.
        InitReceive(advice);
        UpdateRouteBadge();
        // Initial paths go through AddSource, so any duplicates in them are dropped.
        if (initial is not null)
            foreach (string path in initial) AddSource(path);
        // Covers a null or empty list, where AddSource, which also refreshes the summary, is never
        // called.
        UpdateSummary();
    }

    /// <summary>
    /// Tab indices map to routes: 0 is the drop send, 1 the clipboard, 2 the drop receive.
    /// </summary>
    private void UpdateRouteBadge() => RouteText.Text = Routes.SelectedIndex switch
    {
        1 => "RDP clipboard",
        2 => "RDP drop (receive)",
        _ => "RDP drop"
    };

    /// <summary>
    /// IsLoaded skips the change fired when the constructor sets SelectedIndex; the constructor
    /// calls UpdateRouteBadge itself afterwards.
    /// </summary>
    private void OnRouteChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from the list boxes inside the tabs.
        if (e.OriginalSource == Routes && IsLoaded) UpdateRouteBadge();
    }

    /// <summary>
    /// The window closes first and is not reused; the caller's callback then runs with this window
    /// gone.
    /// </summary>
    private async void OnEnableDrop(object sender, RoutedEventArgs e)
    {
        if (_enableDrop is null) return;
        Close();
        await _enableDrop();
    }

    private async void OnEnableClipboard(object sender, RoutedEventArgs e)
    {
        if (_enableClipboard is null) return;
        Close();
        await _enableClipboard();
    }

    /// <summary>The folder files are received into by default.</summary>
    private static string DefaultSaveFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ZENLAVIA-Received");

    /// <summary>Set up the Receive tab: explain how to put files into the drop drive's <c>in</c> folder and watch it.</summary>
    private void InitReceive(DropAdvice advice)
    {
        SaveFolder.Text = DefaultSaveFolder;
        var send = _session.Send;
        // Without a drop drive the whole receive panel is hidden behind the advice banner and no
        // inbox timer is started.
        if (send is null)
        {
            ReceiveBanner.Visibility = Visibility.Visible;
            ReceiveBannerText.Text = advice.Message;
            ReceivePanel.Visibility = Visibility.Collapsed;
            return;
        }
        PingExpander.Visibility = Visibility.Visible;
        PingBox.Text = send.PingCommand;
        ReceiveHelp.Text =
            "Easiest: in the remote File Explorer copy the files and paste them into the address " +
            "\\\\tsclient\\" + send.Letter + "\\in (type it in the address bar). They appear below within a couple of seconds; pick them and press Save. " +
            "Everything the host puts there is treated as untrusted: names are checked, links are ignored, ZENLAVIA never opens a file, and saved files carry the Mark of the Web.";

        // A second Closed handler stops this timer, separate from the one in the constructor that
        // stops _poll.
        _inboxTimer.Tick += (_, _) => PollInbox();
        _inboxTimer.Start();
        Closed += (_, _) => _inboxTimer.Stop();
    }

    /// <summary>
    /// Runs PollInbox every 1.5 s, the same period as _poll.
    /// </summary>
    private readonly DispatcherTimer _inboxTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Items from the last scan that changed the list. Empty means the next rebuild is treated as a
    /// first poll and ticks every row; Save resets it to empty for that reason.
    /// </summary>
    private List<InboxItem> _inbox = new();

    /// <summary>Re-read <c>in\</c> and keep the list in step with what is there, without stealing the selection from the row being ticked.</summary>
    private void PollInbox()
    {
        try
        {
            var send = _session.Send;
            if (send is null) return;
            // The test line writes PingPath on the host. The first sighting shows success and
            // deletes the file, so the next test needs a fresh write; OnPingCopy clears _pingSeen
            // to arm it again.
            if (!_pingSeen && File.Exists(send.PingPath))
            {
                _pingSeen = true;
                PingResult.Foreground = (Brush)FindResource("Success");
                PingResult.Text = "✔ The host can see the drop drive and write to it. If a transfer still did nothing, the problem is the pasted line or the script, not the drive.";
                // A failed delete is ignored; _pingSeen stops the message from repeating while the
                // file remains.
                try { File.Delete(send.PingPath); } catch (IOException) { }
                AppLog.Info($"Drop drive check for {_session.Host}: the host wrote the ping file.");
            }
            // Placed before the _saving check, so a fetch report is picked up even while a save is
            // running.
            CheckFetchResult(send);
            // No rescan during a save, since files being copied or deleted out of in would churn
            // the list under the save.
            if (_saving) return;
            var scan = InboxScanner.Scan(send.InDir);
            // Relative paths of the rows ticked now, so they can be ticked again after a rebuild.
            var keep = InboxList.SelectedItems.Cast<InboxRow>().Select(r => r.Item.RelPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool firstPoll = _inbox.Count == 0;
            // Compares the scan with the last list in order as RelPath+Size strings. For example,
            // a.txt growing from 10 to 20 bytes gives "a.txt10" against "a.txt20", which forces a
            // rebuild. When nothing differs, the rows are left alone so the user's ticks stay put,
            // and only the summary is refreshed, because the refused names can still change.
            if (scan.Items.Select(i => i.RelPath + i.Size).SequenceEqual(_inbox.Select(i => i.RelPath + i.Size)))
            {
                UpdateInboxSummary(scan);
                return;
            }
            _inbox = scan.Items.ToList();
            InboxList.Items.Clear();
            foreach (var item in _inbox)
            {
                var row = new InboxRow(item);
                InboxList.Items.Add(row);
                // On a first poll every row is ticked; after that only rows whose RelPath,
                // compared case-insensitively, was ticked before.
                if (firstPoll || keep.Contains(item.RelPath)) InboxList.SelectedItems.Add(row);
            }
            UpdateInboxSummary(scan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed here; the next tick tries again.
            AppLog.Warn("Drop folder check: " + ex.Message);
        }
    }

    private void UpdateInboxSummary(InboxScan scan)
    {
        // Worked example: 1,572,864 bytes in total / 1,048,576 shows as 1.5 MB.
        long total = _inbox.Sum(i => i.Size);
        // The refused part lists the first four names and adds an ellipsis when there are more.
        InboxSummary.Text =
            (_inbox.Count == 0
                ? "Nothing from the host yet."
                : $"{_inbox.Count} file(s), {total / (1024.0 * 1024):0.#} MB.") +
            (scan.Refused.Count > 0
                ? " Ignored (unsafe name, link or too big): " + string.Join(", ", scan.Refused.Take(4)) + (scan.Refused.Count > 4 ? "…" : "") + "."
                : "") +
            (_inbox.Any(i => i.Risky) ? " Files marked ⚠ can run programs: ZENLAVIA saves them but never opens them." : "");
    }

    /// <summary>
    /// The list box shows each row by ToString; the row keeps its InboxItem so selections can be
    /// turned back into items.
    /// </summary>
    private sealed class InboxRow
    {
        public InboxRow(InboxItem item) => Item = item;
        public InboxItem Item { get; }
        public override string ToString() => $"{(Item.Risky ? "⚠ " : "")}{Item.SaveRelPath}   ({Item.Size / (1024.0 * 1024):0.##} MB)";
    }

    private bool _pingSeen;

    /// <summary>
    /// Re-arms the ping check and shows a waiting state, whether or not the copy to the clipboard
    /// worked.
    /// </summary>
    private void OnPingCopy(object sender, RoutedEventArgs e)
    {
        CopyBox(PingBox, PingCopy, "Copy test line");
        _pingSeen = false;
        PingResult.Foreground = (Brush)FindResource("Warning");
        PingResult.Text = "Waiting for the host to run the test line…";
    }

    private void OnBrowseSave(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Save received files into" };
        if (dialog.ShowDialog(this) == true) SaveFolder.Text = dialog.FolderName;
    }

    private void OnOpenSaveFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty box falls back to the default folder; a relative path is refused instead of
            // being resolved against the working directory.
            string folder = string.IsNullOrWhiteSpace(SaveFolder.Text) ? DefaultSaveFolder : SaveFolder.Text.Trim();
            if (!Path.IsPathRooted(folder))
            {
                StatusText.Text = "Choose a full folder path first (Receive tab).";
                return;
            }
            // Creating the folder first means Explorer opens an existing folder, including the
            // default one on first use.
            Directory.CreateDirectory(folder);
            // Quoting the path keeps a folder with spaces as one argument to explorer.exe.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            // Exception messages can contain paths, so they pass through Redactor before being
            // shown.
            StatusText.Text = Redactor.Redact(ex.Message);
        }
    }

    private bool _saving;

    /// <summary>
    /// Copy each ticked file out of <c>in\</c> into the chosen folder and check its SHA-256,
    /// against the checksums the host reported for a fetch where there are any.
    /// Safe names, no links, nothing runs.
    /// </summary>
    private async void OnSaveReceived(object sender, RoutedEventArgs e)
    {
        var send = _session.Send;
        // _saving blocks a second click while the async save is still running.
        if (send is null || _saving) return;
        var chosen = InboxList.SelectedItems.Cast<InboxRow>().Select(r => r.Item).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = "Pick at least one file from the list.";
            return;
        }
        string folder = SaveFolder.Text.Trim();
        // Unlike OpenSaveFolder, an empty box is not replaced with the default here: empty text is
        // not rooted, so it is refused.
        if (!Path.IsPathRooted(folder))
        {
            StatusText.Text = "Choose a full folder path to save into.";
            return;
        }
        // Risky files need an explicit yes; the prompt names up to three of them and adds an
        // ellipsis after that.
        var risky = chosen.Where(i => i.Risky).ToList();
        if (risky.Count > 0 && !Dialogs.YesNo(
                $"{risky.Count} of these files can run programs or open drives ({string.Join(", ", risky.Take(3).Select(r => r.SaveRelPath))}{(risky.Count > 3 ? "…" : "")}).\n\nZENLAVIA saves them but never opens them. Save anyway?",
                "Receive files"))
            return;

        // Also pauses PollInbox rescans until the finally block clears it.
        _saving = true;
        SaveButton.IsEnabled = false;
        SaveResultPanel.Visibility = Visibility.Collapsed;
        SaveProgressPanel.Visibility = Visibility.Visible;
        SaveBar.Value = 0;
        SaveText.Text = "Starting…";
        // Created lazily and shared with staging, so the Closed handler cancels whichever of them
        // is running.
        _cts ??= new CancellationTokenSource();
        // Progress<T> created on the UI thread posts its callbacks back to it, so the controls can
        // be updated here directly.
        var progress = new Progress<StageProgress>(p =>
        {
            SaveBar.Value = p.Percent;
            SaveText.Text = $"Saving: {p.Percent:0}% ({p.BytesDone / (1024.0 * 1024):0.#} of {p.BytesTotal / (1024.0 * 1024):0.#} MB)";
        });
        try
        {
            // DeleteAfter decides whether the originals in in are removed; with no fetch report,
            // _hostHashes is null.
            var saved = await InboxSaver.SaveAsync(chosen, send.InDir, folder, DeleteAfter.IsChecked == true, _hostHashes, progress, _cts.Token);
            var report = ReceiveReport.From(saved, folder);
            // The audit counts bytes only for verified files, so partial failures show up as a
            // smaller byte total.
            S.Ws.Audit.Append(new AuditEntry
            {
                Technician = S.Technician.Name,
                CustomerId = _session.Host.CustomerId, Hosts = _session.Host.ToString(),
                Action = "transfer.receive",
                Parameters = $"route=RDP drop; files={saved.Count}; verified={saved.Count(s => s.Verified)}; bytes={saved.Where(s => s.Verified).Sum(s => s.Size)}; hostChecksums={_hostHashes?.Count ?? 0}",
                Result = report.Intact ? "Saved; every file's SHA-256 checked" : "Failed or incomplete"
            });
            SaveResultHead.Text = (report.Intact ? "✔ " : "✖ ") + report.Headline;
            SaveResultDetail.Text = string.Join("\n", report.Details);
            SaveResultPanel.Background = (Brush)FindResource(report.Intact ? "SuccessSoft" : "DangerSoft");
            SaveResultHead.Foreground = (Brush)FindResource(report.Intact ? "Success" : "Danger");
            SaveResultPanel.Visibility = Visibility.Visible;
            StatusText.Text = report.Intact ? "Done: the files were saved intact." : "Not everything was saved. See the details.";
            // Emptied so the next poll that sees a different scan rebuilds the list and ticks
            // every row again.
            _inbox = new List<InboxItem>();

        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or OperationCanceledException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText.Text = Redactor.Redact(ex.Message);
        }
        finally
        {
            _saving = false;
            SaveButton.IsEnabled = true;
            SaveProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    // --- fetch: bring files FROM the host INTO ZENLAVIA ---

    /// <summary>
    /// Write the fetch script for the listed host paths into the drop drive and put the one
    /// line that runs it on the clipboard. Nothing runs on the host until that line is run there.
    /// </summary>
    private void OnFetchPrepare(object sender, RoutedEventArgs e)
    {
        var send = _session.Send;
        if (send is null) return;
        // One host path per line; blank lines are dropped and each entry is trimmed.
        var paths = HostPaths.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Twelve hex digits from a new GUID identify the request and name the report file
        // recv-<id>.json.
        var request = new FetchRequest(Guid.NewGuid().ToString("N")[..12], paths);
        // Validate returns a message to show, or null when the request may proceed.
        string? problem = request.Validate();
        if (problem is not null) { StatusText.Text = problem; return; }
        try
        {
            string script = FetchScript.Generate(request, send.Letter);
            File.WriteAllText(send.FetchScriptPath, script, System.Text.Encoding.ASCII);
            // Recorded only after the script is written. Clearing _hostHashes makes
            // CheckFetchResult look for this request's report.
            _fetch = request;
            _hostHashes = null;
            FetchScriptBox.Text = script;
            FetchBox.Text = send.FetchCommand;
            S.Ws.Audit.Append(new AuditEntry
            {
                Technician = S.Technician.Name, CustomerId = _session.Host.CustomerId, Hosts = _session.Host.ToString(),
                Action = "transfer.fetch.prepare", Parameters = $"route=RDP drop; items={paths.Count}; id={request.Id}", Result = "OK"
            });
            // When copying fails, CopyBox has already selected the line and explained that, so the
            // clipboard sentence is left out.
            bool copied = CopyBox(FetchBox, FetchCopy, "Copy line");
            FetchHelp.Text = (copied
                ? "The line is on your clipboard. "
                : "")
                + "In the remote desktop press Win+R, paste (Ctrl+V) and press Enter. When the black window says done, the files appear in the list above.";
            FetchRun.Visibility = Visibility.Visible;
            StatusText.Text = "Waiting for the host to run the fetch line.";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = Redactor.Redact(ex.Message);
        }
    }

    private void OnFetchCopy(object sender, RoutedEventArgs e) => CopyBox(FetchBox, FetchCopy, "Copy line");

    /// <summary>Pick up the host's report for the pending fetch and keep its checksums for Save.</summary>
    private void CheckFetchResult(SendSession send)
    {
        // Nothing to do with no fetch pending, or once this fetch's checksums are already held.
        if (_fetch is null || _hostHashes is not null) return;
        string resultPath = Path.Combine(send.InDir, "recv-" + _fetch.Id + ".json");
        if (!File.Exists(resultPath)) return;
        byte[] bytes;
        try
        {
            // FileShare.ReadWrite allows opening while the host may still have the report open for
            // writing.
            using var stream = new FileStream(resultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // One byte beyond the 256 KiB limit: a report of 262,145 bytes or more yields the
            // whole 262,145-byte buffer, while a smaller one is trimmed to its length, so the
            // length handed on shows whether the limit was exceeded.
            var buffer = new byte[256 * 1024 + 1];
            int read = 0, n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            bytes = read > 256 * 1024 ? buffer : buffer[..read];
        }
        catch (IOException) { return; }
        var result = FetchResultParser.Parse(bytes, _fetch);
        // The host may still be writing the file: try again on the next tick.
        if (result.Problem is not null && result.Items.Count == 0 && result.Problem.Contains("could not be read")) return;
        // From here _hostHashes is non-null, so this fetch's report is not read again.
        _hostHashes = FetchResultParser.HostHashes(result);
        // Both "copied" and "folder" count as copied; any other status is listed by name in the
        // "Not copied" part, up to five.
        static bool Copied(FetchItem i) => i.Status is "copied" or "folder";
        int copied = result.Items.Count(Copied);
        var notCopied = result.Items.Where(i => !Copied(i)).Select(i => i.Name + " (" + i.Status + ")").ToList();
        // When the parser reports a problem, it replaces the copy summary in both the help line
        // and the status line.
        FetchHelp.Text = result.Problem
            ?? $"The host copied {copied} of {_fetch.HostPaths.Count} item(s). They are in the list above; Save checks each file against the host's own checksum."
               + (notCopied.Count > 0 ? " Not copied: " + string.Join(", ", notCopied.Take(5)) + "." : "");
        StatusText.Text = result.Problem ?? $"The host copied {copied} item(s). Pick them in the Receive list and press Save.";
        AppLog.Info($"Fetch {_fetch.Id} for {_session.Host}: {copied} copied, {notCopied.Count} not copied.");
    }

    // --- send: put files on the host ---

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file-list data gets the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDropFiles(object sender, DragEventArgs e)
    {
        // Anything that is not a file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
        foreach (string path in dropped) AddSource(path);
        UpdateSummary();
        StatusText.Text = $"{dropped.Length} item(s) added.";
    }

    private void UpdateSummary() => Summary.Text = _sources.Count == 0
        ? "Nothing chosen yet. Add files, or drag them onto this window."
        : $"{_sources.Count} item(s) chosen.";

    private void AddSource(string path)
    {
        // Paths differing only in case count as the same, matching Windows paths.
        if (_sources.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
        _sources.Add(path);
        Sources.Items.Add(path);
        UpdateSummary();
    }

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Choose files to send" };
        if (dialog.ShowDialog(this) == true)
            foreach (string f in dialog.FileNames) AddSource(f);
    }

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder to send" };
        if (dialog.ShowDialog(this) == true) AddSource(dialog.FolderName);
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Copied to a list first, because removing from Items changes SelectedItems while it is
        // being enumerated.
        foreach (string p in Sources.SelectedItems.Cast<string>().ToList())
        {
            _sources.Remove(p);
            Sources.Items.Remove(p);
        }
        UpdateSummary();
    }

    private void OnCopy(object sender, RoutedEventArgs e) => CopyLine();

    private async void OnTypeOnHost(object sender, RoutedEventArgs e)
        => await TypeAsync(CommandBox.Text, TypeButton, "Type it on the host",
            "Typed on the host. A black window should open there and copy the files; this page updates by itself.");

    private async void OnPingType(object sender, RoutedEventArgs e)
        => await TypeAsync(PingBox.Text, PingType, "Type test line", "Typed on the host. Waiting for the green tick…");

    private async Task TypeAsync(string line, System.Windows.Controls.Button button, string idle, string done)
    {
        // HostKeys.For throws ArgumentException for a line it cannot turn into keystrokes; its
        // message goes to the status line.
        if (string.IsNullOrWhiteSpace(line)) return;
        IReadOnlyList<KeyStroke> keys;
        try { keys = HostKeys.For(line, true); }
        catch (ArgumentException ex) { StatusText.Text = ex.Message; return; }
        // Disabled while typing so the line cannot be typed twice; the finally block enables it
        // again even if typing throws.
        button.IsEnabled = false;
        button.Content = "Typing…";
        try
        {
            // A null result means the keys were typed; otherwise the text says what went wrong and
            // the button goes back to its idle caption.
            string? problem = await _session.TypeOnHostAsync(keys);
            StatusText.Text = problem ?? done;
            button.Content = problem is null ? "Typed ✓" : idle;
            AppLog.Info($"Typed host line on {_session.Host}: {(problem is null ? "ok" : problem)}");
        }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Put the host command line on this PC's clipboard; the button caption shows whether it worked.
    /// </summary>
    private bool CopyLine() => CopyBox(CommandBox, CopyButton, "Copy line");

    /// <summary>
    /// On failure the line is selected and focused so the user can press Ctrl+C by hand; the return
    /// value tells callers whether the clipboard holds it.
    /// </summary>
    private bool CopyBox(System.Windows.Controls.TextBox box, System.Windows.Controls.Button button, string idle)
    {
        if (ClipboardHelper.TrySetText(this, box.Text, out _))
        {
            button.Content = "Copied ✓";
            return true;
        }
        button.Content = idle;
        box.Focus();
        box.SelectAll();
        StatusText.Text = "The line could not be copied automatically. It is selected: press Ctrl+C, then paste it in the remote desktop.";
        return false;
    }

    /// <summary>A production-locked customer's hosts get no files; the refusal is audited.</summary>
    private bool Locked(string action)
    {
        var host = _session.Host;
        // Only hosts with a CustomerId can be locked; a host without one passes.
        if (host.CustomerId is { } customerId && S.Ws.Policy.IsProductionLocked(customerId))
        {
            StatusText.Text = "This customer is production-locked: sending files to its hosts is refused. Unlock it first.";
            // The refusal is audited under the action name passed in, so clipboard and stage
            // refusals can be told apart.
            S.Ws.Audit.Append(new AuditEntry
            {
                Technician = S.Technician.Name, CustomerId = customerId, Hosts = host.ToString(),
                Action = action, Result = "Refused: production lock"
            });
            return true;
        }
        return false;
    }

    private void OnClipboard(object sender, RoutedEventArgs e)
    {
        // Without clipboard redirection nothing is copied; the advice text explains why.
        if (!_session.ClipboardRedirected)
        {
            ClipResult.Text = SendAdvice.Clipboard(false);
            return;
        }
        if (_sources.Count == 0) { ClipResult.Text = "Add at least one file or folder first."; return; }
        if (Locked("transfer.clipboard")) return;
        // The plan separates paths that still exist from missing ones; CanCopy is false when
        // nothing is left to copy.
        var plan = ClipboardPlan.Create(_sources);
        if (!plan.CanCopy) { ClipResult.Text = "None of the chosen files exist any more."; return; }
        // A plan warning needs an explicit yes before the clipboard is touched.
        if (plan.Warning is not null && !Dialogs.YesNo(plan.Warning + "\n\nCopy them to the clipboard anyway?", "Send files")) return;

        try
        {
            // SetFileDropList takes a StringCollection, which puts the paths on the clipboard as a
            // file-drop list.
            var data = new System.Collections.Specialized.StringCollection();
            data.AddRange(plan.Paths.ToArray());
            Clipboard.SetFileDropList(data);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            ClipResult.Text = "The clipboard is busy. Try again in a moment.";
            return;
        }
        // Audited only after the clipboard accepted the files; the result notes that nothing is
        // checked on the host.
        S.Ws.Audit.Append(new AuditEntry
        {
            Technician = S.Technician.Name,
            CustomerId = _session.Host.CustomerId, Hosts = _session.Host.ToString(),
            Action = "transfer.clipboard",
            Parameters = $"route=RDP clipboard; files={plan.FileCount}; bytes={plan.TotalBytes}",
            Result = "Placed on this PC's clipboard (not checked on the host)"
        });
        ClipResult.Text = $"Copied {plan.FileCount} file(s), {plan.TotalBytes / (1024.0 * 1024):0.#} MB. Now click inside the remote desktop, open File Explorer at the folder you want and press Ctrl+V."
                        + (plan.Missing.Count > 0 ? $" Not found, skipped: {plan.Missing.Count}." : "");
        StatusText.Text = "Waiting for you to paste in the remote File Explorer.";
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Copy through the staging disk, so ZENLAVIA can checksum every file on both sides
    /// instead of trusting a clipboard it cannot see.
    /// </summary>
    private async void OnStage(object sender, RoutedEventArgs e)
    {
        var send = _session.Send;
        if (send is null)
        {
            StatusText.Text = "This session has no drop drive. Turn on 'Allow sending files' for the host and reconnect.";
            return;
        }
        if (_sources.Count == 0) { StatusText.Text = "Add at least one file or folder."; return; }
        var host = _session.Host;
        if (Locked("transfer.stage")) return;

        // State from the previous transfer is cleared. _poll stops and _manifest is nulled so no
        // tick reads an old result while new copies are staged.
        StageButton.IsEnabled = false;
        RunPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        CopyButton.Content = "Copy line";
        _poll.Stop();
        _manifest = null;
        _cts ??= new CancellationTokenSource();
        StageProgressPanel.Visibility = Visibility.Visible;
        StageBar.Value = 0;
        StageText.Text = "Starting…";
        var progress = new Progress<StageProgress>(p =>
        {
            StageBar.Value = p.Percent;
            StageText.Text = $"Preparing copies: {p.FilesDone} file(s) done, {p.Percent:0}% ({p.BytesDone / (1024.0 * 1024):0.#} of {p.BytesTotal / (1024.0 * 1024):0.#} MB)";
        });

        try
        {
            StatusText.Text = "Preparing copies… (large files take a while)";
            // Removes earlier staged copies and the old result file, so a stale result cannot be
            // taken as this transfer's.
            ClearStage(send);
            // A fresh twelve-hex-digit id for each staging run.
            string transferId = Guid.NewGuid().ToString("N")[..12];
            var manifest = await DropStaging.StageAsync(transferId, _sources, send.OutDir,
                Target.Text.Trim(), Overwrite.IsChecked == true, _cts.Token, progress: progress);
            string script = ReceiveScript.Generate(manifest, send.Letter);
            // Written as ASCII, the same encoding that is hashed below, so the fingerprint matches
            // the bytes on the drive.
            await File.WriteAllTextAsync(send.ScriptPath, script, System.Text.Encoding.ASCII);

            // Fingerprint of the script as written, for the audit log and the status line.
            string scriptHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.ASCII.GetBytes(script)));

            // Byte total of staged files only; refused names are not in Files.
            long bytes = manifest.Files.Sum(f => f.Size);
            S.Ws.Audit.Append(new AuditEntry
            {
                Technician = S.Technician.Name,
                CustomerId = host.CustomerId, Hosts = host.ToString(),
                Action = "transfer.stage",
                Parameters = $"route=RDP drop; files={manifest.Files.Count}; bytes={bytes}; target={manifest.TargetFolder}; overwrite={manifest.Overwrite}; manifest={manifest.Hash()}; script={scriptHash}",
                Result = manifest.Refused.Count == 0 ? "OK" : $"OK; refused {manifest.Refused.Count} name(s)"
            });

            // Result and rate state is reset only after staging and the audit succeed, just before
            // polling starts.
            _manifest = manifest;
            _resultHandled = false;
            _badTicks = 0;
            // A default _rateAt makes ShowHostProgress take a new first sample.
            _rateAt = default;
            _rate = null;
            ScriptBox.Text = script;
            CommandBox.Text = send.HostCommand;
            StageBar.Value = 100;
            StageText.Text = $"Prepared {manifest.Files.Count} file(s), {bytes / (1024.0 * 1024):0.#} MB.";
            CopyLine(); // park the ready-made line on the clipboard straight away
            TypeButton.Content = "Type it on the host";
            RunHelp.Text =
                "Click inside the remote desktop and press Win+R: the Run box opens on the host. " +
                "Then press Type it on the host; ZENLAVIA types the line there and presses Enter (no clipboard needed). A black window copies and checks the files, then says done. Copy line still works where pasting into the host works.";
            RunPanel.Visibility = Visibility.Visible;
            // Shows the first 12 hex digits of the script hash, up to three renames and up to five
            // refused names.
            StatusText.Text = $"Ready. Fingerprint of the script (first 12): {scriptHash[..12]}." +
                (manifest.Renamed is { Count: > 0 } r ? $" Sent under safe names: {string.Join("; ", r.Take(3))}{(r.Count > 3 ? "…" : "")}." : "") +
                (manifest.Refused.Count > 0 ? $" Not sent (unsafe names or links): {string.Join(", ", manifest.Refused.Take(5))}{(manifest.Refused.Count > 5 ? "…" : "")}." : "") +
                " Waiting for the host to run the line; this page updates by itself.";
            _poll.Start();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or OperationCanceledException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText.Text = Redactor.Redact(ex.Message);
        }
        finally
        {
            StageButton.IsEnabled = true;
            // After success the progress panel stays up beside the run panel; after a failure it
            // is hidden.
            if (RunPanel.Visibility != Visibility.Visible) StageProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Deletes and recreates the staging folder, and deletes the old result file. IOException is
    /// ignored so staging can still go ahead.
    /// </summary>
    private static void ClearStage(SendSession send)
    {
        try
        {
            if (Directory.Exists(send.OutDir)) { Directory.Delete(send.OutDir, true); Directory.CreateDirectory(send.OutDir); }
        }
        catch (IOException) { }
        try { if (File.Exists(send.ResultPath)) File.Delete(send.ResultPath); } catch (IOException) { }
    }

    /// <summary>
    /// A timer tick has no caller to catch errors, so every exception is caught and counted here.
    /// At the fifth in a row since staging, polling stops.
    /// </summary>
    private void SafeCheck()
    {
        try { CheckResult(); }
        catch (Exception ex)
        {
            AppLog.Warn("Result check: " + ex.Message);
            if (++_badTicks >= 5)
            {
                _poll.Stop();
                StatusText.Text = "The result file from the host could not be read. Close this window and prepare the transfer again.";
            }
        }
    }

    private void ShowHostProgress(SendSession send)
    {
        if (_manifest is null) return;
        // The host's robocopy log in the in folder; while it is missing, only the started.txt
        // marker can be reported.
        string logPath = Path.Combine(send.InDir, "robocopy.log");
        string text;
        try
        {
            if (!File.Exists(logPath))
            {
                // started.txt: the host script is running but robocopy has not written its log yet.
                if (File.Exists(Path.Combine(send.InDir, "started.txt")))
                    StatusText.Text = "The host script has started and can see the drop drive. Waiting for the first file.";
                return;
            }
            // ReadWrite and Delete sharing let the host keep writing, or remove, the log while it
            // is being read.
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The whole log is read: HostProgress keeps only the tail's percentages, but every
                // file named before the tail has finished and must still count.
                int n = (int)stream.Length;
                stream.Seek(-n, SeekOrigin.End);
                var buffer = new byte[n];
                int read = 0, more;
                while (read < n && (more = stream.Read(buffer, read, n - read)) > 0) read += more;
                text = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
            }
        }
        catch (IOException) { return; }
        // Progress is measured against the manifest's files and sizes.
        var progress = HostProgress.Parse(text, _manifest);
        var now = DateTime.UtcNow;
        // Rate example: a first sample of 10 MB, then 30 MB seen 4 s later, passes 10 MB, 30 MB
        // and 4 s to HostProgress.Rate. If Rate returns null, the previous rate is kept.
        if (_rateAt == default) { _rateAt = now; _rateBytes = progress.BytesDone; }
        else if (now - _rateAt >= TimeSpan.FromSeconds(4))
        {
            _rate = HostProgress.Rate(_rateBytes, progress.BytesDone, now - _rateAt) ?? _rate;
            _rateAt = now;
            _rateBytes = progress.BytesDone;
        }
        StatusText.Text = HostProgress.Describe(progress, _rate);
    }

    private void CheckResult()
    {
        var send = _session.Send;
        if (send is null || _manifest is null || _resultHandled) return;
        // With no result file yet, the tick shows host progress from the log instead.
        if (!File.Exists(send.ResultPath)) { ShowHostProgress(send); return; }
        byte[] bytes;
        try
        {
            using var stream = new FileStream(send.ResultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Same one-byte-over pattern as the fetch report, with a 1 MiB limit.
            var buffer = new byte[(1 << 20) + 1];
            int read = 0, n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            bytes = read > 1 << 20 ? buffer : buffer[..read];
        }
        catch (IOException) { return; }
        // A result still being written is not parsed; the next tick tries again.
        if (!ResultParser.LooksComplete(bytes))
        {
            StatusText.Text = "The host is checking the files (SHA-256) and writing the result…";
            return;
        }
        var result = ResultParser.Parse(bytes, _manifest);
        // Marked as handled and polling stopped before the audit, so this result is recorded once.
        _resultHandled = true;
        _poll.Stop();
        int verified = result.Files.Count(f => f.Verified);
        S.Ws.Audit.Append(new AuditEntry
        {
            Technician = S.Technician.Name,
            CustomerId = _session.Host.CustomerId, Hosts = _session.Host.ToString(),
            Action = "transfer.result",
            Parameters = $"files={_manifest.Files.Count}; verified={verified}; manifest={_manifest.Hash()}",
            Result = result.AllVerified ? "Host reported every file matching (checksums computed on the host)" : "Failed or incomplete"
        });
        // The report compares the manifest against what the host said it verified.
        ShowReport(SendReport.From(_manifest, result));
    }

    private void ShowReport(SendReport report)
    {
        ResultHead.Text = (report.Intact ? "✔ " : "✖ ") + report.Headline;
        ResultDetail.Text = string.Join("\n", report.Details);
        ResultPanel.Background = (Brush)FindResource(report.Intact ? "SuccessSoft" : "DangerSoft");
        ResultHead.Foreground = (Brush)FindResource(report.Intact ? "Success" : "Danger");
        ResultPanel.Visibility = Visibility.Visible;
        // Hides the run instructions, since the transfer they describe is finished.
        RunPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = report.Intact ? "Done: the files arrived intact." : "Not everything arrived. See the details above.";
    }
}
