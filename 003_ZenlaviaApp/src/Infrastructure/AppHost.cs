using Zenlavia.Core;
using Zenlavia.Data;
using Zenlavia.Recording;
using Zenlavia.Services;
using Microsoft.Data.Sqlite;

namespace Zenlavia.App.Infrastructure;

/// <summary>
/// The technician working in this program; the name defaults to the Windows user name.
/// </summary>
public sealed class SettingsTechnician : ICurrentTechnician
{
    public long? Id { get; set; }
    public string Name { get; set; } = Environment.UserName;
}

/// <summary>
/// Stores new notifications and raises them on the UI thread.
/// </summary>
public sealed class AppNotifier : INotifier
{
    public Repository? Repo { get; set; }

    public event Action<AppNotification>? Raised;

    public void Notify(AppNotification n)
    {
        // Only a notification with Id 0 is stored, so one already saved is not inserted twice. A
        // storage failure is logged, and the notification is still raised.
        try { if (n.Id == 0) { Repo?.Insert(n); } }
        catch (Exception e) { AppLog.Warn($"Could not store notification: {e.Message}"); }
        // The event is queued on the UI thread. When no application is running, nothing is raised.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Raised?.Invoke(n));
    }
}
