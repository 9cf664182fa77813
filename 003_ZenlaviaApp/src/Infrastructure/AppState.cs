/*
 * Holds the shell's observable host list, customer list, notifications and selection. Reload
 * refills them from the connection library and customer service, and CurrentHost gives pages
 * either the selected host or the local-machine entry.
 */
using System.Collections.ObjectModel;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenlavia.App.Infrastructure;

/// <summary>The shell's bindable state — one instance, owned by App.</summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Id 0 and always inserted first by Reload, so Hosts is never empty afterwards.
    /// </summary>
    public static readonly ManagedHost ThisPc = new()
        { Id = 0, Name = "This PC", Address = "localhost", Protocol = HostProtocol.LocalMachine };

    [ObservableProperty] private HostView _selectedHost = null!;
    [ObservableProperty] private string _recordingIndicator = "";
    [ObservableProperty] private int _unreadNotifications;

    public ObservableCollection<HostView> Hosts { get; } = new();
    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<AppNotification> Notifications { get; } = new();
    /// <summary>The host every host-scoped page acts on.</summary>
    public ManagedHost CurrentHost => SelectedHost?.Host ?? ThisPc;

    /// <summary>(Re)load host / customer caches from the database.</summary>
    public void Reload(AppServices s)
    {
        // Selection is restored by host id after the refill. On first load, or if that host is
        // gone, it falls back to Hosts[0], which is ThisPc.
        var selectedId = SelectedHost?.Host.Id;
        s.Library.Invalidate();
        Hosts.Clear();
        Hosts.Add(new HostView(ThisPc, "", "", ""));
        foreach (var h in s.Library.All()) Hosts.Add(h);

        Customers.Clear();
        foreach (var c in s.Customers.Customers()) Customers.Add(c);

        SelectedHost = Hosts.FirstOrDefault(h => h.Host.Id == selectedId) ?? Hosts[0];
    }
}
