namespace Zenlavia.Core;

/// <summary>Single time source, UTC unix milliseconds.</summary>
public static class Time
{
    /// <summary>Current UTC time in unix milliseconds.</summary>
    public static long NowMs => Now().ToUnixTimeMilliseconds();

    /// <summary>Converts unix milliseconds to an offset-aware UTC time.</summary>
    public static DateTimeOffset FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms);

    /// <summary>
    /// This nullable overload lets optional timestamps such as EndMs convert without a null check
    /// at each call site.
    /// </summary>
    public static DateTimeOffset? FromMs(long? ms) =>
        ms is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms.Value);

    /// <summary>Overridable clock so tests can be deterministic.</summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
}
