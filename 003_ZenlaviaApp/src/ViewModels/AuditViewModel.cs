/*
 * Drives the audit-log page. On activation it rebuilds the customer list and loads up to 2000
 * recent entries for the selected customer into _all. It then narrows those rows in memory by the
 * filter text to produce Entries. Changing the customer reloads from the service, while changing
 * the filter text only re-filters the cached rows. Separate commands check the integrity of the
 * audit chain and write the rows currently shown to a CSV file.
 */
using System.Collections.ObjectModel;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

// Customer filter entry; a null Id stands for all customers.
public sealed record CustomerFilterItem(long? Id, string Name)
{
    public override string ToString() => Name;
}

[Page("Audit Log", "\uE9D5", 110, "")]
public sealed partial class AuditViewModel : PageViewModel
{
    /// <summary>
    /// Set while RebuildCustomers clears and refills the options, so the selection changes it
    /// causes do not each start a reload; OnActivatedAsync refreshes once afterwards.
    /// </summary>
    private bool _loadingOptions;

    [ObservableProperty] private CustomerFilterItem? _selectedCustomer;
    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private IReadOnlyList<AuditEntry> _entries = Array.Empty<AuditEntry>();
    [ObservableProperty] private string _countText = "";

    // 0 = not verified, 1 = ok, 2 = tampered.
    [ObservableProperty] private int _verifyState;
    [ObservableProperty] private string _verifyMessage = "";

    private List<AuditEntry> _all = new();

    public ObservableCollection<CustomerFilterItem> CustomerOptions { get; } = new();

    public override Task OnActivatedAsync()
    {
        RebuildCustomers();
        return RefreshAsync();
    }

    private void RebuildCustomers()
    {
        // The Id is kept rather than the item because the items are recreated. A null Id matches
        // the "All customers" entry again.
        var keep = SelectedCustomer?.Id;
        _loadingOptions = true;
        CustomerOptions.Clear();
        CustomerOptions.Add(new CustomerFilterItem(null, "All customers"));
        foreach (var c in S.State.Customers)
        {
            CustomerOptions.Add(new CustomerFilterItem(c.Id, c.Name));
        }

        // If the kept customer no longer exists (say Id 5 was removed), FirstOrDefault returns
        // null and index 0, "All customers", is chosen.
        SelectedCustomer = CustomerOptions.FirstOrDefault(o => o.Id == keep) ?? CustomerOptions[0];
        _loadingOptions = false;
    }

    partial void OnSelectedCustomerChanged(CustomerFilterItem? value)
    {
        if (!_loadingOptions)
        {
            // The returned task is discarded, so the reload runs without the setter waiting for
            // it.
            _ = RefreshAsync();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        var customerId = SelectedCustomer?.Id;
        // The service call runs off the UI thread. Only the list assignment and filtering happen
        // back in this method.
        var rows = await Task.Run(() => S.Ws.Audit.Recent(2000, customerId).ToList());
        _all = rows;
        ApplyFilter();
        Status = $"{rows.Count} audit entries loaded.";
    });

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // An empty or whitespace-only term reuses _all itself as Entries instead of copying it.
        var term = FilterText.Trim();
        var filtered = term.Length == 0
            ? _all
            : _all.Where(e =>
                e.Technician.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Hosts.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Action.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Parameters.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Result.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Danger.ToString().Contains(term, StringComparison.OrdinalIgnoreCase))
              .ToList();

        Entries = filtered;
        // For example, 2000 loaded with 37 matches gives "37 of 2000 entries"; with no filter it
        // gives "2000 entries".
        CountText = filtered.Count == _all.Count
            ? $"{filtered.Count} entries"
            : $"{filtered.Count} of {_all.Count} entries";
    }

    [RelayCommand]
    private Task VerifyAsync() => RunAsync(async () =>
    {
        var v = await Task.Run(() => S.Ws.Audit.Verify());
        VerifyMessage = v.Message;
        // Maps the result onto the codes documented on _verifyState; 0 is never set here.
        VerifyState = v.Ok ? 1 : 2;
        Status = v.Ok ? "Audit log integrity verified." : "Audit log integrity check FAILED.";
        StatusIsError = !v.Ok;
    }, "Verifying audit chain...");

    [RelayCommand]
    private Task ExportCsvAsync() => RunAsync(async () =>
    {
        // Exports only the rows currently shown, so the active filter applies to the file.
        var rows = Entries.ToList();
        if (rows.Count == 0)
        {
            Status = "Nothing to export.";
            StatusIsError = true;
            return;
        }

        var path = Dialogs.SaveFile($"audit-log-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            "CSV files (*.csv)|*.csv");
        // A null path ends the export without changing Status.
        if (path is null)
        {
            return;
        }

        // Names come from the current customer state. A missing CustomerId, or one not found here,
        // leaves the Customer column empty.
        var customers = S.State.Customers.ToDictionary(c => c.Id, c => c.Name);

        var csv = await Task.Run(() => Csv.Write(
            new[] { "Time", "Technician", "Customer", "Hosts", "Action", "Danger", "Parameters", "Result" },
            rows.Select(e => new object?[]
            {
                Core.Time.FromMs(e.Ms),
                e.Technician,
                e.CustomerId is { } cid && customers.TryGetValue(cid, out var cn) ? cn : "",
                e.Hosts,
                e.Action,
                e.Danger.ToString(),
                e.Parameters,
                e.Result,
            })));

        await File.WriteAllTextAsync(path, csv);
        Status = $"Exported {rows.Count} entries to {path}.";
    });
}
