using System.Globalization;

namespace Zenlavia.Core;

/// <summary>
/// The promotion rules, in one place. A request may ask for a level, but a
/// multi-target call or a device-agent script is promoted here, never trusted
/// from the caller.
/// </summary>
public static class DangerPolicy
{
    /// <summary>
    /// Above this many targets the confirmation phrase becomes the number of
    /// targets instead of a word.
    /// </summary>
    public const int TypedCountThreshold = 10;

    /// <summary>The level an action will actually be gated at.</summary>
    public static DangerLevel Effective(ActionRequest r)
    {
        // Starts from the declared level; the rules below only raise it, never lower it.
        var level = r.Danger;

        // A device-agent script runs on hardware the CALMEDEX host cannot see:
        // at least a change, whatever the action declared.
        if (r.IsUserScript && level < DangerLevel.Change)
            level = DangerLevel.Change;

        // More than one place at once is never a single click.
        if (r.Targets.Count > 1 && level >= DangerLevel.Change)
            level = DangerLevel.Disruptive;

        // Order matters: the script rule runs first, so a lowest-level script on two targets
        // becomes Change, then Disruptive.
        return level;
    }

    /// <summary>
    /// The word the user must type. Null below Disruptive, unless the action runs over a public range,
    /// where even a lone target at the lowest level still asks.
    /// </summary>
    public static string? RequiredPhrase(ActionRequest r, DangerLevel effective)
    {
        // A PublicRange action below Disruptive still falls through to a count or a verb.
        if (effective < DangerLevel.Disruptive && !r.PublicRange)
            return null;

        // Past the threshold the user types the number of targets.
        if (r.Targets.Count > TypedCountThreshold)
            return r.Targets.Count.ToString(CultureInfo.InvariantCulture);

        // The verb is trimmed and lower-cased, so " Reboot " asks for "reboot". With 11 or more
        // targets the count replaces the verb, e.g. "11".
        return string.IsNullOrWhiteSpace(r.Verb) ? "confirm" : r.Verb.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Whether an action runs behind the confirm gate at all. A public range action always asks,
    /// even over a single target and at the lowest level.
    /// </summary>
    public static bool NeedsConfirmation(ActionRequest r, DangerLevel effective) =>
        effective >= DangerLevel.Change || r.PublicRange;
}
