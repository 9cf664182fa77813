using System.Drawing.Imaging;
using WinBitmap = System.Drawing.Bitmap;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Zenlavia.Recording;

/// <summary>
/// Captures frames from a surface into JPEG stills and encodes them into an .mp4 once capture stops.
/// </summary>
public sealed class SessionRecorder : IAsyncDisposable
{
    private readonly IFrameSource _source;
    private readonly string _outputPath, _frameDir;
    private readonly int _fps;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _inGap;
    private int _gaps;
    private readonly List<(long ms, int file)> _frames = new();          // time + which frame file is on screen then
    private readonly List<Marker> _markers = new();
    private readonly System.Threading.Lock _lock = new();                // frames and markers are touched from the capture loop and callers
    private readonly System.Diagnostics.Stopwatch _clock = new();

    /// Elapsed time of the recording (stopped in <see cref="StopAsync"/>). <see cref="Marker.OffsetMs"/> shares this clock.
    public TimeSpan Elapsed => _clock.Elapsed;

    /// Raised every capture iteration with the elapsed recording time.
    public event Action<TimeSpan>? Tick;

    public SessionRecorder(IFrameSource source, string outputPath, int fps = 5)
    {
        // The rate is kept between 1 and 30; it sets both the capture interval and the video frame
        // rate.
        if (fps is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(fps));
        _source = source;
        _outputPath = outputPath;
        _fps = fps;
        // Each recorder gets its own folder under the temp root, and its name matches the pattern
        // that SweepOrphans looks for.
        _frameDir = Path.Combine(Path.GetTempPath(), "zenlavia-rec-" + Guid.NewGuid().ToString("N"));
    }

    public bool IsRecording => _loop is { IsCompleted: false };
    /// First capture failure — when set, the capture loop stopped on its own.
    public string? CaptureFault { get; private set; }

