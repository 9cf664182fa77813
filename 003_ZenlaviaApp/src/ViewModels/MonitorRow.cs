/*
 * Wraps a monitor definition and host name as one grid row, seeding state and last-check time from
 * the definition and leaving availability unset. The generated State and Availability properties
 * also raise change notifications for StateText and AvailabilityText, so the grid refreshes those
 * texts too.
 */
using Zenlavia.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenlavia.App.ViewModels;

/// <summary>
/// One row of the Monitors grid. Pure view data.
/// </summary>
public sealed partial class MonitorRow : ObservableObject
{
    public MonitorRow(MonitorDefinition def, string hostName)
    {
        Def = def;
        HostName = hostName;
        _state = def.LastState;
        _lastCheckMs = def.LastCheckMs;
        // NaN marks availability as not yet known, so AvailabilityText shows "-" until a value is
        // assigned.
        _availability = double.NaN;
    }

    public MonitorDefinition Def { get; }
    public string HostName { get; }

    public string KindText => Def.Kind.ToString();

    /// <summary>
    /// Only DiskFree shows a threshold; for example, 12.34 formats as "12.3% free".
    /// </summary>
    public string ThresholdText => Def.Kind == MonitorKind.DiskFree
        ? $"{Def.Threshold:0.#}% free"
        : "";

    /// <summary>
    /// 1 maps to Up, 0 to Down, and any other value to Unknown.
    /// </summary>
    public string StateText => State switch
    {
        1 => "Up",
        0 => "Down",
        _ => "Unknown",
    };

    public string AvailabilityText =>
        double.IsNaN(Availability) ? "-" : Availability.ToString("0.0") + "%";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText))]
    private int _state;

    [ObservableProperty]
    private long? _lastCheckMs;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AvailabilityText))]
    private double _availability;
}
