/*
 * Backs a page that keeps a library of saved scripts, lets the user pick target hosts, runs the
 * selected script on them and shows per-host output and past runs. Library and history are fetched
 * on a worker thread through Task.Run inside RunAsync, then copied into observable collections,
 * and the previous item is selected again by id. The editor is a set of Edit* properties copied
 * from the selected command; _editingNew and _editedId decide when a selection change may
 * overwrite them. Targets are rebuilt from S.State.Hosts, and host status events fill result rows
 * only while a run is in progress. OnStateChanged does nothing until OnActivatedAsync has set
 * _active.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Threading;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Application = System.Windows.Application;

namespace Zenlavia.App.ViewModels;

[Page("Command Centre", "\uE756", 40)]
public sealed partial class CommandCentreViewModel : PageViewModel
{
    /// <summary>
    /// Set by OnActivatedAsync and cleared by Deactivate; OnStateChanged ignores host-selection
    /// changes while it is false.
    /// </summary>
    private bool _active;
    /// <summary>
    /// True only around the awaited S.Commands.RunAsync call in ExecuteAsync; OnHostStatus drops
    /// status updates that arrive outside that window.
    /// </summary>
    private bool _running;
    /// <summary>
    /// True while the editor holds a new or duplicated command with no stored id; Save then ignores
    /// SelectedCommand, library reloads do not select anything again, and IsBuiltInSelected reports
    /// false.
    /// </summary>
    private bool _editingNew;
    /// <summary>The id of the saved command under Edit, so a library reload that selects it again keeps the unsaved edits.</summary>
    private long _editedId;

    public CommandCentreViewModel()
    {
        LibraryView = CollectionViewSource.GetDefaultView(Library);
        LibraryView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SavedCommand.Collection)));
        TargetsView = CollectionViewSource.GetDefaultView(Targets);
        // A blank or whitespace filter shows every host; otherwise the trimmed filter is
        // lower-cased and searched in SearchText with an ordinal comparison, so "Web" finds an
        // item only if its SearchText contains "web".
        TargetsView.Filter = o =>
            o is TargetItem t &&
            (TargetFilter.Trim().Length == 0 ||
             t.View.SearchText.Contains(TargetFilter.Trim().ToLowerInvariant(), StringComparison.Ordinal));

        // Host status events are handed to OnHostStatus, which moves the work onto the UI
        // dispatcher.
        S.Commands.HostStatusChanged += OnHostStatus;
        S.State.PropertyChanged += OnStateChanged;
    }

    public override Task OnActivatedAsync()
    {
        // Set before anything else so that host-selection changes are followed from now on.
        _active = true;
        // Targets are rebuilt synchronously; the app's current host is ticked only when nothing
        // was already selected.
        RebuildTargets(selectCurrentIfNone: true);
        return RunAsync(async () =>
        {
            // The library loads before the history, one after the other, inside the same busy
            // operation.
            await ReloadLibraryAsync();
            await ReloadHistoryAsync();
        });
    }

    public void Deactivate() => _active = false;

    // ---------------- Library ----------------

    public ObservableCollection<SavedCommand> Library { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Each change of search text reloads the library from the service; ReloadLibraryAsync keeps
    /// the current selection by id when it is still in the results.
    /// </summary>
    partial void OnSearchTextChanged(string value) =>
        RunAsync(() => ReloadLibraryAsync());

    public ICollectionView LibraryView { get; }

    [ObservableProperty]
    private SavedCommand? _selectedCommand;

    /// <summary>
    /// Only these two levels are offered, which is why LoadEditor raises any lower stored level to
    /// Change.
    /// </summary>
    public DangerLevel[] DangerChoices { get; } = { DangerLevel.Change, DangerLevel.Disruptive };

    [ObservableProperty]
    private bool _isEditing;

    public bool EditorReadOnly => !IsEditing;

    [ObservableProperty]
    private string _editName = "";

    [ObservableProperty]
    private string _editCollection = "General";

    [ObservableProperty]
    private string _editDescription = "";

    [ObservableProperty]
    private DangerLevel _editDanger = DangerLevel.Change;

    [ObservableProperty]
    private string _editScriptPs = "";

    [ObservableProperty]
    private string _editScriptSh = "";

    [ObservableProperty]
    private string _editorTitle = "Select a command";

    public ObservableCollection<ParamRow> Parameters { get; } = new();

    public bool IsBuiltInSelected => (SelectedCommand?.BuiltIn ?? false) && !_editingNew;

    partial void OnSelectedCommandChanged(SavedCommand? value)
    {
        OnPropertyChanged(nameof(IsBuiltInSelected));
        // A search reload selects the command under edit again as a fresh copy; its editor stays.
        if (value is null || (IsEditing && !_editingNew && value.Id == _editedId)) return;
        _editingNew = false;
        IsEditing = false;
        LoadEditor(value);
        EditorTitle = value.BuiltIn ? value.Name + " (built-in, read-only)" : value.Name;
        // Parsing is started without awaiting; LoadParametersAsync catches its own exceptions.
        _ = LoadParametersAsync(value.ScriptPs);
    }

    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(EditorReadOnly));

    private void LoadEditor(SavedCommand c)
    {
        EditName = c.Name;
        EditCollection = c.Collection;
        EditDescription = c.Description;
        // The editor only offers Change and Disruptive, so any lower level is raised to Change
        // for display; saving then stores it as Change.
        EditDanger = c.Danger >= DangerLevel.Change ? c.Danger : DangerLevel.Change;
        EditScriptPs = c.ScriptPs;
        EditScriptSh = c.ScriptSh;
    }

    private async Task LoadParametersAsync(string script)
    {
        try
        {
            // The script is parsed on a worker thread, and the error output of Parse is discarded.
            var parsed = await Task.Run(() => ScriptParameters.Parse(script, out _).ToList());
            // Ignore if the selection changed while we parsed.
            if (SelectedCommand?.ScriptPs != script) return;
            Parameters.Clear();
            foreach (var p in parsed)
                Parameters.Add(new ParamRow
                {
                    Name = p.Name,
                    Type = p.Type,
                    Mandatory = p.Mandatory,
                    Value = CleanDefault(p.Default)
                });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not parse script parameters: " + ex.Message);
            // Rows from an earlier command are cleared so they cannot be sent with this one.
            Parameters.Clear();
        }
    }

    /// <summary>Turn a PowerShell default-value expression into a plain primary value.</summary>
    private static string CleanDefault(string? d)
    {
        // Worked values: "'abc'" gives "abc", "$TRUE" gives "True", "42" stays "42", and "'a"
        // stays as it is because its quotes do not match.
        if (string.IsNullOrWhiteSpace(d)) return "";
        d = d.Trim();
        // $null -> nothing (meaning "use the script's own default").
        if (d.Equals("$null", StringComparison.OrdinalIgnoreCase)) return "";
        if (d.Equals("$true", StringComparison.OrdinalIgnoreCase)) return "True";
        if (d.Equals("$false", StringComparison.OrdinalIgnoreCase)) return "False";
        // Strip matching quotes.
        if (d.Length >= 2 &&
            ((d[0] == '\'' && d[^1] == '\'') || (d[0] == '"' && d[^1] == '"')))
            return d[1..^1];
        return d;
    }

    [RelayCommand]
    private void StartNew()
    {
        // SelectedCommand is cleared after the flag is set, so a later library reload does not
        // select a stored command again and replace the blank editor.
        _editingNew = true;
        SelectedCommand = null;
        EditName = "";
        EditCollection = "General";
        EditDescription = "";
        EditDanger = DangerLevel.Change;
        // A new PowerShell script starts as an empty param block.
        EditScriptPs = "param()\r\n";
        EditScriptSh = "";
        Parameters.Clear();
        EditorTitle = "New command";
        IsEditing = true;
        // Raised here because SelectedCommand may already be null, in which case its change
        // handler does not run.
        OnPropertyChanged(nameof(IsBuiltInSelected));
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (SelectedCommand is not { } c) { Status = "Select a command to duplicate."; StatusIsError = true; return; }
        _editingNew = true;
        SelectedCommand = null;
        // The fields are copied from c before the selection is cleared, and the danger level is
        // normalised as in LoadEditor.
        LoadEditor(c);
        EditName = c.Name + " (copy)";
        EditorTitle = "New command (copy)";
        IsEditing = true;
        OnPropertyChanged(nameof(IsBuiltInSelected));
    }

    [RelayCommand]
    private void Edit()
    {
        if (SelectedCommand is not { } c) { Status = "Select a command to edit."; StatusIsError = true; return; }
        if (c.BuiltIn)
        {
            Status = "Built-in commands are read-only. Duplicate it to make an editable copy.";
            StatusIsError = true;
            return;
        }
        StatusIsError = false; Status = "";
        // Recorded so that a search reload, which selects a fresh object with the same id, keeps
        // the unsaved edits.
        _editedId = c.Id;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A new command's editor is blanked; for an existing command the stored values are
        // reloaded, which discards the edits.
        if (_editingNew)
        {
            _editingNew = false;
            EditorTitle = "Select a command";
            EditName = "";
            EditDescription = "";
            EditScriptPs = "";
            EditScriptSh = "";
        }
        else if (SelectedCommand != null)
        {
            LoadEditor(SelectedCommand);
        }
        OnPropertyChanged(nameof(IsBuiltInSelected));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (!IsEditing)
        {
            Status = "Nothing to save. Use New, Duplicate or Edit first."; StatusIsError = true; return;
        }
        // For a new command existing is null, so Id goes in as 0 and the id returned by Save is
        // used to select the result.
        var existing = _editingNew ? null : SelectedCommand;
        if (existing is { BuiltIn: true })
            throw new InvalidOperationException("Built-in commands are read-only. Duplicate it to edit.");
        if (string.IsNullOrWhiteSpace(EditName))
            throw new ArgumentException("Enter a name for the command.");

        var c = new SavedCommand
        {
            Id = existing?.Id ?? 0,
            CustomerId = existing?.CustomerId,   // keep a team command where it belongs
            Name = EditName.Trim(),
            Collection = string.IsNullOrWhiteSpace(EditCollection) ? "General" : EditCollection.Trim(),
            Description = EditDescription,
            ScriptPs = EditScriptPs,
            ScriptSh = EditScriptSh,
            Danger = EditDanger,
            BuiltIn = false
        };
        var id = await Task.Run(() => S.Commands.Save(c));
        // Both flags are cleared before the reload, so selecting the saved id reloads the editor
        // from the stored copy instead of being skipped by the guard in OnSelectedCommandChanged.
        _editingNew = false;
        IsEditing = false;
        await ReloadLibraryAsync(id);
        Status = "Saved \"" + c.Name + "\".";
    });

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        var c = SelectedCommand;
        if (c is null) { Status = "Select a command to delete."; StatusIsError = true; return; }
        if (c.BuiltIn)
            throw new InvalidOperationException("Built-in commands cannot be deleted. Duplicate it to make your own copy.");
        // Answering No returns without changing the status.
        if (!Dialogs.YesNo("Delete the command \"" + c.Name + "\"?", "Delete command")) return;
        await Task.Run(() => S.Commands.Delete(c));
        // The selection and editor are cleared before the reload, so nothing is selected
        // afterwards.
        SelectedCommand = null;
        Parameters.Clear();
        EditName = ""; EditDescription = ""; EditScriptPs = ""; EditScriptSh = "";
        EditorTitle = "Select a command";
        await ReloadLibraryAsync();
        Status = "Deleted \"" + c.Name + "\".";
    });

    partial void OnSelectedRunChanged(CommandRun? value)
    {
        HistoryResults.Clear();
        SelectedHistoryResult = null;
        if (value is null) return;
        RunAsync(async () =>
        {
            // Loads the per-host results of the newly selected run on a worker thread.
            var results = await Task.Run(() => S.Commands.Results(value.Id));
            // Ignore if the selection moved on while we loaded.
            if (SelectedRun?.Id != value.Id) return;
            foreach (var r in results) HistoryResults.Add(r);
            // The first failed result is shown if there is one, otherwise the first result.
            SelectedHistoryResult = HistoryResults.FirstOrDefault(r => !r.Ok) ?? HistoryResults.FirstOrDefault();
        });
    }

    /// <summary>Load library, selecting a given id if present.</summary>
    private async Task ReloadLibraryAsync(long? selectId = null)
    {
        // An explicit id wins, otherwise the current selection's id, unless a new command is being
        // edited; for example, after Save returns 17, command 17 is selected if it matches the
        // search, or the selection becomes null if it does not.
        var keep = selectId ?? (_editingNew ? null : SelectedCommand?.Id);
        var list = await Task.Run(() => S.Commands.Library(SearchText));
        Library.Clear();
        foreach (var c in list) Library.Add(c);
        // With no id to keep, SelectedCommand is left pointing at an object that may no longer be
        // in Library.
        if (keep is { } id)
            SelectedCommand = Library.FirstOrDefault(c => c.Id == id);
    }

    [RelayCommand]
    private Task ExportAsync(string format) => RunAsync(async () =>
    {
        if (SelectedRun is not { } run) { Status = "Select a run in the history first."; StatusIsError = true; return; }
        // A null format becomes csv; an unknown one such as "xml" keeps its extension and is
        // passed to Export as is, but gets the CSV filter.
        var ext = (format ?? "csv").ToLowerInvariant();
        // Every character that is not a letter or digit becomes a dash, so "Restart IIS" and run
        // 42 suggest the file name "Restart-IIS-run42.csv".
        var nice = new string(run.CommandName.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        var filter = ext switch
        {
            "json" => "JSON files (*.json)|*.json",
            "txt" => "Text files (*.txt)|*.txt",
            _ => "CSV files (*.csv)|*.csv"
        };
        var path = Dialogs.SaveFile($"{nice}-run{run.Id}.{ext}", filter);
        if (path is null) return;
        // Exports the results already loaded for the selected run rather than fetching them again.
        var results = HistoryResults.ToList();
        var contents = CommandCentreService.Export(run, results, ext);
        await File.WriteAllTextAsync(path, contents);
        Status = $"Exported {results.Count} results to {path}.";
    });

    // ---------------- Targets ----------------

    public ObservableCollection<TargetItem> Targets { get; } = new();

    [ObservableProperty]
    private string _targetFilter = "";

    partial void OnTargetFilterChanged(string value) => TargetsView.Refresh();

    public ICollectionView TargetsView { get; }

    [ObservableProperty]
    private string _targetSummary = "";

    private void RebuildTargets(bool selectCurrentIfNone)
    {
        // Ticked hosts are remembered by id so the selection survives the rebuild; handlers on the
        // old items are detached so they no longer update the summary.
        var keep = Targets.Where(t => t.IsSelected).Select(t => t.Host.Id).ToHashSet();
        foreach (var old in Targets) old.PropertyChanged -= OnTargetChanged;
        Targets.Clear();
        foreach (var h in S.State.Hosts)
        {
            var t = new TargetItem(h) { IsSelected = keep.Contains(h.Host.Id) };
            t.PropertyChanged += OnTargetChanged;
            Targets.Add(t);
        }
        // The current host is ticked only if no remembered id matched any host.
        if (selectCurrentIfNone && !Targets.Any(t => t.IsSelected))
            foreach (var t in Targets.Where(t => t.Host.Id == S.State.CurrentHost.Id))
                t.IsSelected = true;
        UpdateTargetSummary();
    }

    private void OnTargetChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TargetItem.IsSelected)) UpdateTargetSummary();
    }

    private void UpdateTargetSummary() =>
        TargetSummary = $"{Targets.Count(t => t.IsSelected)} of {Targets.Count} hosts selected";

    [RelayCommand]
    private void SelectAllVisible()
    {
        // Goes through the filtered view, so only hosts that pass the current filter are ticked.
        foreach (var v in TargetsView.Cast<object>().OfType<TargetItem>())
            v.IsSelected = true;
    }

    [RelayCommand]
    private void ClearTargets()
    {
        foreach (var t in Targets) t.IsSelected = false;
    }

    [RelayCommand]
    private void RefreshTargets() => RebuildTargets(selectCurrentIfNone: true);

    // Only when activated, and only follow changes after the user first
    // navigates here — so initial startup does no work.
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_active || e.PropertyName != nameof(AppState.SelectedHost)) return;
        // Replaces the whole selection with just the app's current host.
        foreach (var t in Targets) t.IsSelected = t.Host.Id == S.State.CurrentHost.Id;
    }

    // ---------------- Execution ----------------

    public ObservableCollection<RunResultRow> Results { get; } = new();

    [ObservableProperty]
    private RunResultRow? _selectedResult;

    [ObservableProperty]
    private int _selectedTab;

    private void OnHostStatus(ManagedHost h, string status)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!_running) return;
            // A row matches only when both the id and the display text equal the host's; a host
            // whose ToString differs from the row's HostName is not updated.
            var row = Results.FirstOrDefault(r => r.Host.Id == h.Id && r.HostName == h.ToString());
            if (row != null) row.Status = status;
        });
    }

    /// <summary>
    /// Values are trimmed; a blank optional parameter is left out so the script's default applies,
    /// and a blank mandatory one stops the run with an error.
    /// </summary>
    private Dictionary<string, object?>? BuildParameters()
    {
        var d = new Dictionary<string, object?>();
        foreach (var r in Parameters)
        {
            var v = (r.Value ?? "").Trim();
            if (v.Length == 0)
            {
                if (r.Mandatory)
                    throw new ArgumentException($"Parameter '{r.Name}' is required.");
                continue; // leave it to the script default
            }
            // Worked values: Int32 "42" becomes long 42, Boolean "true" becomes true and "yes"
            // throws, and String[] "a, b,,c" becomes ["a","b","c"]; any other type is passed as
            // the trimmed text.
            d[r.Name] = r.Type switch
            {
                "Int32" or "Int64" or "Int16" or "Byte" or "UInt32" or "UInt64" =>
                    long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                        ? n
                        : throw new ArgumentException($"Parameter '{r.Name}' must be a whole number."),
                "Boolean" or "SwitchParameter" =>
                    bool.TryParse(v, out var b)
                        ? b
                        : throw new ArgumentException($"Parameter '{r.Name}' must be True or False."),
                _ when r.Type.EndsWith("[]", StringComparison.Ordinal) =>
                    v.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                _ => v
            };
        }
        // Returns null rather than an empty dictionary when no values were given.
        return d.Count == 0 ? null : d;
    }

    [RelayCommand]
    private Task ExecuteAsync() => RunAsync(async () =>
    {
        var cmd = SelectedCommand;
        if (cmd is null) { Status = "Select a command to run."; StatusIsError = true; return; }
        var hosts = Targets.Where(t => t.IsSelected).Select(t => t.Host).ToList();
        if (hosts.Count == 0) { Status = "Select at least one target host."; StatusIsError = true; return; }
        // Built before the result rows are cleared, so a parameter error leaves the previous
        // results on screen.
        var parameters = BuildParameters();

        Results.Clear();
        SelectedResult = null;
        // One pending row per host is added up front so that status events have a row to update.
        foreach (var h in hosts) Results.Add(new RunResultRow(h));
        SelectedTab = 0;

        _running = true;
        try
        {
            // Only the first element of the returned tuple is used.
            var outcome = (await S.Commands.RunAsync(cmd, hosts, parameters)).Item1;
            if (outcome.Executed && outcome.Value is { } result)
            {
                foreach (var r in result.Results)
                {
                    // Rows are matched on both host id and display text, as in OnHostStatus.
                    var row = Results.FirstOrDefault(x => x.Host.Id == r.Host.Id && x.HostName == r.Host.ToString());
                    if (row != null)
                    {
                        row.Status = r.Result.Ok ? "Succeeded" : "Failed";
                        row.Output = r.Result.DisplayText;
                        row.Error = r.Result.StdErr;
                        row.Duration = DurationConverter.Format(r.Result.Duration);
                    }
                }
                Report(outcome, result.AuditSummary);
                if (result.Failed > 0) StatusIsError = true;
                // The first failed row is selected if there is one, otherwise the first row.
                SelectedResult = Results.FirstOrDefault(r => r.Status == "Failed") ?? Results.FirstOrDefault();
            }
            else
            {
                // When the command did not execute, the pending rows are removed and only the
                // outcome is reported.
                Results.Clear();
                Report(outcome);
            }
        }
        finally
        {
            _running = false;
        }

        // The run's status is saved and restored around the history reload, which can change
        // SelectedRun and start another busy operation, so the run's message stays visible.
        var msg = Status;
        var err = StatusIsError;
        await ReloadHistoryAsync();
        Status = msg;
        StatusIsError = err;
    }, busyText: "Running command...");

    // ---------------- Output & history ----------------

    public ObservableCollection<CommandRun> History { get; } = new();

    public ObservableCollection<CommandResult> HistoryResults { get; } = new();

    [ObservableProperty]
    private CommandRun? _selectedRun;

    [ObservableProperty]
    private CommandResult? _selectedHistoryResult;

    [RelayCommand]
    private Task RefreshHistoryAsync() => RunAsync(ReloadHistoryAsync);

    private async Task ReloadHistoryAsync()
    {
        // The selected run is found again by id after the list is replaced; if it is no longer
        // listed, the selection becomes null.
        var keep = SelectedRun?.Id;
        var list = await Task.Run(() => S.Commands.History(200));
        History.Clear();
        foreach (var r in list) History.Add(r);
        if (keep is { } id)
            SelectedRun = History.FirstOrDefault(r => r.Id == id);
    }
}
