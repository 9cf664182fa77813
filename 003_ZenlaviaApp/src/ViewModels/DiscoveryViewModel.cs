/*
 * Backs the network discovery page. It loads the device inventory, topology and scan history for
 * the chosen customer scope, and runs address-range scans with live progress and cancellation. It
 * also adds selected devices to the connection library and wakes a device. Activation and refresh
 * first rebuild the customer and relay pickers from S.State, then LoadCoreAsync fetches data and
 * builds a filtered, grouped view over sorted rows. Changing the customer reloads everything,
 * while search and grouping only rework the existing view. The grid's multi-selection is kept
 * apart from the single SelectedDevice used for details and waking.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net;
using System.Net.Sockets;
using System.Windows.Data;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Discovery;

namespace Zenlavia.App.ViewModels;

/// <summary>Network discovery: scans for devices, the topology view, and adding / waking them.</summary>
[Page("Network Discovery", "\uE968", 80, "")]
public sealed partial class DiscoveryViewModel : PageViewModel
{
    /// <summary>
    /// Sorted rows behind DevicesView; each load replaces the list and builds a new view rather
    /// than editing the old one.
    /// </summary>
    private List<DeviceRow> _rows = [];
    /// <summary>
    /// Mirrors the grid's multi-selection and is set only through SetSelection; it drives
    /// AddToLibrary and is independent of SelectedDevice.
    /// </summary>
    private List<DeviceRow> _selectedRows = [];

    public ObservableCollection<CustomerChoice> Customers { get; } = [];
    public ObservableCollection<RelayChoice> Relays { get; } = [];
    public ObservableCollection<ScanRecord> History { get; } = [];
    public static string[] GroupOptions { get; } = ["None", "Network", "Category", "Customer"];
    /// <summary>
    /// Non-null only while a scan runs, so CancelScan has something to cancel only then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Raised while RebuildChoices rewrites Customers, so its own SelectedCustomer assignment does
    /// not start a reload.
    /// </summary>
    private bool _suppressCustomerReload;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedDeviceId))]
    [NotifyCanExecuteChangedFor(nameof(WakeCommand))]
    private DeviceRow? _selectedDevice;

    /// <summary>Device id form of the selection.</summary>
    public long? SelectedDeviceId => SelectedDevice?.Device.Id;
    [ObservableProperty] private string _range = "";
    [ObservableProperty] private CustomerChoice? _selectedCustomer;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyCanExecuteChangedFor(nameof(CancelScanCommand))]
        private bool _scanning;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private double _progressMax = 1;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private ICollectionView? _devicesView;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _groupBy = "None";
    [ObservableProperty] private string _inventorySummary = "";
    [ObservableProperty] private RelayChoice? _selectedRelay;
    [ObservableProperty] private TopologyGraph? _topology;
    [ObservableProperty] private double _topologyZoom = 1.0;

    public override async Task OnActivatedAsync()
    {
        // Choices are rebuilt first so LoadCoreAsync reads the restored customer scope.
        RebuildChoices();
        await RunAsync(LoadCoreAsync);
    }
    private void RebuildChoices()
    {
        // Clear drops the selected object, so the id is kept and matched afterwards; a customer
        // that no longer exists falls back to the "show all" entry at index 0.
        var selectedCustomer = SelectedCustomer?.Id;
        _suppressCustomerReload = true;
        try
        {
            Customers.Clear();
            Customers.Add(new CustomerChoice(null, "No customer (show all)"));
            foreach (var c in S.State.Customers)
                Customers.Add(new CustomerChoice(c.Id, c.Name));

            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == selectedCustomer) ?? Customers[0];
        }
        finally
        {
            _suppressCustomerReload = false;
        }

        var selectedRelay = SelectedRelay?.Host?.Id;
        Relays.Clear();
        Relays.Add(new RelayChoice(null, "No relay (broadcast from this PC)"));
        // Only saved Windows hosts are offered as relays: the relay script is PowerShell-only.
        foreach (var h in S.State.Hosts.Where(h => h.Host.Id != 0 && h.Host.Protocol == HostProtocol.Windows))
            Relays.Add(new RelayChoice(h.Host, $"Relay via {h.Host}"));

        SelectedRelay = Relays.FirstOrDefault(r => (r.Host == null && selectedRelay == null)
            || r.Host?.Id == selectedRelay) ?? Relays[0];
    }

    private async Task LoadCoreAsync()
    {
        var customerId = SelectedCustomer?.Id;
        // The three queries run together on a pool thread, keeping the caller's thread free while
        // they execute.
        var (devices, topo, hist) = await Task.Run(() => (S.Discovery.Inventory(customerId),
            S.Discovery.Topology(customerId), S.Discovery.History(100)));
        // A device counts as in the library only if its HostId matches a currently saved host, so
        // a HostId with no saved host shows as not in the library.
        var hostIds = S.State.Hosts.Select(h => h.Host.Id).ToHashSet();
        var customerNames = S.State.Customers.ToDictionary(c => c.Id, c => c.Name);
        var priorId = SelectedDevice?.Device.Id;

        _rows = [.. devices.OrderBy(d => IpKey(d.Ip)).ThenBy(d => d.Ip, StringComparer.Ordinal)
            .Select(d => new DeviceRow(d, d.CustomerId is { } c && customerNames.TryGetValue(c, out var n)
                ? n : "No customer", d.HostId is { } h && hostIds.Contains(h)))];
        // The filter reads SearchText each time it runs, so a search change only needs Refresh;
        // the query is trimmed and lower-cased, then matched ordinally against the row's
        // SearchText.
        var view = new ListCollectionView(_rows)
        {
            Filter = o => o is DeviceRow r
                && (string.IsNullOrWhiteSpace(SearchText)
                    || r.SearchText.Contains(SearchText.Trim().ToLowerInvariant(), StringComparison.Ordinal))
        };
        ApplyGrouping(view);
        DevicesView = view;
        // Counts cover all rows, not just those passing the search filter.
        InventorySummary = $"{_rows.Count} device(s), {_rows.Count(r => r.Device.Online)} online, "
            + $"{_rows.Count(r => r.InLibrary)} in library";
        // A background reload must not wipe the operator's selection.
        SelectedDevice = priorId is { } id ? _rows.FirstOrDefault(r => r.Device.Id == id) : null;
        Topology = topo;

        // History is a get-only collection, so it is refilled in place rather than replaced.
        History.Clear();
        foreach (var h in hist) History.Add(h);
    }

    private void ApplyGrouping(ICollectionView v)
    {
        v.GroupDescriptions.Clear();
        // Maps the picker text to a DeviceRow property; "None" or any other value leaves the view
        // ungrouped.
        var path = GroupBy switch { "Network" => "Network", "Category" => "Category", "Customer" => "CustomerName", _ => null };
        if (path != null) v.GroupDescriptions.Add(new PropertyGroupDescription(path));
    }

    private static uint IpKey(string ip) => IPAddress.TryParse(ip, out var a) && a.AddressFamily == AddressFamily.InterNetwork
        ? BitConverter.ToUInt32(a.GetAddressBytes().Reverse().ToArray(), 0) : uint.MaxValue;
    partial void OnSelectedCustomerChanged(CustomerChoice? value)
    {
        // Re-filter when the customer scope actually changes; RebuildChoices suppresses its own assignments
        if (_suppressCustomerReload || value is null) return;
        RunAsync(LoadCoreAsync);
    }
    partial void OnSearchTextChanged(string value) => DevicesView?.Refresh();
    partial void OnGroupByChanged(string value) { if (DevicesView is { } v) ApplyGrouping(v); }

    [RelayCommand] private Task RefreshAsync() => RunAsync(async () =>
    {
        RebuildChoices();
        await LoadCoreAsync();
        Status = "Inventory refreshed.";
    });

    private bool CanScan() => !Scanning;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // An empty or blank range reports an error and never sets Scanning.
        var range = Range.Trim();
        if (range.Length == 0)
        {
            Status = "Enter an address range to scan, for example 192.168.1.0/24.";
            StatusIsError = true;
            return;
        }

        // The local copy is what the finally block disposes and what the scan's token comes from.
        var cts = _cts = new CancellationTokenSource();
        Scanning = true;
        ProgressValue = 0;
        ProgressMax = 1;
        ProgressText = "Starting...";
        // Progress<T> posts each report to the context captured when it is created, and the bound
        // properties are updated there.
        var progress = new Progress<ScanProgress>(p =>
        {
            // Math.Max keeps the bar's maximum positive when the reported total is 0.
            ProgressMax = Math.Max(1, p.Total);
            ProgressValue = p.Scanned;
            ProgressText = $"{p.Scanned}/{p.Total} scanned, {p.Found} found";
        });
        try
        {
            await RunAsync(async () =>
            {
                var outcome = await S.Discovery.ScanAsync(range, SelectedCustomer?.Id, progress, cts.Token);
                Report(outcome, outcome.Value != null ? $"Scan complete: {outcome.Value.AuditSummary}" : "Scan complete.");
                await LoadCoreAsync();
            }, "Scanning...");
        }
        finally
        {
            // Runs whether the scan finishes, fails or is cancelled, re-enabling Scan; the field
            // is cleared before disposal, so a later CancelScan finds null.
            Scanning = false;
            _cts = null;
            cts.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(Scanning))]
    private void CancelScan() => _cts?.Cancel();

    /// <summary>Called by the view when the DataGrid selection changes.</summary>
    public void SetSelection(IEnumerable<DeviceRow> rows)
    {
        // The selection is copied, so later changes in the grid do not alter it until the view
        // calls this again.
        _selectedRows = rows.ToList();
        AddToLibraryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Show a device's details - called by the view when a map node is clicked.</summary>
    public void SelectNode(long deviceId) => SelectedDevice
        = _rows.FirstOrDefault(r => r.Device.Id == deviceId) ?? SelectedDevice;

    private bool HasSelection() => _selectedRows.Count > 0;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task AddToLibraryAsync() => RunAsync(async () =>
    {
        // Rows already in the library are skipped; if none remain, a message is shown and nothing
        // is added.
        var targets = _selectedRows.Where(r => !r.InLibrary).Select(r => r.Device).ToList();
        if (targets.Count == 0)
        {
            Status = "The selected devices are already in the connection library.";
            return;
        }

        var customerId = SelectedCustomer?.Id;
        await Task.Run(() =>
        {
            // A device's own customer wins over the page scope: a device of customer 5 added while
            // scope 7 is selected goes to 5, and one with no customer under "show all" gets null.
            foreach (var d in targets) S.Discovery.AddToLibrary(d, d.CustomerId ?? customerId);
        });
        // State is reloaded before rebuilding, so new hosts show up as relays and the InLibrary
        // flags are recomputed.
        S.State.Reload(S);
        RebuildChoices();
        await LoadCoreAsync();
        Status = $"Added {targets.Count} device(s) to connections.";
    });

    private bool CanWake() => SelectedDevice != null;

    [RelayCommand(CanExecute = nameof(CanWake))]
    private Task WakeAsync() => RunAsync(async () =>
    {
        // Waking needs a saved ManagedHost, found through the device's HostId; devices without one
        // are rejected.
        var host = SelectedDevice!.Device.HostId is { } hostId ? S.Ws.Repo.Get<ManagedHost>(hostId) : null;
        if (host is null)
        {
            Status = "Add this device to connections first, then wake it.";
            StatusIsError = true;
            return;
        }

        // A null relay host is the "No relay (broadcast from this PC)" choice.
        var outcome = await S.Discovery.WakeAsync(host, SelectedRelay?.Host);
        Report(outcome, outcome.Value ?? "Wake-on-LAN packet sent.");
    });
}
