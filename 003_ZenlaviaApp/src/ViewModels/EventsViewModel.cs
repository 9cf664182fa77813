using Zenlavia.Core;
using Zenlavia.Remote;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenlavia.App.ViewModels;

/// <summary>One host in the Events picker, with a checkbox state.</summary>
public sealed partial class HostChoice : ObservableObject
{
    public HostChoice(HostView view) { View = view; }
    public HostView View { get; }
    public ManagedHost Host => View.Host;
    /// <summary>
    /// Without a customer name the row shows only the host's own text.
    /// </summary>
    public string Display => string.IsNullOrEmpty(View.CustomerName) ? $"{Host}" : $"{Host}  ({View.CustomerName})";
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One row of the merged, aged event list.</summary>
public sealed class EventRow
{
    public EventRow(EventRecordInfo e) { Source = e; Summary = FirstLine(e.Message); }
    public EventRecordInfo Source { get; }
    /// <summary>
    /// Shown in the viewer's local zone; the offset changes but the instant stays the same, so
    /// sorting by this value matches sorting by the source time.
    /// </summary>
    public System.DateTimeOffset Time => Source.Time.ToLocalTime();
    public string Host => Source.Host;
    public string Level => Source.LevelText;
    public int LevelValue => Source.Level;
    public int Id => Source.Id;
    public string Provider => Source.Provider;
    public string Summary { get; }

    private static string FirstLine(string? m)
    {
        // A null, empty or whitespace-only message gives an empty summary rather than null.
        if (string.IsNullOrWhiteSpace(m)) return "";
        // Cuts at the first CR or LF, so a Windows CRLF ending and a bare LF both end the summary;
        // a message with no line break is used whole.
        int nl = m.IndexOfAny(new[] { '\r', '\n' });
        return (nl < 0 ? m : m[..nl]).Trim();
    }
}

/// <summary>A host's result in the Events picker.</summary>
public sealed record EventHostStatusRow(string Host, string Status);

/// <summary>One row of the cross-host grouping table.</summary>
public sealed record EventCompareRow(string Provider, int EventId, string Level, int HostCount, string Counts);

/// <summary>One row of the per-host dashboard.</summary>
public sealed record EventDashRow(string Host, string Log, string Critical, string Error, string State);
