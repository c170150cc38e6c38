/*
 * Buffers 16-bit PCM bytes from a producer in a fixed-size circular array and hands them to an
 * NAudio reader, padding any shortfall with silence so each Read fills the whole request. One lock
 * guards the head and count that Write and Read share. When a write would exceed capacity, the
 * oldest bytes are dropped and added to a discard counter. Underrun and discard counters are read
 * and reset through the Take methods. Gain is applied to the delivered bytes after they are copied
 * out.
 */
using System;
using NAudio.Wave;

namespace DilemmaAudio;

/// <summary>
/// Low-latency lock-based 16-bit PCM ring. When too little audio is buffered, the rest of the
/// read is filled with silence instead of making the callback wait.
/// </summary>
internal sealed class PcmRingWaveProvider : IWaveProvider
{
    private readonly object _gate = new();
    private readonly byte[] _ring;
    /// <summary>
    /// Bytes per sample frame (BlockAlign, at least 1); writes and reads are trimmed to whole
    /// frames so channel order never shifts.
    /// </summary>
    private readonly int _frameBytes;
    /// <summary>
    /// Index of the oldest buffered byte; the write position is (_head + _count) % _ring.Length.
    /// </summary>
    private int _head;
    private int _count;
    /// <summary>
    /// Set by the first non-empty write, so silence served before any audio arrives is not counted
    /// as an underrun.
    /// </summary>
    private bool _receivedAudio;
    private long _underruns;
    private long _discardedBytes;
    private float _gain = 1f;

    internal PcmRingWaveProvider(WaveFormat format, int capacityMilliseconds = 1200)
    {
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            throw new ArgumentException("PCM ring requires 16-bit integer samples.", nameof(format));

        WaveFormat = format;
        _frameBytes = Math.Max(1, format.BlockAlign);
        // Example: 48 kHz stereo 16-bit is 192000 bytes/s, so 1200 ms gives 230400 bytes, already
        // a multiple of the 4-byte frame.
        var capacity = (int)Math.Ceiling(format.AverageBytesPerSecond * capacityMilliseconds / 1000.0);
        capacity -= capacity % _frameBytes;
        // The two-frame floor keeps a very small capacity usable.
        _ring = new byte[Math.Max(capacity, _frameBytes * 2)];
    }

    public WaveFormat WaveFormat { get; }
    internal int BufferedMilliseconds { get { lock (_gate) return (int)(1000.0 * _count / WaveFormat.AverageBytesPerSecond); } }
    internal float Gain { get => Volatile.Read(ref _gain); set => Volatile.Write(ref _gain, Math.Clamp(value, 0f, 1f)); }

    internal long TakeUnderruns() => Interlocked.Exchange(ref _underruns, 0);

    internal long TakeDiscardedBytes() => Interlocked.Exchange(ref _discardedBytes, 0);

    internal void Write(byte[] data, int offset, int length)
    {
        if (length <= 0) return;
        if (offset < 0 || length < 0 || offset + length > data.Length) throw new ArgumentOutOfRangeException(nameof(length));
        // Drops a trailing partial frame; a write shorter than one frame stores nothing.
        length -= length % _frameBytes;
        if (length == 0) return;

        lock (_gate)
        {
            _receivedAudio = true;
            // A single write larger than the ring keeps only its newest ring-length bytes.
            if (length > _ring.Length)
            {
                var discarded = length - _ring.Length;
                offset += discarded;
                length = _ring.Length;
                Interlocked.Add(ref _discardedBytes, discarded);
            }

            // Overwrites the oldest data by advancing head. Example: ring 1000, count 900, write
            // 300 gives overflow 200, so head moves 200, count drops to 700 and ends at 1000.
            var overflow = Math.Max(0, _count + length - _ring.Length);
            if (overflow > 0)
            {
                _head = (_head + overflow) % _ring.Length;
                _count -= overflow;
                Interlocked.Add(ref _discardedBytes, overflow);
            }

            var tail = (_head + _count) % _ring.Length;
            // The copy may wrap: first up to the array end, the rest from index 0.
            var first = Math.Min(length, _ring.Length - tail);
            Buffer.BlockCopy(data, offset, _ring, tail, first);
            if (first < length)
                Buffer.BlockCopy(data, offset + first, _ring, 0, length - first);
            _count += length;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0) return 0;
        int available;
        lock (_gate)
        {
            available = Math.Min(_count, count);
            available -= available % _frameBytes;
            var first = Math.Min(available, _ring.Length - _head);
            Buffer.BlockCopy(_ring, _head, buffer, offset, first);
            if (first < available)
                Buffer.BlockCopy(_ring, 0, buffer, offset + first, available - first);
            _head = (_head + available) % _ring.Length;
            _count -= available;
            // Short reads count as underruns only once audio has ever been written.
            if (_receivedAudio && available < count)
                Interlocked.Increment(ref _underruns);
        }
        if (available < count)
            Array.Clear(buffer, offset + available, count - available);

        // Playback volume is applied on the output side.
        var gain = Gain;
        // Gain at or below 0 zeroes the delivered bytes, where padding is already zero. Gain below
        // 0.9999 scales each little-endian sample. Higher gain leaves the bytes unchanged.
        switch (gain)
        {
            case <= 0f:
                Array.Clear(buffer, offset, available);
                break;
            case < 0.9999f:
                for (var i = offset; i + 1 < offset + available; i += 2)
                {
                    var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                    // Example: sample -20000 at gain 0.5 becomes -10000, written back as bytes
                    // 0xF0, 0xD8.
                    var scaled = (int)Math.Clamp(Math.Round(sample * gain), short.MinValue, short.MaxValue);
                    buffer[i] = (byte)scaled;
                    buffer[i + 1] = (byte)(scaled >> 8);
                }
                break;
        }
        // Returns count even after padding; in NAudio a Read returning 0 signals end of stream.
        return count;
    }
}
