/*
 * WPF one-way converters that turn bools, strings, counts, durations, timestamps, byte sizes and
 * transfer records into visibility values or display text. Every ConvertBack returns
 * Binding.DoNothing, so bindings never write back. Most converters return an empty string for
 * values of an unexpected type.
 */
using Zenlavia.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zenlavia.App.Infrastructure;

/// <summary>bool → Visibility, optionally inverted.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The bool is XORed with Invert. A non-bool value counts as false, so with Invert set, null
    /// shows as Visible.
    /// </summary>
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is bool b && b) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Non-empty string → Visible, empty/null → Collapsed.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any non-null value that is not an empty string, including non-string objects, is Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null or string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>0 → Visible, any positive count → Collapsed.</summary>
public sealed class ZeroToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a positive int collapses. Zero, negatives and non-int values such as a long all give
    /// Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int i && i > 0 ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Seconds / TimeSpan / long-ms → "1h 2m", "3m 4s", "2d 3h 4m".</summary>
public sealed class DurationConverter : IValueConverter
{
    /// <summary>
    /// Worked examples: 90061 s gives "1d 1h 1m", 3725 s gives "1h 2m", and 65 s gives "1m 5s".
    /// Seconds are dropped once the span reaches an hour.
    /// </summary>
    public static string Format(TimeSpan t) =>
        t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m"
            : t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m"
            : $"{t.Minutes}m {t.Seconds}s";
    /// <summary>
    /// A long is read as milliseconds and an int as seconds. Any other numeric type gives "".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        TimeSpan t => Format(t),
        long ms => Format(TimeSpan.FromMilliseconds(ms)),
        int s => Format(TimeSpan.FromSeconds(s)),
        _ => "",
    };
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Epoch-ms (or DateTimeOffset) → local "yyyy-MM-dd HH:mm:ss", blank when unset.</summary>
public sealed class EpochConverter : IValueConverter
{
    /// <summary>
    /// Zero or negative milliseconds count as unset and give blank. The pattern is fixed, and the
    /// culture affects only the separators.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        long ms when ms > 0 => Time.FromMs(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", culture),
        DateTimeOffset t => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", culture),
        _ => "",
    };
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bytes → human-readable ("12.3 MB").</summary>
public sealed class BytesConverter : IValueConverter
{
    /// <summary>
    /// Divides by 1024 until below 1024 or the unit reaches TB. For example, 12,900,000 becomes
    /// 12.30 and prints "12.3 MB", while 512 prints "512 B" with no decimal. Math.Abs lets negative
    /// sizes scale the same way.
    /// </summary>
    public static string Format(double b)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        while (Math.Abs(b) >= 1024 && i < units.Length - 1) { b /= 1024; i++; }
        return i == 0 ? $"{b:0} {units[i]}" : $"{b:0.0} {units[i]}";
    }
    /// <summary>
    /// Null gives "". Other values are converted with the invariant culture.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value == null ? "" : Format(System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Transfer record → its route wording, built from its source and destination.</summary>
public sealed class RouteOfConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a TransferRecord gives "".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is TransferRecord r ? Zenlavia.Transfer.TransferRoute.Of(r.SourceUri, r.DestUri) : "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
