using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using Zenlavia.App.Infrastructure;
using Zenlavia.App.ViewModels;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App;

/// <summary>Shell view model: rail navigation, global state and notification popup.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Pages are listed once here; ItemsView is the grouped, sorted view of them that the rail
    /// binds to.
    /// </summary>
    public ObservableCollection<NavItem> Items { get; } = new();
    public ICollectionView ItemsView { get; private set; } = null!;

    public MainViewModel()
    {
        // Discover pages: any PageViewModel with [Page] - the shell is just this list, so
        // adding or removing a page never touches the shell.
        var pages = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => !t.IsAbstract && typeof(PageViewModel).IsAssignableFrom(t))
            .Select(t => (t, a: t.GetCustomAttribute<PageAttribute>()))
            .Where(x => x.a is not null)
            .OrderBy(x => x.a!.Order);
        // Pages without an explicit group fall back to the default group for their title.
        foreach (var (type, attr) in pages)
            Items.Add(new NavItem(attr!.Title, attr.Glyph,
                string.IsNullOrEmpty(attr.Group) ? NavGroups.For(attr.Title) : attr.Group,
                type, attr.Order));

        // One navigation-list surface: the rail groups come from this view.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        // Sorting by GroupOrder first sets the order of the rail groups, because WPF creates
        // groups in the order their first item appears in the sorted view. Order then sorts pages
        // within a group.
        ItemsView.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(NavItem.GroupOrder),
            System.ComponentModel.ListSortDirection.Ascending));
        ItemsView.SortDescriptions.Add(new System.ComponentModel.SortDescription(nameof(NavItem.Order),
            System.ComponentModel.ListSortDirection.Ascending));

        License = S.LicenseStatus().Message;
        IsTestLicenceKey = LicenseKeys.IsTestKey;

        // This runs before MainWindow subscribes to PropertyChanged, so the window has to show the
        // first page itself.
        Selected = Items.FirstOrDefault();
    }

    /// <summary>The composition root, resolved through its singleton seam.</summary>
    static AppServices S => AppServices.Current;

    public AppState State => S.State;
    public string Technician => S.Technician.Name;
    public string License { get; }
    public bool IsTestLicenceKey { get; }

    public void RefreshTransferChip()
    {
        // This runs on every timer tick. Any failure reading the engine blanks the chip instead of
        // escaping the tick handler.
        try
        {
            // MB/s uses 1024×1024. For example, jobs at 1,048,576 and 524,288 B/s show "2
            // transfers · 1.5 MB/s".
            var jobs = S.Files.Engine.Jobs.Where(j => j.State == Core.TransferState.Running).ToList();
            if (jobs.Count == 0) TransferChip = "";
            else
            {
                var mbps = jobs.Sum(j => j.SpeedBytesPerSecond) / (1024.0 * 1024.0);
                TransferChip = $"{jobs.Count} transfer{(jobs.Count == 1 ? "" : "s")} · {mbps:F1} MB/s";
            }
        }
        catch { TransferChip = ""; }
    }

    /// <summary>Exposes the Sessions page's VM instance (created on first use) so the shell's hotkeys can act on it.</summary>
    public SessionsViewModel Sessions
    {
        get
        {
            // This requires a registered SessionsViewModel page, because First throws otherwise.
            // The instance is the same one navigation shows, so hotkeys act on the visible page.
            var item = Items.First(i => i.ViewModelType == typeof(SessionsViewModel));
            return (SessionsViewModel)(item.Instance ??= new SessionsViewModel());
        }
    }

    /// <summary>True while the Sessions page is the current page.</summary>
    public bool IsSessionsActive => Current is SessionsViewModel;

    /// <summary>Runs a page's activation without blocking the selection. Failures land on the
    /// page's own status line.</summary>
    static async Task ActivateAsync(PageViewModel page)
    {
        // Failures are caught here because callers do not await the returned task.
        try { await page.OnActivatedAsync(); }
        catch (Exception ex)
        {
            AppLog.Error("Page activation failed", ex);
            page.Status = "Error: " + Redactor.Redact(ex.Message);
            page.StatusIsError = true;
        }
    }

    /// <summary>Selects the page registered for a view-model type and returns that page's one
    /// retained instance.</summary>
    public T Navigate<T>() where T : PageViewModel
    {
        var item = Items.First(i => i.ViewModelType == typeof(T));
        // Setting Selected runs OnSelectedChanged, which creates and stores the instance before
        // the cast below reads it.
        Selected = item;
        return (T)item.Instance!;
    }

    [ObservableProperty] private NavItem? _selected;
    [ObservableProperty] private PageViewModel? _current;
    [ObservableProperty] private bool _notificationsOpen;
    [ObservableProperty] private string _transferChip = "";

    partial void OnSelectedChanged(NavItem? value)
    {
        if (value is null) return;
        // The instance is kept on the NavItem, so a page keeps its state across navigation.
        // Activation is started and deliberately not awaited.
        try { Current = value.Instance ??= (PageViewModel)Activator.CreateInstance(value.ViewModelType)!; ActivateAsync(Current); }
        catch (Exception ex)
        {
            // A page that can't even be constructed is logged (not swallowed) and reported in a dialog.
            var inner = ex.InnerException ?? ex;
            // Activator wraps constructor exceptions in TargetInvocationException, so the inner
            // exception holds the real cause.
            AppLog.Error($"Opening page {value.Title} failed", inner);
            MessageBox.Show($"The {value.Title} page could not be opened: {inner.Message}", "ZENLAVIA");
        }
    }

    /// <summary>
    /// IsSessionsActive is computed from Current, so it needs its own change notification.
    /// </summary>
    partial void OnCurrentChanged(PageViewModel? value) => OnPropertyChanged(nameof(IsSessionsActive));

    [RelayCommand]
    private void ToggleNotifications()
    {
        NotificationsOpen = !NotificationsOpen;
        // Closing the panel changes nothing. Only opening it marks items read.
        if (!NotificationsOpen) return;
        // Opening the panel marks everything read: no bell dot nobody clears.
        S.Ws.Repo.Execute("UPDATE notifications SET read=1 WHERE read=0");
        // The database is updated first, then the in-memory items and the badge count are brought
        // in line with it.
        foreach (var n in State.Notifications) n.Read = true;
        State.UnreadNotifications = 0;
    }

    [RelayCommand]
    private void ReloadHosts() => State.Reload(S);
}
