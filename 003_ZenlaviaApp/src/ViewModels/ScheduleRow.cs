using Zenlavia.Core;

namespace Zenlavia.App.ViewModels;

/// <summary>
/// One row of the Schedules grid: a schedule with its payload text and targets.
/// </summary>
public sealed class ScheduleRow
{
    public ScheduleRow(Schedule schedule, string payloadText, string targets)
    {
        Schedule = schedule;
        PayloadText = payloadText;
        Targets = targets;
    }

    public Schedule Schedule { get; }
    public string PayloadText { get; }
    public string Targets { get; }

    /// <summary>
    /// Computed on each read, not stored; this class raises no change notice, so rows must be
    /// rebuilt to refresh.
    /// </summary>
    public string EnabledText => Schedule.Enabled ? "Yes" : "No";
}
