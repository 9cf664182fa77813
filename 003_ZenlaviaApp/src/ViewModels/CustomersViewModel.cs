/*
 * Backs a customer management page: a searchable customer list, the selected customer's editable
 * settings, and its sites, groups, hosts, sessions, power operations, technicians, notes,
 * documents and templates. Selecting a customer copies its fields into the Edit properties and
 * starts LoadSelectedAsync, which reads every list in one background Snapshot and fills the
 * observable collections only if that customer is still selected. Commands run through RunAsync
 * and call services off the UI thread with Task.Run. Afterwards they reload either the selected
 * customer's lists or, when the customer list itself may have changed, everything through
 * ReloadEverythingAsync.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

/// <summary>Customer lifecycle: create, erase, rename, sites, groups,
/// technicians, notes, documents, templates and transfer.</summary>
[Page("Customers", "\uE716", 30)]
public sealed partial class CustomersViewModel : PageViewModel
{
    private bool _loading;
    /// <summary>
    /// Full customer list from the last ReloadCustomersAsync; ApplyFilter builds Customers from
    /// this cache, so searching never calls a service.
    /// </summary>
    private List<Customer> _all = new();

    /// <summary>
    /// Rebuilt in place by ApplyFilter rather than replaced, so bindings keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<Customer> Customers { get; } = new();
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Raised on each SelectedCustomer change through NotifyPropertyChangedFor on the backing field
    /// below.
    /// </summary>
    public bool HasCustomer => SelectedCustomer is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustomer))]
    private Customer? _selectedCustomer;

    [ObservableProperty] private CustomerOverview? _overview;
    [ObservableProperty] private string _techniciansText = "";
    /// <summary>
    /// Every RecordingPolicy value, offered as the choices for EditPolicy.
    /// </summary>
    public RecordingPolicy[] Policies { get; } = Enum.GetValues<RecordingPolicy>();

    // Edit fields.
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editCode = "";
    [ObservableProperty] private string _editNotes = "";
    [ObservableProperty] private bool _editLock;
    [ObservableProperty] private RecordingPolicy _editPolicy;
    [ObservableProperty] private bool _editNotice = true;
    /// <summary>
    /// Shown before any customer is selected; SaveSettingsAsync rejects values below 1.
    /// </summary>
    [ObservableProperty] private int _editRetention = 90;

    public ObservableCollection<Site> Sites { get; } = new();
    /// <summary>
    /// Sites with a leading placeholder of Id 0 meaning no site; group commands turn Id 0 into a
    /// null SiteId.
    /// </summary>
    public ObservableCollection<Site> SiteChoices { get; } = new();
    /// <summary>
    /// Each row pairs a HostGroup with its site's name, or "" when it has no site or the site is
    /// not in the loaded list.
    /// </summary>
    public ObservableCollection<GroupRow> Groups { get; } = new();
    [ObservableProperty] private Site? _selectedSite;

    [ObservableProperty] private GroupRow? _selectedGroup;
    /// <summary>
    /// Site used both for new groups and by SetGroupSiteAsync; selecting a group moves this to that
    /// group's site.
    /// </summary>
    [ObservableProperty] private Site? _groupSiteChoice;

    public ObservableCollection<HostView> Hosts { get; } = new();
    public ObservableCollection<SessionRecord> Sessions { get; } = new();
    public ObservableCollection<PowerOperation> PowerOps { get; } = new();

    public ObservableCollection<Technician> AllTechnicians { get; } = new();
    public ObservableCollection<Technician> AssignedTechnicians { get; } = new();
    [ObservableProperty] private Technician? _selectedTechnician;
    [ObservableProperty] private Technician? _selectedAssigned;

    public ObservableCollection<TechnicianActivity> Activity { get; } = new();
    /// <summary>
    /// Defaults to the last 30 days up to today; RunTechnicianReportAsync falls back to the same
    /// bounds when a date is cleared.
    /// </summary>
    [ObservableProperty] private DateTime? _reportFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _reportTo = DateTime.Today;

    public ObservableCollection<Note> Notes { get; } = new();
    [ObservableProperty] private Note? _selectedNote;
    [ObservableProperty] private string _noteTitle = "";
    [ObservableProperty] private string _noteBody = "";

    public ObservableCollection<CustomerDocument> Documents { get; } = new();
    [ObservableProperty] private CustomerDocument? _selectedDocument;
    [ObservableProperty] private string _docTitle = "";
    [ObservableProperty] private string _docBody = "";
    [ObservableProperty] private string _docAttachment = "";

    public ObservableCollection<OnboardingTemplate> Templates { get; } = new();
    [ObservableProperty] private OnboardingTemplate? _selectedTemplate;
    [ObservableProperty] private string _tplName = "";
    [ObservableProperty] private string _tplSites = "";
    [ObservableProperty] private string _tplGroups = "";
    [ObservableProperty] private string _tplFolders = "";
    [ObservableProperty] private string _tplNotes = "";

    /// <summary>
    /// Passed straight to ExportAsync when exporting the selected customer.
    /// </summary>
    [ObservableProperty] private bool _exportIncludeCredentials;

    /// <summary>
    /// Reloads the list on activation and reselects the current customer by id if it is still
    /// listed.
    /// </summary>
    public override Task OnActivatedAsync()
        => RunAsync(() => ReloadCustomersAsync(SelectedCustomer?.Id));

    /// <summary>
    /// Each change refilters the cached list; the selection survives only if that customer still
    /// matches the query.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter(SelectedCustomer?.Id);

    /// <summary>
    /// Clears the previous customer's lists before anything else, so they never appear under the
    /// new selection while loading runs. The load is started with a discard, so the handler returns
    /// at once and LoadSelectedAsync decides later whether its result still applies.
    /// </summary>
    partial void OnSelectedCustomerChanged(Customer? value)
    {
        if (_loading) return;
        ClearCustomerData();
        if (value is null) return;
        EditName = value.Name;
        EditCode = value.Code;
        EditNotes = value.Notes;
        EditLock = value.ProductionLock;
        // A customer with no policy shows Optional, and saving then stores Optional explicitly.
        EditPolicy = value.RecordingPolicy ?? RecordingPolicy.Optional;
        EditNotice = value.RecordingNotice;
        EditRetention = value.RetentionDays;
        _ = RunAsync(() => LoadSelectedAsync(value));
    }

    partial void OnSelectedGroupChanged(GroupRow? value)
    {
        if (value is null) return;
        // A group with no site has a null SiteId, mapped to 0 so it matches the "(no site)"
        // placeholder in SiteChoices.
        GroupSiteChoice = SiteChoices.FirstOrDefault(s => s.Id == (value.Group.SiteId ?? 0));
    }

    partial void OnSelectedNoteChanged(Note? value)
    {
        if (value is null) return;
        NoteTitle = value.Title;
        NoteBody = value.Body;
    }

    partial void OnSelectedDocumentChanged(CustomerDocument? value)
    {
        if (value is null) return;
        DocTitle = value.Title;
        DocBody = value.Body;
        // Only the file name is shown; the full path stays on the document for OpenAttachment.
        DocAttachment = value.AttachmentPath.Length > 0 ? Path.GetFileName(value.AttachmentPath) : "";
    }

    /// <summary>
    /// Turns the template's JSON into comma-separated text fields. A JSON null yields an empty
    /// spec; on malformed JSON the exception is swallowed, so TplName changes but the other fields
    /// keep their previous text.
    /// </summary>
    partial void OnSelectedTemplateChanged(OnboardingTemplate? value)
    {
        if (value is null) return;
        TplName = value.Name;
        try
        {
            var spec = JsonSerializer.Deserialize<OnboardingSpec>(value.Json) ?? new OnboardingSpec();
            TplSites = string.Join(", ", spec.Sites);
            TplGroups = string.Join(", ", spec.Groups);
            TplFolders = string.Join(", ", spec.Folders);
            TplNotes = spec.Notes;
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Search text and the customer list are left alone; Templates is cleared too and refilled by
    /// the next load.
    /// </summary>
    private void ClearCustomerData()
    {
        Overview = null;
        TechniciansText = "";
        Sites.Clear();
        SiteChoices.Clear();
        Groups.Clear();
        Hosts.Clear();
        Sessions.Clear();
        PowerOps.Clear();
        AllTechnicians.Clear();
        AssignedTechnicians.Clear();
        Activity.Clear();
        Notes.Clear();
        Documents.Clear();
        Templates.Clear();
        // The chained assignment sets all five editor fields to "".
        DocTitle = DocBody = DocAttachment = NoteTitle = NoteBody = "";
    }

    /// <summary>
    /// Example: a query of " ab " is trimmed to "ab" and keeps a customer named "Abbott" or coded
    /// "XAB1", ignoring case; an empty query keeps all. The last step selects the customer with
    /// keepId, or null when it is filtered out, which clears the per-customer data.
    /// </summary>
    private void ApplyFilter(long? keepId)
    {
        var q = SearchText.Trim();
        var shown = _all.Where(c => q.Length == 0
            || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || c.Code.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        Customers.Clear();
        foreach (var c in shown) Customers.Add(c);
        SelectedCustomer = shown.FirstOrDefault(c => c.Id == keepId);
    }

    private async Task ReloadCustomersAsync(long? selectId)
    {
        // Fetched off the UI thread; the cache is replaced before filtering so ApplyFilter sees
        // the new list.
        var all = await Task.Run(() => S.Customers.Customers());
        _all = all;
        ApplyFilter(selectId);
    }

    private async Task LoadSelectedAsync(Customer c)
    {
        // All eleven reads run in one background task so the UI is filled from a single consistent
        // result.
        var data = await Task.Run(() =>
        {
            var hosts = S.Library.Search(null, c.Id);
            return new Snapshot(
                S.Customers.Overview(c),
                S.Customers.Sites(c.Id), S.Customers.Groups(c.Id), hosts,
                S.Library.SessionHistory(c.Id, 500), S.Power.History(c.Id, 500),
                S.Customers.Technicians(), S.Customers.AssignedTechnicians(c.Id),
                S.Customers.Notes(c.Id), S.Customers.Documents(c.Id), S.Customers.Templates());
        });
        // Guards against stale loads: if A is selected, then B before A's load returns, A's result
        // finds B selected and is dropped.
        if (SelectedCustomer?.Id != c.Id) return;

        Overview = data.Overview;
        // The overview's technician names become one line, or "None assigned" when the list is
        // empty.
        TechniciansText = data.Overview.Technicians.Count == 0
            ? "None assigned" : string.Join(", ", data.Overview.Technicians);
        Fill(Sites, data.Sites);
        // The collection expression puts the placeholder first, ahead of the real sites.
        Fill(SiteChoices, [new Site { Id = 0, Name = "(no site)" }, .. data.Sites]);
        // Site names keyed by id for the group rows; ToDictionary throws if two sites share an Id.
        var siteNames = data.Sites.ToDictionary(s => s.Id, s => s.Name);
        // The selected group's id is taken before Groups is refilled with new row objects, then
        // used to reselect the matching row.
        var selGroupId = SelectedGroup?.Group.Id;
        Fill(Groups, data.Groups.Select(g => new GroupRow(g,
            g.SiteId is { } sid && siteNames.TryGetValue(sid, out var sn) ? sn : "")));
        SelectedGroup = Groups.FirstOrDefault(g => g.Group.Id == selGroupId);
        // Sets a default, the placeholder, only when no site is chosen yet.
        GroupSiteChoice ??= SiteChoices.FirstOrDefault();
        Fill(Hosts, data.Hosts);
        Fill(Sessions, data.Sessions);
        Fill(PowerOps, data.Power);
        Fill(AllTechnicians, data.AllTechs);
        Fill(AssignedTechnicians, data.Assigned);
        Fill(Notes, data.Notes);
        Fill(Documents, data.Docs);
        Fill(Templates, data.Templates);
    }

    /// <summary>
    /// Replaces the contents item by item, keeping the collection instance that views are bound to.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// Does nothing when no customer is selected.
    /// </summary>
    private Task RefreshSelectedAsync()
        => SelectedCustomer is { } c ? LoadSelectedAsync(c) : Task.CompletedTask;

    /// <summary>Reload every cached list that may have changed, then the page.</summary>
    private async Task ReloadEverythingAsync(long? selectId)
    {
        // State.Reload runs first, then the customer list is reloaded and the given id reselected.
        S.State.Reload(S);
        await ReloadCustomersAsync(selectId);
    }

    // Overview ....................................................................

    [RelayCommand]
    private Task NewCustomerAsync() => RunAsync(async () =>
    {
        var name = Dialogs.Prompt("New customer", "Customer name");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Save returns the new id, used to select the customer after the reload.
        var id = await Task.Run(() => S.Customers.Save(new Customer { Name = name.Trim() }));
        // The search is cleared so the new customer cannot be filtered out before it is selected.
        SearchText = "";
        await ReloadEverythingAsync(id);
        Status = $"Customer {name.Trim()} created.";
    });

    [RelayCommand]
    private Task EraseCustomerAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        if (!Dialogs.YesNo($"Erase customer \"{c.Name}\"?\n\n" +
            "All of its hosts, notes, documents, recordings and attachments are permanently deleted. " +
            "The audit log is kept.\n\nYou will be asked to confirm again.", "Erase customer"))
            return;
        var outcome = await S.Customers.EraseAsync(c);
        // The selection is cleared and everything reloaded only when Report returns true for the
        // outcome.
        if (Report(outcome, $"Customer {c.Name} erased."))
        {
            // Clearing the selection first empties the erased customer's lists at once.
            SelectedCustomer = null;
            await ReloadEverythingAsync(null);
        }
    });

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        // Reloads only the customer list, without the State.Reload that ReloadEverythingAsync
        // adds.
        await ReloadCustomersAsync(SelectedCustomer?.Id);
        Status = "Refreshed.";
    });

    [RelayCommand]
    private Task ReportHtmlAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        var html = await Task.Run(() => S.Customers.InfrastructureReportHtml(c));
        // The local timestamp in the name keeps each report in the temp folder separate from
        // earlier ones.
        var path = Path.Combine(Path.GetTempPath(), $"zenlavia-report-{Safe(c.Name)}-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        await File.WriteAllTextAsync(path, html);
        Dialogs.OpenWithShell(path);
        Status = "Report opened.";
    });

    [RelayCommand]
    private Task ExportCsvAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        // A cancelled save dialog returns null, and nothing is generated.
        var path = Dialogs.SaveFile(Safe(c.Name) + "-infrastructure.csv", "CSV (*.csv)|*.csv");
        if (path is null) return;
        var csv = await Task.Run(() => S.Customers.InfrastructureReportCsv(c));
        await File.WriteAllTextAsync(path, csv);
        Status = $"CSV saved to {path}";
    });

    /// <summary>
    /// Replaces each character invalid in file names with '_', e.g. "North/South" becomes
    /// "North_South".
    /// </summary>
    private static string Safe(string name)
        => new(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    // Edit ........................................................................

    [RelayCommand]
    private Task SaveSettingsAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        // Both checks run before any field is copied, so a rejected save leaves the customer
        // object untouched.
        if (string.IsNullOrWhiteSpace(EditName)) throw new ArgumentException("Name is required.");
        if (EditRetention < 1) throw new ArgumentException("Retention must be at least 1 day.");
        c.Name = EditName.Trim();
        c.Code = EditCode.Trim();
        c.Notes = EditNotes;
        c.ProductionLock = EditLock;
        c.RecordingPolicy = EditPolicy;
        c.RecordingNotice = EditNotice;
        c.RetentionDays = EditRetention;
        // Reloads everything afterwards, since a new name or code changes the list and its
        // filtering.
        await Task.Run(() => S.Customers.Save(c));
        await ReloadEverythingAsync(c.Id);
        Status = "Settings saved.";
    });

    // Sites .......................................................................

    [RelayCommand]
    private Task AddSiteAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        var name = Dialogs.Prompt("Add site", "Site name");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The site is tied to the selected customer; only that customer's lists are refreshed.
        await Task.Run(() => S.Ws.Repo.Insert(new Site { CustomerId = c.Id, Name = name.Trim() }));
        await RefreshSelectedAsync();
    });

    [RelayCommand]
    private Task DeleteSiteAsync() => RunAsync(async () =>
    {
        if (SelectedSite is not { } s) return;
        if (!Dialogs.YesNo($"Delete site \"{s.Name}\"?")) return;
        // After deletion the customer's lists are refreshed first, then State.Reload runs.
        await Task.Run(() => S.Ws.Repo.Delete<Site>(s.Id));
        await RefreshSelectedAsync();
        S.State.Reload(S);
    });

    // Groups ......................................................................

    [RelayCommand]
    private Task AddGroupAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        var name = Dialogs.Prompt("Add group", "Group name");
        if (string.IsNullOrWhiteSpace(name)) return;
        // A null choice or the Id 0 placeholder both create a group with no site.
        var siteId = GroupSiteChoice is { Id: > 0 } s ? s.Id : (long?)null;
        await Task.Run(() => S.Ws.Repo.Insert(
            new HostGroup { CustomerId = c.Id, SiteId = siteId, Name = name.Trim() }));
        await RefreshSelectedAsync();
    });

    /// <summary>Reassign the selected group to the chosen site.</summary>
    [RelayCommand]
    private Task SetGroupSiteAsync() => RunAsync(async () =>
    {
        // Without a selected group only a status message is set.
        if (SelectedGroup is not { } g) { Status = "Select a group first."; return; }
        // The group record is changed in place and then saved as a whole.
        g.Group.SiteId = GroupSiteChoice is { Id: > 0 } s ? s.Id : null;
        await Task.Run(() => S.Ws.Repo.Save(g.Group));
        await RefreshSelectedAsync();
        S.State.Reload(S);
    });

    [RelayCommand]
    private Task DeleteGroupAsync() => RunAsync(async () =>
    {
        if (SelectedGroup is not { } g) return;
        // The prompt uses the row's Name, which forwards to the group's name.
        if (!Dialogs.YesNo($"Delete group \"{g.Name}\"?")) return;
        await Task.Run(() => S.Ws.Repo.Delete<HostGroup>(g.Group.Id));
        await RefreshSelectedAsync();
        S.State.Reload(S);
    });

    // Technicians .................................................................

    [RelayCommand]
    private Task AddTechnicianAsync() => RunAsync(async () =>
    {
        // The new technician is not assigned to anyone; it appears in AllTechnicians after the
        // refresh.
        var name = Dialogs.Prompt("Add technician", "Technician name");
        if (string.IsNullOrWhiteSpace(name)) return;
        await Task.Run(() => S.Ws.Repo.Insert(new Technician { Name = name.Trim() }));
        await RefreshSelectedAsync();
    });

    [RelayCommand]
    private Task AssignTechnicianAsync() => RunAsync(async () =>
    {
        // Both a customer and a technician from the full list must be selected; otherwise the
        // command silently returns.
        if (SelectedCustomer is not { } c || SelectedTechnician is not { } t) return;
        await Task.Run(() => S.Customers.Assign(c.Id, t.Id));
        await RefreshSelectedAsync();
    });

    [RelayCommand]
    private Task UnassignTechnicianAsync() => RunAsync(async () =>
    {
        // Unassigning uses the selection in the assigned list, not the full technician list.
        if (SelectedCustomer is not { } c || SelectedAssigned is not { } t) return;
        await Task.Run(() => S.Customers.Unassign(c.Id, t.Id));
        await RefreshSelectedAsync();
    });

    /// <summary>Activity per technician over the date range for the
    /// selected customer.</summary>
    [RelayCommand]
    private Task RunTechnicianReportAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        // The range runs from midnight of the From day to midnight after the To day, at the local
        // offset, so the whole To day counts; From equal to To gives a 24-hour window.
        var from = new DateTimeOffset((ReportFrom ?? DateTime.Today.AddDays(-30)).Date);
        var to = new DateTimeOffset((ReportTo ?? DateTime.Today).Date.AddDays(1));
        var activity = await Task.Run(() => S.Customers.TechnicianReport(from, to, c.Id));
        Fill(Activity, activity);
        Status = $"{activity.Count} technicians with activity.";
    });

    // Notes & documents ...........................................................

    [RelayCommand]
    private Task AddNoteAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        // Either a title or a body is enough; only when both are blank does the command throw.
        if (string.IsNullOrWhiteSpace(NoteTitle) && string.IsNullOrWhiteSpace(NoteBody))
            throw new ArgumentException("Enter a title or text for the note.");
        // Values are read on the UI thread into locals before the background call, and the fields
        // are cleared only after it succeeds.
        var title = NoteTitle.Trim();
        var body = NoteBody;
        await Task.Run(() => S.Customers.AddNote(c.Id, title, body));
        NoteTitle = NoteBody = "";
        await RefreshSelectedAsync();
        Status = "Note added.";
    });

    [RelayCommand]
    private void NewNote()
    {
        // Setting the selection to null leaves the fields alone, since the change handler returns
        // on null, so they are reset here.
        SelectedNote = null;
        NoteTitle = NoteBody = "";
    }

    [RelayCommand]
    private void NewDocument()
    {
        SelectedDocument = null;
        // The attachment label is cleared along with the text, so the next save creates a new
        // document.
        DocTitle = DocBody = DocAttachment = "";
    }

    /// <summary>
    /// Saves the document text with no file path.
    /// </summary>
    [RelayCommand]
    private Task SaveDocumentAsync() => PersistDocumentAsync(null);

    [RelayCommand]
    private Task AttachFileAsync() => RunAsync(async () =>
    {
        // Only the first picked file is used; a cancelled or empty pick gives null and stops.
        var path = Dialogs.OpenFiles("All files (*.*)|*.*").FirstOrDefault();
        if (path is null) return;
        // Calls the core directly because this command already runs inside RunAsync.
        await PersistDocumentCoreAsync(path);
    });

    private Task PersistDocumentAsync(string? attach)
        => RunAsync(() => PersistDocumentCoreAsync(attach));

    private async Task PersistDocumentCoreAsync(string? attach)
    {
        if (SelectedCustomer is not { } c) return;
        if (string.IsNullOrWhiteSpace(DocTitle))
            throw new ArgumentException("A document title is required.");
        // With no document selected a new one is created for the customer; otherwise the selected
        // document is updated in place. Attaching also needs a title.
        var doc = SelectedDocument ?? new CustomerDocument { CustomerId = c.Id };
        doc.Title = DocTitle.Trim();
        doc.Body = DocBody;
        var id = await Task.Run(() => S.Customers.SaveDocument(doc, attach));
        await RefreshSelectedAsync();
        // Matches either the id returned by SaveDocument or the one on doc, so the row is
        // reselected after the refresh for new and existing documents.
        SelectedDocument = Documents.FirstOrDefault(d => d.Id == id || d.Id == doc.Id);
        Status = attach is null ? "Document saved." : "File attached.";
    }

    [RelayCommand]
    private void OpenAttachment()
    {
        var path = SelectedDocument?.AttachmentPath ?? "";
        // A path whose file no longer exists is reported the same way as a missing attachment.
        if (path.Length == 0 || !File.Exists(path))
        {
            Status = "This document has no attachment.";
            StatusIsError = true;
            return;
        }
        Dialogs.OpenWithShell(path);
    }

    // Templates & transfer ........................................................

    private static List<string> Split(string text)
        => text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    [RelayCommand]
    private Task SaveTemplateAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(TplName))
            throw new ArgumentException("A template name is required.");
        // Each list field is split on commas, semicolons and newlines with blanks dropped, e.g.
        // "A, B;;C" gives A, B and C.
        var spec = new OnboardingSpec
        {
            Sites = Split(TplSites), Groups = Split(TplGroups),
            Folders = Split(TplFolders), Notes = TplNotes,
        };
        var name = TplName.Trim();
        // Needs no selected customer, but without one the following refresh does nothing and
        // Templates is not reloaded.
        await Task.Run(() => S.Customers.SaveTemplate(name, spec));
        await RefreshSelectedAsync();
        Status = $"Template {name} saved.";
    });

    [RelayCommand]
    private Task ApplyTemplateAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        if (SelectedTemplate is not { } t)
        {
            // Unlike the missing-group case, this message is flagged as an error.
            Status = "Select a template first."; StatusIsError = true; return;
        }
        await Task.Run(() => S.Customers.ApplyTemplate(c.Id, t));
        await RefreshSelectedAsync();
        // Applying a template can add sites and groups, so State.Reload runs after the customer's
        // lists are refreshed.
        S.State.Reload(S);
        Status = $"Template {t.Name} applied to {c.Name}.";
    });

    [RelayCommand]
    private Task ExportCustomerAsync() => RunAsync(async () =>
    {
        if (SelectedCustomer is not { } c) return;
        var path = Dialogs.SaveFile(Safe(c.Name) + ".ardcx", "ZENLAVIA customer export (*.ardcx)|*.ardcx");
        if (path is null) return;
        // Cancelling any of the three dialogs stops quietly; a nine-character passphrase throws,
        // ten is accepted.
        var pass = Dialogs.Prompt("Export passphrase", "Passphrase (at least 10 characters)", "", password: true);
        if (pass is null) return;
        if (pass.Length < 10) throw new ArgumentException("Use a passphrase of at least 10 characters.");
        var confirm = Dialogs.Prompt("Export passphrase", "Repeat the passphrase", "", password: true);
        if (confirm is null) return;
        // The second entry must equal the first exactly before anything is written.
        if (pass != confirm) throw new ArgumentException("The passphrases do not match.");
        Report(await S.Customers.ExportAsync(c, path, pass, ExportIncludeCredentials),
            $"Customer exported to {path}");
    });

    [RelayCommand]
    private Task ImportCustomerAsync() => RunAsync(async () =>
    {
        var path = Dialogs.OpenFiles("ZENLAVIA customer export (*.ardcx)|*.ardcx").FirstOrDefault();
        if (path is null) return;
        var pass = Dialogs.Prompt("Import customer", "Passphrase of the export file", "", password: true);
        // Here an empty passphrase is treated as a cancel, unlike export which rejects short ones.
        if (string.IsNullOrEmpty(pass)) return;
        // Import returns the new customer's id, which is selected after the search is cleared and
        // everything reloads.
        var id = await Task.Run(() => S.Customers.Import(path, pass));
        SearchText = "";
        await ReloadEverythingAsync(id);
        Status = "Customer imported.";
    });

    /// <summary>
    /// Carries all lists of one background load back to the UI thread as a single value.
    /// </summary>
    private sealed record Snapshot(
        CustomerOverview Overview, List<Site> Sites, List<HostGroup> Groups,
        List<HostView> Hosts, List<SessionRecord> Sessions, List<PowerOperation> Power,
        List<Technician> AllTechs, List<Technician> Assigned, List<Note> Notes,
        List<CustomerDocument> Docs, List<OnboardingTemplate> Templates);

    /// <summary>
    /// Adds the site name for display; Name forwards to the group so views and prompts can use it
    /// directly.
    /// </summary>
    public sealed record GroupRow(HostGroup Group, string SiteName)
    {
        public string Name => Group.Name;
    }
}
