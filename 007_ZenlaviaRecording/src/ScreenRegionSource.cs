using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace Zenlavia.Recording;

/// <summary>
/// Frame source capturing an arbitrary screen region, supplied anew for every frame.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ScreenRegionSource : IFrameSource
{
    private readonly Func<Rectangle?> _region;

    /// <summary>Creates a capturer for a region supplier. The output stays fixed at <paramref name="frameSize"/>, rounded down to even dimensions.</summary>
    public ScreenRegionSource(Func<Rectangle?> region, Size frameSize)
    {
        _region = region;
        FrameSize = new Size(frameSize.Width & ~1, frameSize.Height & ~1); // even for the encoders
    }

    /// <inheritdoc />
    public Size FrameSize { get; }

    /// <inheritdoc />
    public bool TryCapture(Bitmap target)
    {
        var region = _region();
        // A null, empty or negative-sized region yields no frame instead of throwing.
        if (region is not { Width: > 0, Height: > 0 }) return false;

        using var g = Graphics.FromImage(target);
        // An exact size match copies straight into the target and skips the scratch bitmap and
        // scaling.
        if (region.Value.Size == target.Size)
        {
            g.CopyFromScreen(region.Value.Location, Point.Empty, region.Value.Size);
            return true;
        }

        using var shot = new Bitmap(region.Value.Width, region.Value.Height, PixelFormat.Format32bppArgb);
        using (var sg = Graphics.FromImage(shot))
            sg.CopyFromScreen(region.Value.Location, Point.Empty, region.Value.Size);

        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        g.Clear(Color.Black);
        // Uniform fit factor that keeps the aspect ratio; e.g. a 1920x1080 region into 1280x720
        // gives 0.667 and a full frame, while 800x800 gives 0.9 and a 720x720 image.
        double scale = Math.Min(target.Width / (double)region.Value.Width, target.Height / (double)region.Value.Height);
        int w = (int)(region.Value.Width * scale), h = (int)(region.Value.Height * scale);
        // Halving the leftover width and height centres the image; the strips it leaves stay black
        // from the clear.
        g.DrawImage(shot, (target.Width - w) / 2, (target.Height - h) / 2, w, h);
        return true;
    }
}
