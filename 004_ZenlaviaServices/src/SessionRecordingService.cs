using Zenlavia.Core;
using Zenlavia.Recording;

namespace Zenlavia.Services;

/// <summary>Raised when a session may not be recorded.</summary>
public sealed class RecordingNotAllowedException : Exception
{
    /// <summary>
    /// The message is shown as the reason recording was refused.
    /// </summary>
    public RecordingNotAllowedException(string message) : base(message) { }
}

/// <summary>A session that is currently being recorded.</summary>
public sealed class ActiveRecording(RecordingRecord record, SessionRecorder recorder)
{
    public RecordingRecord Record { get; } = record;
    public SessionRecorder Recorder { get; } = recorder;
    /// <summary>
    /// Markers go straight to the recorder passed in at construction.
    /// </summary>
    public void Mark(string kind, string text) => Recorder.AddMarker(kind, text);
    public string? Warning { get; set; }
}
