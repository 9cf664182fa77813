namespace Zenlavia.Recording;

/// <summary>
/// A chapter marker: human text on the recording's timeline.
/// </summary>
/// <param name="OffsetMs">Milliseconds since recording start.</param>
/// <param name="Kind">Free-form kind label.</param>
/// <param name="Text">The marker content.</param>
public sealed record Marker(long OffsetMs, string Kind, string Text);

/// <summary>
/// Result of a completed recording session.
/// </summary>
/// <param name="Path">Path of the written recording.</param>
/// <param name="Duration">Total recorded span.</param>
/// <param name="Markers">Chapter markers recorded during the session.</param>
/// <param name="FramesCaptured">Number of frames captured.</param>
/// <param name="GapCount">Count of gaps recorded.</param>
public sealed record RecordingResult(
    string Path,
    TimeSpan Duration,
    IReadOnlyList<Marker> Markers,
    int FramesCaptured,
    int GapCount);