    /// <summary>Deletes frame directories under the temp root whose last write is older than <paramref name="olderThan"/>.</summary>
    public static int SweepOrphans(TimeSpan olderThan)
    {
        int n = 0;
        try
        {
            foreach (var d in Directory.EnumerateDirectories(Path.GetTempPath(), "zenlavia-rec-*"))
            {
                // Folders whose last write is newer than the limit are skipped, because they may
                // belong to a recording that is still running.
                try { if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(d) < olderThan) continue;
                      // A folder that is locked or denied is left alone, and the sweep moves on to
                      // the next one.
                      Directory.Delete(d, true); n++; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return n;
    }

    public void Start()
    {
        if (_loop is not null) throw new InvalidOperationException("Already started.");
        Directory.CreateDirectory(_frameDir);
        // This creates the output folder early, so a bad path fails here and not after the whole
        // capture is done.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_outputPath))!);
        _cts = new CancellationTokenSource();
        _clock.Start();
        AddMarker("start", "Recording started");
        _loop = Task.Run(() => CaptureLoop(_cts.Token));
    }

    public void AddMarker(string kind, string text)
    {
        lock (_lock) _markers.Add(new Marker(_clock.ElapsedMilliseconds, kind, text));
    }

    private async Task CaptureLoop(CancellationToken ct)
    {
        var interval = TimeSpan.FromMilliseconds(1000.0 / _fps);
        using var bmp = new WinBitmap(_source.FrameSize.Width, _source.FrameSize.Height, PixelFormat.Format32bppPArgb);
        var encoder = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
        int index = 0;
        // Adding a fixed interval each pass keeps a steady 200 ms cadence at 5 fps, even when a
        // capture or save takes part of that time.
        var next = TimeSpan.Zero;                                        // cadence advances on the scheduler, not the clock
        while (!ct.IsCancellationRequested)
        {
            // The timestamp is read before the capture, so a slow save does not push the frame
            // later on the timeline.
            long ms = _clock.ElapsedMilliseconds;
            bool got;
            try { got = _source.TryCapture(bmp); }
            catch { got = false; }                                       // a failing source counts as not visible
            if (got)
            {
                // A gap ends only on a successful capture, so a "gap" marker is always followed by
                // at most one "resume".
                if (_inGap) { _inGap = false; AddMarker("resume", "Capture resumed"); }
                try { bmp.Save(Path.Combine(_frameDir, $"f{index:D7}.jpg"), encoder, ep); }
                // Disk full or the temp root gone: stop capturing but KEEP what was captured.
                catch (Exception ex) when (ex is IOException or ExternalException or UnauthorizedAccessException)
                { CaptureFault = "Capture stopped: " + ex.Message; AddMarker("fault", CaptureFault); return; }
                // The frame is listed only after its file is saved, so the encoder never looks up
                // a file that was not written.
                lock (_lock) _frames.Add((ms, index));
                index++;
            }
            else if (!_inGap) { _inGap = true; _gaps++; AddMarker("gap", "Session window not visible; capture paused"); }

            try { Tick?.Invoke(_clock.Elapsed); } catch { /* stats UI must never end a recording */ }

            next += interval;
            var wait = next - _clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            else if (wait < -interval) next = _clock.Elapsed;            // fell behind — don't spin trying to catch up
        }
    }

    public async Task<RecordingResult> StopAsync()
    {
        if (_cts is null || _loop is null) throw new InvalidOperationException("Not started.");
        AddMarker("stop", "Recording stopped");
        _cts.Cancel();
        try
        {
            // StopAsync and DisposeAsync are the only callers of this, and they catch a loop
            // failure here and record it as a fault rather than losing the frames.
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex) { CaptureFault ??= "Capture stopped: " + ex.Message; }
            finally { _clock.Stop(); }

            var total = _clock.Elapsed;
            List<(long ms, int file)> frames;
            lock (_lock) frames = _frames.ToList();
            // With no frames there is nothing to encode; the captured fault message is shown first
            // if there is one.
            if (frames.Count == 0)
                throw new InvalidOperationException(
                    CaptureFault ?? "No frames were captured; the session window was never visible.");

            try { await EncodeAsync(frames, total).ConfigureAwait(false); }
            catch
            {
                // A failed encode must not leave a partial video behind.
                try { File.Delete(Path.GetFullPath(_outputPath)); } catch (IOException) { }
                throw;
            }

            List<Marker> markers;
            lock (_lock) markers = _markers.ToList();
            return new RecordingResult(_outputPath, total, markers, frames.Count, _gaps);
        }
        finally
        {
            // The frame folder is removed whether encoding succeeded or failed.
            try { Directory.Delete(_frameDir, true); } catch { /* best-effort cleanup */ }
        }
    }


    /// <summary>Constant-frame-rate stills → H.264/MP4 via the Windows encoder.</summary>
    /// <remarks>Decodes one frame at a time on the encoder's own sample requests. Each output slot shows the latest
    /// frame captured by its time and the last one holds to <paramref name="total"/>, which reproduces capture
    /// cadence and gaps.</remarks>
    private async Task EncodeAsync(List<(long ms, int file)> frames, TimeSpan total)
    {
        var size = _source.FrameSize;
        uint w = (uint)size.Width, h = (uint)size.Height;
        var frameTicks = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / _fps);
        // The slot count comes from the total elapsed time, not from the number of captures, so
        // pauses keep their length. For 12.3 s at 5 fps that is 62 slots, and never fewer than
        // one.
        int outputFrames = Math.Max(1, (int)Math.Round(total.TotalSeconds * _fps));

        var props = Windows.Media.MediaProperties.VideoEncodingProperties.CreateUncompressed(
            Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8, w, h);
        props.FrameRate.Numerator = (uint)_fps;
        props.FrameRate.Denominator = 1;
        var source = new Windows.Media.Core.MediaStreamSource(new Windows.Media.Core.VideoStreamDescriptor(props))
        {
            BufferTime = TimeSpan.Zero, Duration = total,
        };
        int outIndex = 0, src = 0, lastFrame = -1;
        byte[]? lastPixels = null;
        source.SampleRequested += (_, e) =>
        {
            // A null sample ends the stream once every slot has been sent.
            if (outIndex >= outputFrames) { e.Request.Sample = null; return; }
            // Output slot times are derived from the index alone, so at 5 fps slot 7 wants the
            // frame on screen at 7 * 1000 / 5 = 1400 ms.
            long wantMs = outIndex * 1000L / _fps;
            while (src + 1 < frames.Count && frames[src + 1].ms <= wantMs) src++;
            // Decode again only when the slot moves to a new file; repeated slots reuse the same
            // pixel buffer.
            if (frames[src].file != lastFrame || lastPixels is null)
            {
                lastPixels = LoadBgra(Path.Combine(_frameDir, $"f{frames[src].file:D7}.jpg"),
                    (int)w, (int)h);
                lastFrame = frames[src].file;
            }
            var s = Windows.Media.Core.MediaStreamSample.CreateFromBuffer(
                lastPixels.AsBuffer(), TimeSpan.FromTicks((long)frameTicks.Ticks * outIndex));
            s.Duration = frameTicks;
            e.Request.Sample = s;
            outIndex++;
        };

        var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(
            Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);
        profile.Audio = null;
        profile.Video!.Width = w;
        profile.Video.Height = h;
        profile.Video.FrameRate.Numerator = (uint)_fps;
        profile.Video.FrameRate.Denominator = 1;
        // At 1280x720 and 5 fps this gives 576,000 bits per second; smaller frames are raised to
        // 500,000.
        profile.Video.Bitrate = Math.Max(500_000u, (w * h * (uint)_fps) / 8);   // ~1/8 bit per pixel per frame

        var outPath = Path.GetFullPath(_outputPath);
        // The output is created with CreateNew, so any older file at that path has to be removed
        // first.
        if (File.Exists(outPath)) File.Delete(outPath);
        var stream = new FileStream(outPath, FileMode.CreateNew, FileAccess.ReadWrite);
        Exception? error = null;
        try
        {
            using var dest = stream.AsRandomAccessStream();
            var transcoder = new Windows.Media.Transcoding.MediaTranscoder { HardwareAccelerationEnabled = true };
            var prep = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, dest, profile);
            if (!prep.CanTranscode)
                throw new InvalidOperationException("The Windows encoder cannot encode this recording: "
                                                    + prep.FailureReason);
            await prep.TranscodeAsync();
        }
        catch (Exception ex) { error = ex; }
        // Close the output before rethrowing, so a failed encode does not leave the file locked for its cleanup.
        if (stream is not null) await stream.DisposeAsync();
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// Decodes one JPEG frame to the BGRA byte[] the encoder's input stream wants.
    private static byte[] LoadBgra(string path, int w, int h)
    {
        using var src = new WinBitmap(path);
        using var canvas = new WinBitmap(w, h, PixelFormat.Format32bppPArgb);   // same format the capture bitmap uses
        using (var g = System.Drawing.Graphics.FromImage(canvas))
            g.DrawImage(src, 0, 0, w, h);
        var bits = canvas.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // The buffer is tightly packed, w * h * 4 bytes, which is the size a Bgra8 frame of
            // the stream needs.
            var bgra = new byte[w * h * 4];
            for (int y = 0; y < h; y++)                 // rows are padded to stride — copy only the real width
                Marshal.Copy(bits.Scan0 + y * bits.Stride, bgra, y * w * 4, w * 4);
            return bgra;
        }
        finally { canvas.UnlockBits(bits); }
    }

    /// Reads the duration of a finished video file.
    public static async Task<TimeSpan> ReadDurationAsync(string path)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        return (await file.Properties.GetVideoPropertiesAsync()).Duration;
    }

    public async ValueTask DisposeAsync()
    {
        // If the loop is still running it is cancelled and awaited before its folder is deleted.
        if (IsRecording)
        {
            _cts?.Cancel();
            try { await _loop!.ConfigureAwait(false); } catch { }
        }
        _cts?.Dispose();
        try { if (Directory.Exists(_frameDir)) Directory.Delete(_frameDir, true); } catch { /* best-effort cleanup */ }
    }
}
