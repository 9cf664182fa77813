/*
 * Backs the host-management page: it lists and filters managed hosts, edits one host at a time
 * through a HostEditor, imports hosts from .rdp, Parallels and CSV files, and manages vault
 * credentials. Filter rebuilds Hosts from S.Library and restores the selection, and a selection
 * change builds a new editor for that host. Saves, deletes and imports refresh the shared S.State,
 * then refresh this page's lists. Work that reaches S.Library or the vault runs inside RunAsync,
 * and Report turns its result into a status, so a failure ends as a status message instead of an
 * exception.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

[Page("Connections", "\uE8CE", 10, "")]
public sealed partial class ConnectionsViewModel : PageViewModel
{
    /// <summary>
    /// Changes to Search, FavouritesOnly and CustomerFilter re-run Filter through the generated
    /// partial hooks below, so the host list follows every keystroke.
    /// </summary>
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _favouritesOnly;
    [ObservableProperty] private Choice? _customerFilter;
    /// <summary>
    /// Setting this to a non-null host builds a fresh editor for it; setting it to null leaves the
    /// current editor in place.
    /// </summary>
    [ObservableProperty] private HostView? _selected;
    [ObservableProperty] private HostEditor? _editor;
    [ObservableProperty] private string _testResult = "";
    [ObservableProperty] private CredentialRecord? _selectedCredential;

    /// <summary>
    /// Filled only by Filter; it holds the S.Library search result, not every host.
    /// </summary>
    public ObservableCollection<HostView> Hosts { get; } = new();
    /// <summary>
    /// The first entry always carries a null id, so a bound picker can express "no customer" as a
    /// real choice.
    /// </summary>
    public ObservableCollection<Choice> CustomerChoices { get; } = new();
    public ObservableCollection<Choice> SiteChoices { get; } = new();
    public ObservableCollection<Choice> GroupChoices { get; } = new();
    public ObservableCollection<Choice> CredentialChoices { get; } = new();
    public ObservableCollection<CredentialRecord> Credentials { get; } = new();
    public ObservableCollection<SessionRecord> History { get; } = new();

    /// <summary>
    /// Fixed option arrays, created once per view model and never changed afterwards.
    /// </summary>
    public HostProtocol[] Protocols { get; } = [HostProtocol.Windows, HostProtocol.Ssh];
    public int[] ColorDepths { get; } = [15, 16, 24, 32];
    public string[] AudioModes { get; } = ["Play on this computer", "Play on remote computer", "Do not play"];

    /// <summary>
    /// Reload is synchronous; the awaited completed task exists only so the lambda matches the
    /// async signature RunAsync takes.
    /// </summary>
    public override Task OnActivatedAsync() => RunAsync(async () =>
    {
        await Task.CompletedTask;
        Reload();
    });

    /// <summary>
    /// Rebuilds every list on the page: customers, credentials, hosts and the newest 200
    /// session-history entries.
    /// </summary>
    private void Reload()
    {
        CustomerChoices.Clear();
        CustomerChoices.Add(new Choice(null, "(no customer)"));
        foreach (Customer c in S.Customers.Customers())
            CustomerChoices.Add(new Choice(c.Id, c.Name));
        ReloadCredentials();

        // Invalidate comes before Filter so the search reads current data and not a cached result.
        S.Library.Invalidate();
        Filter();

        History.Clear();
        foreach (SessionRecord entry in S.Library.SessionHistory(limit: 200))
            History.Add(entry);
    }

    private void ReloadCredentials()
    {
        Credentials.Clear();
        CredentialChoices.Clear();
        // The null-id entry lets a host carry no credential; the user is then asked at connect
        // time.
        CredentialChoices.Add(new Choice(null, "(none — ask when connecting)"));
        foreach (CredentialRecord credential in S.Ws.Vault.List())
        {
            Credentials.Add(credential);
            CredentialChoices.Add(new Choice(credential.Id, credential.ToString()));
        }
    }

    private void Filter()
    {
        // The id is captured before Hosts is cleared, because the HostView objects are replaced
        // and only the id survives the rebuild.
        long? selectedId = Selected?.Host.Id;
        Hosts.Clear();
        foreach (HostView host in S.Library.Search(Search, CustomerFilter?.Id, FavouritesOnly))
            Hosts.Add(host);

        Status = $"{Hosts.Count} host(s).";
        // If the host no longer matches the filter, Selected becomes null and the open editor is
        // kept. A match that differs from the current value re-runs OnSelectedChanged, which
        // builds a new editor from the reloaded host.
        if (selectedId is not null)
            Selected = Hosts.FirstOrDefault(h => h.Host.Id == selectedId);
    }

    partial void OnSearchChanged(string value) => Filter();
    partial void OnFavouritesOnlyChanged(bool value) => Filter();
    partial void OnCustomerFilterChanged(Choice? value) => Filter();

    partial void OnSelectedChanged(HostView? value)
    {
        if (value is not null)
            Edit(value.Host);
    }

    private void Edit(ManagedHost host)
    {
        // A handler on the editor's own CustomerId keeps the site and group pickers in step with
        // the customer chosen in the editor.
        var editor = new HostEditor(host);
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HostEditor.CustomerId))
                LoadSitesAndGroups(editor.CustomerId);
        };
        // The lists are filled before the editor is shown: clearing a list under a bound combo box
        // writes null back into its SiteId/GroupId, which a later save would store.
        LoadSitesAndGroups(editor.CustomerId);
        Editor = editor;
        TestResult = "";
    }

    /// <summary>
    /// Both lists always start with a null "(none)" entry; a null customer leaves only that entry,
    /// because sites and groups are looked up per customer.
    /// </summary>
    private void LoadSitesAndGroups(long? forCustomer)
    {
        SiteChoices.Clear();
        GroupChoices.Clear();
        SiteChoices.Add(new Choice(null, "(none)"));
        GroupChoices.Add(new Choice(null, "(none)"));
        if (forCustomer is not { } customerId)
            return;
        foreach (Site site in S.Customers.Sites(customerId))
            SiteChoices.Add(new Choice(site.Id, site.Name));
        foreach (HostGroup group in S.Customers.Groups(customerId))
            GroupChoices.Add(new Choice(group.Id, group.Name));
    }

    [RelayCommand]
    private void New()
    {
        // Clearing Selected first does nothing to the editor (the hook ignores null), so the list
        // shows no selection while the new editor is open.
        Selected = null;
        // The new host starts under the customer currently used as the filter, or no customer if
        // none is chosen.
        Edit(new ManagedHost { CustomerId = CustomerFilter?.Id });
        Status = "New host: fill in the address and save.";
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (Editor is null)
            return;
        ManagedHost host = Editor.ToHost();
        // Save runs off the UI thread; S.State is reloaded so other pages that read the host list
        // see the change.
        await Task.Run(() => S.Library.Save(host));
        S.State.Reload(S);
        Filter();
        // Reselects by the saved host's Id in the refreshed list; if no row matches, Selected
        // becomes null.
        Selected = Hosts.FirstOrDefault(x => x.Host.Id == host.Id);
        Status = $"Saved {host}.";
    });

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        // A new host has no stored row yet, so Delete does nothing for it.
        if (Editor is null || Editor.IsNew)
            return;
        var r = await S.Library.DeleteAsync(Editor.Source);
        // Report returns whether the delete succeeded; the editor is dropped only then, so a
        // failed delete keeps the form open.
        if (Report(r, $"Deleted {Editor.Source}."))
        {
            Editor = null;
            S.State.Reload(S);
            Filter();
        }
    });

    [RelayCommand]
    private void Connect()
    {
        if (Editor is null)
        {
            Status = "Select a host in the list first.";
            StatusIsError = true;
            return;
        }
        if (Editor.IsNew)
        {
            Status = "Save the host first.";
            StatusIsError = true;
            return;
        }
        var main = (MainWindow)global::System.Windows.Application.Current.MainWindow;
        // Opens the session from the editor's current values through ToHost, so field changes not
        // yet saved are used for this connection.
        main.ViewModel.Navigate<SessionsViewModel>().Open(Editor.ToHost());
    }

    [RelayCommand]
    private Task TestAsync() => RunAsync(async () =>
    {
        if (Editor is null)
            return;
        ManagedHost host = Editor.ToHost();
        // Drops any cached state for this host id before probing, so the test does not reuse an
        // earlier connection.
        await S.Ws.Hosts.InvalidateAsync(host.Id);
        // await using disposes the probe when the lambda ends, whether TestAsync succeeds or
        // throws.
        await using var probe = S.Ws.Factory.Create(host);
        ConnectionTestResult r = await probe.TestAsync();
        TestResult = (r.Ok ? "✔ " : "✖ ") + r.Message;
        Status = r.Ok ? "Remote management works." : "Remote management test failed.";
        StatusIsError = !r.Ok;
    }, "Testing remote management…");

    [RelayCommand]
    private void UseInTopBar()
    {
        if (Selected is null)
            return;
        // Looks the host up in S.State.Hosts by id; if the shared list lacks it, the top-bar
        // selection is set to null.
        S.State.SelectedHost = S.State.Hosts.FirstOrDefault(h => h.Host.Id == Selected.Host.Id);
        Status = $"{Selected.Host} is now the selected host for Administration, Events and Files.";
    }

    // --- Import from RDP / CSV -----------------------------------------------

    [RelayCommand]
    private Task ImportRdpAsync() => RunAsync(async () =>
    {
        string[] files = Dialogs.OpenFiles("Remote Desktop files (*.rdp)|*.rdp", multi: true);
        if (files.Length == 0)
            return;
        // Import runs off the UI thread, and the customer picked in the filter is passed to it.
        // Only Filter follows, since customers and credentials are not reloaded here.
        ImportResult result = await Task.Run(() => S.Library.ImportRdpFiles(files, CustomerFilter?.Id));
        S.State.Reload(S);
        Filter();
        Status = $"Imported {result.Imported}, skipped {result.Skipped}. Passwords stored in .rdp files are never imported."
                 + (result.Messages.Count > 0 ? " " + string.Join(" ", result.Messages) : "");
    });

    [RelayCommand]
    private Task ImportParallelsAsync() => RunAsync(async () =>
    {
        // Only the first chosen file is read.
        string[] files = Dialogs.OpenFiles("Parallels Client settings (*.2xc)|*.2xc|All files|*.*");
        if (files.Length == 0)
            return;
        // Parallels keeps its password encrypted, so ZENLAVIA cannot read it. Ask once, then either
        // store it in ZENLAVIA's encrypted vault or leave it for the technician to type at connect time.
        ImportResult result = S.Library.ImportParallels(files[0], CustomerFilter?.Id, farm => Dialogs.Prompt(
            "Import from Parallels Client",
            $"Parallels keeps the password for \"{farm.UserName}\" ({farm.Alias}, {farm.Server}:{farm.Port}) encrypted, so ZENLAVIA cannot and does not read it.\n\n"
            + "Enter the password to store it in ZENLAVIA's encrypted vault, or leave it empty to be asked when connecting:",
            password: true));
        await Task.CompletedTask;
        S.State.Reload(S);
        // A full Reload follows because the import can store passwords and so change the
        // credential lists.
        Reload();
        Status = $"Imported {result.Imported} connection(s) from Parallels Client."
                 + (result.Messages.Count > 0 ? " " + string.Join(" ", result.Messages) : "");
    });

    [RelayCommand]
    private Task ImportCsvAsync() => RunAsync(async () =>
    {
        string[] files = Dialogs.OpenFiles("CSV files (*.csv)|*.csv");
        if (files.Length == 0)
            return;
        string csv = await File.ReadAllTextAsync(files[0]);
        // No customer id is passed here, unlike the other imports. At most three messages are
        // shown, to keep the status line short.
        ImportResult result = await Task.Run(() => S.Library.ImportCsv(csv));
        S.State.Reload(S);
        Reload();
        Status = $"Imported {result.Imported}, skipped {result.Skipped}."
                 + (result.Messages.Count > 0 ? " " + string.Join(" ", result.Messages.Take(3)) : "");
    });

    // --- Credential vault ----------------------------------------------------

    [RelayCommand]
    private void AddCredential()
    {
        // An empty or whitespace name or user cancels, but an empty password is accepted; only a
        // cancelled prompt (null) stops it.
        string? name = Dialogs.Prompt("New credential", "Name (e.g. \"Contoso domain admin\"):");
        if (string.IsNullOrWhiteSpace(name))
            return;
        string? user = Dialogs.Prompt("New credential", "User name (DOMAIN\\user, user@domain or user):");
        if (string.IsNullOrWhiteSpace(user))
            return;
        string? password = Dialogs.Prompt("New credential", $"Password for {user}:", password: true);
        if (password is null)
            return;

        string domain = "";
        string accountName = user;
        // Only the backslash form is split: "CORP\admin" gives domain "CORP" and account "admin".
        // "admin@corp" stays whole as the account with an empty domain. Splitting into at most 2
        // parts keeps "a\b\c" as domain "a" and account "b\c".
        if (user.Contains('\\'))
        {
            string[] split = user.Split('\\', 2);
            domain = split[0];
            accountName = split[1];
        }

        long id = S.Ws.Vault.Store(
            new CredentialRecord { Name = name.Trim(), UserName = accountName.Trim(), Domain = domain.Trim(), CustomerId = Editor?.CustomerId },
            password.AsSpan());
        S.Ws.Audit.Append(new AuditEntry { Technician = S.Technician.Name, CustomerId = Editor?.CustomerId, Action = "vault.add", Hosts = name, Result = "OK" });
        ReloadCredentials();
        // The new credential is attached to the open editor, but it is stored on the host only
        // when the host is saved.
        if (Editor is not null)
            Editor.CredentialId = id;
        Status = $"Credential \"{name}\" stored in the encrypted vault.";
    }

    [RelayCommand]
    private void AddSshKey()
    {
        string? name = Dialogs.Prompt("New SSH key", "Name:");
        if (string.IsNullOrWhiteSpace(name))
            return;
        string? user = Dialogs.Prompt("New SSH key", "User name on the Linux/Unix host:");
        if (string.IsNullOrWhiteSpace(user))
            return;
        string[] files = Dialogs.OpenFiles("Private key (OpenSSH/PEM)|*.*");
        if (files.Length == 0)
            return;
        // The key file is read whole, on the UI thread, and stored as the secret with kind
        // SshPrivateKey; the file itself stays on disk.
        string privateKey = File.ReadAllText(files[0]);
        long id = S.Ws.Vault.Store(
            new CredentialRecord { Name = name.Trim(), UserName = user.Trim(), Kind = CredentialKind.SshPrivateKey, CustomerId = Editor?.CustomerId },
            privateKey.AsSpan());
        S.Ws.Audit.Append(new AuditEntry { Technician = S.Technician.Name, CustomerId = Editor?.CustomerId, Action = "vault.add-key", Hosts = name, Result = "OK" });
        ReloadCredentials();
        if (Editor is not null)
            Editor.CredentialId = id;
        Status = $"Key \"{name}\" stored in the encrypted vault. You can now delete the key file from {Path.GetDirectoryName(files[0])} if you no longer need it.";
    }

    [RelayCommand]
    private void ChangeSecret()
    {
        if (SelectedCredential is null)
            return;
        // A cancelled prompt aborts; an empty string is stored as the new secret.
        string? secret = Dialogs.Prompt("Change password", $"New password for {SelectedCredential.Display}:", password: true);
        if (secret is null)
            return;
        S.Ws.Vault.UpdateSecret(SelectedCredential.Id, secret.AsSpan());
        S.Ws.Audit.Append(new AuditEntry { Technician = S.Technician.Name, CustomerId = SelectedCredential.CustomerId, Action = "vault.update", Hosts = SelectedCredential.Name, Result = "OK" });
        Status = "Password updated.";
    }

    [RelayCommand]
    private Task DeleteCredentialAsync() => RunAsync(async () =>
    {
        if (SelectedCredential is not { } credential)
            return;
        // The delete goes through the gate as a Change-level action; the vault row is removed only
        // if the gate runs the callback, which reports success by returning true.
        var r = await S.Ws.Gate.RunAsync(
            new ActionRequest("vault.delete", "Delete credential " + credential.Name, DangerLevel.Change,
                [new ActionTarget(null, credential.Name, credential.CustomerId)]),
            _ =>
            {
                S.Ws.Vault.Delete(credential.Id);
                return Task.FromResult(true);
            });
        // The list is reloaded only on success, so a refused or failed delete leaves the list
        // unchanged.
        if (Report(r, "Credential deleted."))
            ReloadCredentials();
    });
}
