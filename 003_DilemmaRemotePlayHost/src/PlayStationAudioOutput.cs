/*
 * Decodes PS5 Remote Play Opus audio, then plays it and passes it on. SubmitPacket splits each
 * payload into fixed-size units, tags each audio and FEC unit with the frame index it carries, and
 * queues it. A background worker moves queued units into a reorder buffer keyed by frame index. It
 * starts once three frames are buffered, then decodes frames in wrapping 16-bit order and fills
 * short gaps with Opus loss concealment. Each decoded block goes to the optional WaveOut ring
 * buffer and to RemotePlayPcmBus, and Dispose completes the queue so the worker ends before output
 * is torn down.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Concentus.Structs;
using DilemmaAudio;
using NAudio.Wave;

namespace DilemmaRemotePlayHost;

internal sealed class PlayStationAudioOutput : IDisposable
{
    /// <summary>
    /// Distinct frames buffered before delivery starts; also the buffer depth below which a short
    /// gap waits for its FEC copy.
    /// </summary>
    private const int ReorderLookahead = 3;
    /// <summary>
    /// Largest gap, in frames, that is filled with concealment; larger gaps are jumped over, and
    /// the buffer is trimmed to this many entries.
    /// </summary>
    private const int ReorderLimit = 96;

    private readonly PlayStationAudioFormat _format;
    private readonly OpusDecoder _decoder;
    /// <summary>
    /// Bounded at 384 units; TryAdd without a timeout returns false at once when full, so overflow
    /// units are dropped rather than blocking the packet caller.
    /// </summary>
    private readonly BlockingCollection<EncodedUnit> _units = new(new ConcurrentQueue<EncodedUnit>(), 384);
    /// <summary>
    /// Reorder buffer keyed by target frame index, used by the worker thread.
    /// </summary>
    private readonly Dictionary<ushort, byte[]> _jitter = new();
    /// <summary>
    /// Scratch decode target sized for one frame of interleaved samples, reused for every frame.
    /// </summary>
    private readonly short[] _pcm;
    private readonly Thread _worker;
    private readonly PcmRingWaveProvider? _playback;
    private readonly WaveOutEvent? _output;
    /// <summary>
    /// Next frame index to deliver; wraps at 65536.
    /// </summary>
    private ushort _expected;
    private bool _started;
    /// <summary>
    /// Cleared for good by the first frame index above 32768; while set, FEC units whose target
    /// would be zero or wrap below it are skipped.
    /// </summary>
    private bool _startupFec = true;
    /// <summary>
    /// Volatile because Dispose sets it while the worker and the packet caller read it on other
    /// threads.
    /// </summary>
    private volatile bool _disposed;

    internal PlayStationAudioOutput(
        PlayStationAudioFormat format,
        string deviceId,
        string deviceName,
        bool playbackEnabled = true)
    {
        // Opus decodes only these rates, and 5760 samples is 120 ms at 48 kHz, the longest Opus
        // frame.
        if (format.Channels is < 1 or > 2 ||
            format.Bits != 16 ||
            format.SampleRate is not (8000 or 12000 or 16000 or 24000 or 48000) ||
            format.FrameSize == 0 ||
            format.FrameSize > 5760)
        {
            throw new InvalidOperationException("Unsupported PS5 Remote Play audio format.");
        }

        _format = format;
        _decoder = new OpusDecoder((int)format.SampleRate, format.Channels);
        _pcm = new short[format.FrameSize * format.Channels];
        if (playbackEnabled)
        {
            // -1 selects the default device in NAudio; blank, "default" or non-numeric IDs fall
            // back to it.
            var outputDevice = -1;
            if (!string.IsNullOrWhiteSpace(deviceId) && deviceId != "default" && int.TryParse(deviceId, out var parsed))
            {
                outputDevice = parsed;
            }
            _playback = new PcmRingWaveProvider(new WaveFormat((int)format.SampleRate, 16, format.Channels), 1500);
            _output = new WaveOutEvent
            {
                DeviceNumber = outputDevice,
                DesiredLatency = 90,
                NumberOfBuffers = 3
            };
            try
            {
                _output.Init(_playback);
                _output.Play();
            }
            catch (Exception err)
            {
                // The worker is not created yet, so a failed start leaves no thread running.
                _output.Dispose();
                throw new InvalidOperationException($"Could not start Remote Play audio on {deviceName ?? "Windows audio"}: {err.Message}", err);
            }
        }
        _worker = new Thread(DecodeLoop)
        {
            IsBackground = true,
            Name = "DilemmaAim Remote Play Opus V2",
            Priority = ThreadPriority.AboveNormal
        };
        _worker.Start();
    }

    internal void SubmitPacket(
        ushort frameIndex,
        ushort unitsInFrameTotal,
        ushort unitsInFrameFec,
        bool isHaptics,
        ReadOnlySpan<byte> payload)
    {
        if (_disposed || isHaptics)
        {
            return;
        }

        // Packed header: low nibble is audio units, next nibble FEC units, high byte bytes per
        // unit; 0x5021 gives 1 audio, 2 FEC and 80 bytes, so the payload must be 240 bytes.
        var audioUnits = unitsInFrameFec & 0x0F;
        var fecUnits = (unitsInFrameFec >> 4) & 0x0F;
        var unitBytes = (unitsInFrameFec >> 8) & 0xFF;
        if (audioUnits == 0 ||
            unitBytes == 0 ||
            audioUnits + fecUnits != unitsInFrameTotal ||
            payload.Length != unitBytes * unitsInFrameTotal)
        {
            return;
        }

        if (frameIndex > 32768)
        {
            _startupFec = false;
        }

        for (var unitIndex = 0; unitIndex < audioUnits + fecUnits; unitIndex++)
        {
            ushort targetFrame;
            // Audio units cover frameIndex onward, while FEC units repeat the frames just before
            // it; frameIndex 100 with 1 audio and 2 FEC units targets 100, 98 and 99.
            if (unitIndex < audioUnits)
            {
                targetFrame = (ushort)(frameIndex + unitIndex);
            }
            else
            {
                var fecSlot = unitIndex - audioUnits;
                // With frameIndex 1 and 2 FEC units, slot 0 (1 < 3) and slot 1 (2 < 3) are
                // skipped, which would target 65535 and 0.
                if (_startupFec && frameIndex + fecSlot < fecUnits + 1)
                {
                    continue;
                }
                targetFrame = (ushort)(frameIndex - fecUnits + fecSlot);
            }
            // ToArray copies the bytes because the span is valid only during this call.
            var encoded = payload.Slice(unitIndex * unitBytes, unitBytes).ToArray();
            try
            {
                _units.TryAdd(new EncodedUnit(targetFrame, encoded));
            }
            catch (InvalidOperationException) // BlockingCollection completed the adding phase during shutdown.
            {
                break;
            }
        }
    }

    private void DecodeLoop()
    {
        try
        {
            foreach (var unit in _units.GetConsumingEnumerable())
            {
                if (_disposed)
                {
                    break;
                }

                // FEC units can arrive ahead of the primary they protect.
                if (_started && SequenceBefore(unit.Index, _expected))
                {
                    continue;
                }
                // The first copy of an index wins, so a later duplicate, primary or FEC, is
                // ignored.
                if (!_jitter.ContainsKey(unit.Index))
                {
                    _jitter.Add(unit.Index, unit.Bytes);
                }
                // Before starting, _expected is taken from the oldest buffered index so early
                // out-of-order arrivals are not discarded.
                if (!_started && _jitter.Count >= ReorderLookahead)
                {
                    _expected = FindOldest();
                    _started = true;
                }
                Drain();
            }
        }
        catch (Exception err)
        {
            if (!_disposed)
            {
                RemotePlayPcmBus.Log($"Remote Play Opus worker stopped: {err.Message}");
            }
        }
    }

    private void Drain()
    {
        if (!_started)
        {
            return;
        }
        // Bound catch-up work; never stall while PLC substitutions catch up.
        var operations = 0;
        while (_jitter.Count > 0 && operations++ < 192)
        {
            if (_jitter.Remove(_expected, out var encoded))
            {
                DecodeAndDeliver(encoded);
                _expected++;
                continue;
            }

            var nextAvailable = FindOldest();
            // Distance is modular: expected 65534 and oldest 2 give 4.
            var missingDistance = (ushort)(nextAvailable - _expected);
            if (missingDistance == 0)
            {
                break;
            }
            // Expected 10 with oldest 200 gives 190, above the limit, so delivery jumps straight
            // to 200 without concealment.
            if (missingDistance > ReorderLimit)
            {
                _expected = nextAvailable;
                continue;
            }
            // A single 2ms gap can usually be repaired by the real FEC unit
            // carried in the next packet. Keep buffered media for one more packet cycle
            // first; this prevents PLC from overwriting already-recovered FEC audio.
            if (_jitter.Count < ReorderLookahead && missingDistance <= 2)
            {
                break;
            }
            // Null makes the Opus decoder conceal the missing frame; with expected 10 and buffer
            // {12,13,14}, frames 10 and 11 are concealed and then 12 decodes, while {12,13} alone
            // would wait.
            DecodeAndDeliver(null);
            _expected++;
        }

        // If the buffer still exceeds the limit, drop the oldest entries until only ReorderLimit
        // remain and resynchronise on the oldest key left.
        if (_jitter.Count > ReorderLimit)
        {
            while (_jitter.Count > ReorderLimit)
            {
                // Trimming stops at ReorderLimit entries, so FindOldest never sees an empty buffer
                // here.
                _jitter.Remove(FindOldest());
            }
            _expected = FindOldest();
        }
    }

    private void DecodeAndDeliver(byte[]? encoded)
    {
        try
        {
            // The result counts samples per channel, capped at FrameSize.
            var decoded = _decoder.Decode(
                encoded,
                0,
                encoded?.Length ?? 0,
                _pcm,
                0,
                (int)_format.FrameSize,
                false);
            if (decoded <= 0)
            {
                return;
            }
            // 480 stereo samples give 480 × 2 × 2 = 1920 bytes.
            var bytes = decoded * _format.Channels * sizeof(short);
            // A new array per block, so _pcm can be overwritten by the next frame.
            var block = new byte[bytes];
            Buffer.BlockCopy(_pcm, 0, block, 0, bytes);
            if (_playback is not null)
            {
                // Gain is reread per block so a change applies from the next frame.
                _playback.Gain = RemotePlayPcmBus.PlaybackGain;
                _playback.Write(block, 0, bytes);
            }
            RemotePlayPcmBus.Publish(block, Stopwatch.GetTimestamp(), (int)_format.SampleRate, _format.Channels);
        }
        catch (Exception err)
        {
            RemotePlayPcmBus.Log($"Remote Play Opus decode failed: {err.Message}");
        }
    }

    private ushort FindOldest()
    {
        // First throws on an empty buffer; every caller reaches this with at least one entry.
        var oldest = _jitter.Keys.First();
        foreach (var key in _jitter.Keys)
        {
            if (SequenceBefore(key, oldest))
            {
                oldest = key;
            }
        }
        return oldest;
    }

    private static bool SequenceBefore(ushort left, ushort right)
        => unchecked((short)(left - right)) < 0;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Ends GetConsumingEnumerable so the worker leaves its loop; later adds throw and
        // SubmitPacket catches that.
        _units.CompleteAdding();
        // Waits at most 1.5 seconds for the worker before stopping output.
        try { _worker.Join(1500); } catch { }
        try { _output?.Stop(); } catch { }
        _output?.Dispose();
        _units.Dispose();
        _jitter.Clear();
    }

    private readonly record struct EncodedUnit(ushort Index, byte[] Bytes);
}
