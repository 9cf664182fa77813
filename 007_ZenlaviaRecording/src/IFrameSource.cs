using System.Drawing;

namespace Zenlavia.Recording;

/// <summary>A surface that can paint itself into a bitmap — the recorder never touches a window.</summary>
public interface IFrameSource
{
    Size FrameSize { get; }
    /// Returns false if the surface can't be captured right now (minimized/hidden → timer-only gap).
    bool TryCapture(Bitmap target);
}
