/*
 * Captures mono 16-bit microphone audio at 48 kHz, cuts it into 10 ms frames, copies each frame to
 * both stereo channels and encodes it as a fixed 40-byte Opus packet for the caller's send
 * delegate. The wave-in capture callbacks add bytes to a growable pending buffer under a lock and
 * push finished packets into a bounded channel. A background loop, started in the constructor,
 * drains that channel and awaits the send delegate. Start begins recording, and Dispose stops
 * capture, completes the channel and cancels the sender before waiting briefly for it to end.
 */
using System.Threading.Channels;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;

namespace DilemmaRemotePlayHost;

internal sealed class PlayStationMicrophoneInput : IDisposable
{
    public const int SampleRate = 48_000;
    public const int CaptureChannels = 1;
    public const int EncodeChannels = 2;
    public const int FrameSamples = 480;
    /// <summary>
    /// 480 samples × 1 channel × 2 bytes = 960 bytes, which is 10 ms of mono audio at 48 kHz.
    /// </summary>
    public const int FrameBytes = FrameSamples * CaptureChannels * sizeof(short);
    /// <summary>
    /// At a constant 32 kbit/s, one 10 ms frame is 32,000 × 0.01 / 8 = 40 bytes, so every accepted
    /// packet has exactly this length.
    /// </summary>
    public const int OpusUnitBytes = 40;

    private readonly CancellationTokenSource _lifetime = new();
    private readonly WaveInEvent _waveIn;
    private readonly OpusEncoder _encoder;
    private readonly Func<byte[], CancellationToken, Task> _sendAsync;
    private readonly Channel<byte[]> _frames;
    private readonly Task _senderTask;
    private readonly object _pcmLock = new();
    /// <summary>
    /// Holds captured bytes that do not yet fill a whole frame; it starts at four frames, only
    /// grows, and is guarded by _pcmLock.
    /// </summary>
    private byte[] _pending = new byte[FrameBytes * 4];
    private int _pendingCount;
    private bool _started;
    private bool _disposed;

    public PlayStationMicrophoneInput(string deviceId, string deviceName, Func<byte[], CancellationToken, Task> sendAsync)
    {
        _sendAsync = sendAsync ?? throw new ArgumentNullException(nameof(sendAsync));
        // With both VBR and constrained VBR off, the bitrate is constant, which keeps each encoded
        // frame at OpusUnitBytes.
        _encoder = new OpusEncoder(SampleRate, EncodeChannels, OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY)
        {
            Bitrate = 32_000,
            UseVBR = false,
            UseConstrainedVBR = false,
            Complexity = 5,
            SignalType = OpusSignal.OPUS_SIGNAL_VOICE,
            LSBDepth = 16,
        };

        // -1 keeps NAudio on the default input device; an empty, "default" or non-numeric id all
        // fall back to it.
        int selectedDevice = -1;
        if (!string.IsNullOrWhiteSpace(deviceId)
            && !string.Equals(deviceId, "default", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(deviceId, out int parsedDevice))
        {
            selectedDevice = parsedDevice;
        }

        _waveIn = new WaveInEvent
        {
            DeviceNumber = selectedDevice,
            WaveFormat = new WaveFormat(SampleRate, 16, CaptureChannels),
            BufferMilliseconds = 20,
            NumberOfBuffers = 3,
        };
        _waveIn.DataAvailable += WaveIn_DataAvailable;
        _waveIn.RecordingStopped += WaveIn_RecordingStopped;

        // With DropOldest, TryWrite still succeeds when eight packets are already waiting: it
        // discards the oldest, so the capture callback never blocks on a slow sender.
        _frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 8)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        // The sender loop exists from construction, waiting for packets even if Start is never
        // called; Dispose is what ends it.
        _senderTask = Task.Run(SenderLoopAsync);
        DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Default Windows Input" : deviceName;
    }

    public string DeviceName { get; }

    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        // Repeat calls return at once after a successful start; _started is set only after
        // StartRecording succeeds, so a failed start can be tried again.
        if (_started)
        {
            return;
        }

