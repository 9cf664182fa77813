namespace Zenlavia.Transfer;

/// <summary>The state a drop share can be in.</summary>
public enum DropState
{
    /// <summary>
    /// Values are explicit, so a stored or transmitted number keeps its meaning if members are
    /// reordered.
    /// </summary>
    Ready = 0,
    SwitchedOff = 1,
    LocalDrivesShared = 2,
    Unavailable = 3,
}
