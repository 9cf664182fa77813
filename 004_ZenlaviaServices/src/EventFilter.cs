namespace Zenlavia.Services;

/// <summary>
/// A serialisable Windows Event Log query object, deliberately mirroring what
/// <c>Get-WinEvent</c> accepts in its hashtable filter.
/// </summary>
public sealed class EventFilter
{
    /// <summary>Log name. Defaults to System.</summary>
    public string LogName { get; set; } = "System";

    /// <summary>Numeric levels (1 = Critical, 2 = Error, 3 = Warning, 4 = Information). Empty = all.</summary>
    public int[] Levels { get; set; } = [];

    /// <summary>Provider name filter, if non-empty.</summary>
    public string? Provider { get; set; }

    /// <summary>Event ID filter, if non-empty.</summary>
    public int? EventId { get; set; }

    /// <summary>Start of the time window, if non-empty.</summary>
    public DateTime? From { get; set; }

    /// <summary>End of the time window, if non-empty.</summary>
    public DateTime? To { get; set; }

    /// <summary>Substring of the event's rendered message, if non-empty.</summary>
    public string? Text { get; set; }

    /// <summary>Cap on events returned, newest first.</summary>
    public int MaxEvents { get; set; } = 500;

    /// <summary>
    /// The parameters to pass to <c>Get-WinEvent -FilterHashtable</c>: only the
    /// constraints that are actually set, so a default filter returns everything.
    /// </summary>
    public Dictionary<string, object?> ToParameters()
    {
        // LogName and MaxEvents are always sent, so even a default filter targets one log with a
        // bounded result.
        var h = new Dictionary<string, object?>
        {
            ["LogName"] = LogName,
            ["MaxEvents"] = MaxEvents,
        };
        // An empty level array is left out entirely, which means every level rather than none.
        if (Levels.Length > 0)
        {
            h["Level"] = Levels;
        }

        // Blank or whitespace-only provider names are treated as unset.
        if (!string.IsNullOrWhiteSpace(Provider))
        {
            h["ProviderName"] = Provider;
        }

        // Null, zero and negative IDs are all skipped, so only positive IDs constrain the query.
        if (EventId is > 0)
        {
            h["EventId"] = EventId.Value;
        }

        // From and To are passed independently; either end of the window may be open.
        if (From is not null)
        {
            h["StartTime"] = From.Value;
        }

        if (To is not null)
        {
            h["EndTime"] = To.Value;
        }

        // Text is never added here, so message-substring matching has to happen outside this
        // hashtable.
        return h;
    }
}