        try
        {
            _waveIn.StartRecording();
            _started = true;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"Could not start PS5 Remote Play microphone capture on '{DeviceName}': {exception.Message}", exception);
        }
    }

    private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_disposed || e.BytesRecorded <= 0)
        {
            return;
        }

        // The lock makes appending and frame extraction one step, keeping _pendingCount consistent
        // with _pending even if callbacks overlap.
        lock (_pcmLock)
        {
            EnsurePendingCapacity(_pendingCount + e.BytesRecorded);
            Buffer.BlockCopy(e.Buffer, 0, _pending, _pendingCount, e.BytesRecorded);
            _pendingCount += e.BytesRecorded;

            int offset = 0;
            // Example: 100 leftover bytes plus 1,920 new ones give 2,020; two frames are taken
            // (offset 1,920) and 100 bytes carry over.
            while (_pendingCount - offset >= FrameBytes)
            {
                short[] mono = new short[FrameSamples];
                Buffer.BlockCopy(_pending, offset, mono, 0, FrameBytes);
                offset += FrameBytes;

                // The encoder was created for two channels, so each mono sample is written to both
                // the left and right slots.
                short[] stereo = new short[FrameSamples * EncodeChannels];
                for (int index = 0; index < FrameSamples; index++)
                {
                    stereo[index * 2] = mono[index];
                    stereo[index * 2 + 1] = mono[index];
                }

                byte[] encoded = new byte[OpusUnitBytes];
                int length;
                try
                {
                    length = _encoder.Encode(stereo, 0, FrameSamples, encoded, 0, encoded.Length);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine($"Remote Play microphone Opus encode failed: {exception.Message}");
                    // A frame that fails to encode or has the wrong length is skipped, but its PCM
                    // is still consumed, so later frames stay aligned.
                    continue;
                }

                if (length != OpusUnitBytes)
                {
                    Console.Error.WriteLine($"Remote Play microphone produced {length} Opus bytes; expected {OpusUnitBytes}.");
                    continue;
                }

                _frames.Writer.TryWrite(encoded);
            }

            // Leftover bytes are shifted to the front so the next callback appends directly after
            // them.
            if (offset > 0)
            {
                int remaining = _pendingCount - offset;
                if (remaining > 0)
                {
                    Buffer.BlockCopy(_pending, offset, _pending, 0, remaining);
                }
                _pendingCount = remaining;
            }
        }
    }

    private void WaveIn_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (!_disposed && e.Exception != null)
        {
            Console.Error.WriteLine($"Remote Play microphone capture stopped: {e.Exception.Message}");
        }
    }

    private async Task SenderLoopAsync()
    {
        try
        {
            // The loop ends when the writer is completed and drained, or when the lifetime token
            // is cancelled.
            await foreach (byte[] frame in _frames.Reader.ReadAllAsync(_lifetime.Token))
            {
                try
                {
                    await _sendAsync(frame, _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine($"Remote Play microphone send failed: {exception.Message}");
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private void EnsurePendingCapacity(int required)
    {
        if (_pending.Length >= required)
        {
            return;
        }
        // Doubling avoids a resize on every callback; Math.Max covers one callback larger than
        // twice the current buffer.
        Array.Resize(ref _pending, Math.Max(required, _pending.Length * 2));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // This is set first so a capture callback that arrives during teardown returns early.
        _disposed = true;
        try
        {
            if (_started)
            {
                _waveIn.StopRecording();
            }
        }
        catch
        {
        }
        _waveIn.DataAvailable -= WaveIn_DataAvailable;
        _waveIn.RecordingStopped -= WaveIn_RecordingStopped;
        _waveIn.Dispose();
        // Completing the writer lets ReadAllAsync finish once the channel is drained, while Cancel
        // interrupts any send still in progress.
        _frames.Writer.TryComplete();
        _lifetime.Cancel();
        try
        {
            // The wait for the sender lasts at most 500 ms, and its exceptions are swallowed so
            // Dispose itself does not throw before the token source is released.
            _senderTask.Wait(TimeSpan.FromMilliseconds(500));
        }
        catch
        {
        }
        _lifetime.Dispose();
    }
}
