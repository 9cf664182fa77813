namespace Zenlavia.Core;

/// <summary>
/// Chooses a Chromium window size for a given display-tab slot, independent of
/// any UI framework so it can be unit tested. Sizes are rounded down to even numbers.
/// </summary>
public static class DisplaySizing
{
    public const int MinWidth = 800, MinHeight = 600, Max = 8192;

    /// <summary>
    /// Computes the window size from the tab presenter's laid-out size and the
    /// DPI scale. NaN or a non-positive scale falls back to the minimum window.
    /// </summary>
    public static (int width, int height) Target(double tabWidth, double tabHeight, double dpiScale)
    {
        // Infinity is not caught here; it passes through the clamps and the cast.
        if (double.IsNaN(tabWidth) || double.IsNaN(tabHeight) || dpiScale <= 0d)
            return (MinWidth, MinHeight);

        // Clamping to the minimum comes before the even rounding; both minimums are already even,
        // so they survive "& ~1".
        var width = (int)Math.Max(MinWidth, tabWidth * dpiScale) & ~1;
        var height = (int)Math.Max(MinHeight, tabHeight * dpiScale) & ~1;
        // The cap is applied last and 8192 is even, so the result stays even. Example: 1001 wide
        // at scale 1.5 gives 1501.5, then 1500.
        return (Math.Min(width, Max), Math.Min(height, Max));
    }

    /// <summary>
    /// True when the change in width or height is 8 or more pixels.
    /// </summary>
    public static bool ShouldResize((int width, int height) current, (int width, int height) target) =>
        Math.Abs(current.width - target.width) >= 8 || Math.Abs(current.height - target.height) >= 8;
}
