/*
 * Drives a recordings page. It fills a customer filter and reloads the recording list whenever the
 * search text or the filter changes. Selecting a recording loads its timeline markers and points
 * the media source at its file. The view supplies Seek and Position delegates, so choosing a
 * marker jumps playback and a new note is stamped at the current position. Commands add
 * annotations with an audit entry, delete through an approval gate, apply retention, export a CSV
 * report and reveal the file in Explorer.
 */
using System.Collections.ObjectModel;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

[Page("Recordings", "\uE714", 100)]
public sealed partial class RecordingsViewModel : PageViewModel
{
    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private Choice? _customerFilter;

    [ObservableProperty]
    private RecordingRecord? _selected;

    [ObservableProperty]
    private Uri? _mediaSource;

    [ObservableProperty]
    private RecordingMarker? _selectedMarker;

    public ObservableCollection<RecordingRecord> Recordings { get; } = new();
    public ObservableCollection<RecordingMarker> Markers { get; } = new();
    public ObservableCollection<Choice> CustomerChoices { get; } = new();

    /// <summary>Set by the view to the player's seek action.</summary>
    public Action<TimeSpan>? Seek { get; set; }
    /// <summary>Set by the view to the player's current position.</summary>
    public Func<TimeSpan>? Position { get; set; }

    public override Task OnActivatedAsync()
    {
        CustomerChoices.Clear();
        // This null-id entry comes first, so choosing "All customers" passes a null customer id to
        // the queries.
        CustomerChoices.Add(new Choice(null, "All customers"));
        foreach (var c in S.Customers.Customers()) CustomerChoices.Add(new Choice(c.Id, c.Name));
        Load();
        return Task.CompletedTask;
    }

    private void Load()
    {
        var keep = Selected?.Id;
        Recordings.Clear();
        foreach (var r in S.Recordings.Library(Search, CustomerFilter?.Id)) Recordings.Add(r);
        Selected = Recordings.FirstOrDefault(r => r.Id == keep);
        Status = $"{Recordings.Count} recording(s). Search covers host names, notes and timeline annotations.";
    }

    partial void OnSearchChanged(string value) => Load();
    partial void OnCustomerFilterChanged(Choice? value) => Load();

    partial void OnSelectedChanged(RecordingRecord? value)
    {
        Markers.Clear();
        // Markers and source are reset first, so a null selection or a missing file leaves nothing
        // stale in the player.
        MediaSource = null;
        if (value is null) return;
        foreach (var m in S.Recordings.Markers(value.Id)) Markers.Add(m);
        if (File.Exists(value.Path))
            MediaSource = new Uri(value.Path);
        else
        {
            Status = "The recording file is missing (deleted or still being encoded).";
            StatusIsError = true;
        }
    }

    partial void OnSelectedMarkerChanged(RecordingMarker? value)
    {
        // OffsetMs is in milliseconds, so 90000 seeks to 1:30; if no view has set Seek, nothing
        // happens.
        if (value is not null) Seek?.Invoke(TimeSpan.FromMilliseconds(value.OffsetMs));
    }

    [RelayCommand]
    private void AddNote()
    {
        if (Selected is null) return;
        // Without a Position delegate the note is pinned at zero.
        var pos = Position?.Invoke() ?? TimeSpan.Zero;
        var note = Dialogs.Prompt("Annotation", $"Note at {pos:hh\\:mm\\:ss}:");
        if (string.IsNullOrWhiteSpace(note)) return;
        S.Recordings.AddNote(Selected, (long)pos.TotalMilliseconds, note);
        S.Ws.Audit.Append(new AuditEntry
        {
            Technician = S.Technician.Name,
            CustomerId = Selected.CustomerId,
            Hosts = Selected.HostName,
            Action = "rec.annotate",
            Result = "OK",
        });
        // Rerunning the selection handler reloads markers so the new note appears, and it also
        // resets the media source.
        OnSelectedChanged(Selected); // refresh markers
    }

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        if (Selected is not { } r) return;
        // The delete lambda runs only if the gate lets this Disruptive action proceed, and Load
        // follows only when Report returns true.
        var outcome = await S.Ws.Gate.RunAsync(new ActionRequest(
            "rec.delete", $"Delete recording of {r.HostName} from {Time.FromMs(r.StartMs).ToLocalTime():g}",
            DangerLevel.Disruptive,
            new[] { new ActionTarget(r.HostId, r.HostName, r.CustomerId) }),
            _ =>
            {
                MediaSource = null; // release the file before deleting
                if (File.Exists(r.Path)) File.Delete(r.Path);
                S.Ws.Repo!.Delete<RecordingRecord>(r.Id);
                return Task.FromResult(true);
            });
        if (Report(outcome, "Recording deleted.")) Load();
    });

    [RelayCommand]
    private void ApplyRetention()
    {
        // Load refreshes the list, and the status set afterwards replaces the count message Load
        // writes.
        var removed = S.Recordings.ApplyRetention();
        Load();
        Status = $"Retention applied: {removed} recording(s) removed.";
    }

    [RelayCommand]
    private void ExportReport()
    {
        var path = Dialogs.SaveFile("session-activity.csv", "CSV|*.csv");
        if (path is null) return;
        // The report is scoped by the customer filter only, not by the search text.
        File.WriteAllText(path, S.Recordings.ActivityReportCsv(CustomerFilter?.Id));
        Status = "Report saved to " + path;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The "/select," switch makes Explorer highlight the file, and the quotes keep paths with
        // spaces intact.
        if (Selected is not null && File.Exists(Selected.Path))
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + Selected.Path + "\"");
    }
}
