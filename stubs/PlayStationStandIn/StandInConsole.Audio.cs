// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Concentus.Enums;
using Concentus.Structs;
using DilemmaRemotePlayHost;
using static DilemmaRemotePlayHost.PlayStationTakionMessages;

namespace PlayStationStandIn;

/// <summary>
/// The console's audio: a steady tone, encoded as Opus and laid out as audio packets, and the
/// microphone units the host sends back.
/// </summary>
internal sealed partial class StandInConsole
{
    // The host sends a heartbeat every second; this long without one means it is gone.
    private static readonly TimeSpan HostSilenceLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Drawn per console so a run's output can only match this console's tone; 300-999 Hz sits
    /// well inside what the encoder keeps and far from its frame rate.
    /// </summary>
    public int ToneFrequency { get; } = new Random().Next(300, 1000);

    /// <summary>
    /// Sends the tone in real time, one packet per frame, while the host's stream lasts: until the
    /// host ends it, starts another from the same address, or stops sending heartbeats.
    /// </summary>
    private async Task SendToneAsync(UdpClient udp, IPEndPoint host, TakionSession stream)
    {
        Log($"audio: sending a steady {ToneFrequency} Hz tone as {StreamAudioFormat.SampleRate} Hz stereo Opus " +
            $"({StreamAudioFormat.FrameSize}-sample frames, {ToneSource.UnitBytes}-byte units, {ToneSource.FecUnits} FEC units per packet).");
        var tone = new ToneSource(ToneFrequency);
        var clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            while (_takionSessions.TryGetValue(host, out var current) && current == stream
                   && DateTime.UtcNow - stream.LastHeartbeat < HostSilenceLimit)
            {
                // Frames fall due by the clock, so a late wake-up sends the ones it missed and the
                // rate stays one packet per 10 ms.
                for (var due = clock.ElapsedMilliseconds * StreamAudioFormat.SampleRate / 1000 / StreamAudioFormat.FrameSize; sent < due; sent++)
                    await SendAsync(udp, host, stream.Crypt!.Seal(AudioOutput, stream.HostTag, EncodeAudioPacket(tone.Next()))).ConfigureAwait(false);
                await Task.Delay(5).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
            // The console itself stopped.
        }
        Log($"audio: tone stopped after {sent} frames.");
    }

    /// <summary>Prints one 40-byte Opus unit of the host's microphone.</summary>
    private void OnMicrophoneUnit(ushort index, byte[] unit) =>
        Log($"microphone: unit #{index}, {unit.Length} bytes: {BitConverter.ToString(unit).Replace("-", "")}");

    /// <summary>
    /// Encodes the tone one frame at a time. Each packet carries the new frame's unit first, then
    /// the units of the FecUnits frames before it again, oldest first, so the host can rebuild a
    /// frame whose own packet was lost from the packets after it.
    /// </summary>
    private sealed class ToneSource
    {
        /// <summary>64 kbit/s at constant bitrate over 10 ms: every unit is exactly 80 bytes.</summary>
        public const int UnitBytes = 80;
        public const int FecUnits = 2;
        private const int Amplitude = 8000;

        private readonly int _frequency;
        private readonly OpusEncoder _encoder;
        private readonly short[] _pcm = new short[StreamAudioFormat.FrameSize * StreamAudioFormat.Channels];
        // The units of the previous frames, oldest first.
        private readonly byte[][] _recent = new byte[FecUnits][];
        private long _phase;
        private ushort _frameIndex;

        public ToneSource(int frequency)
        {
            _frequency = frequency;
            // The low-delay application keeps the encoder in its one mode whose constant bitrate
            // gives the same size for every frame, which the packet's one unit size requires.
            _encoder = new OpusEncoder((int)StreamAudioFormat.SampleRate, StreamAudioFormat.Channels, OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY)
            {
                Bitrate = UnitBytes * 8 * (int)(StreamAudioFormat.SampleRate / StreamAudioFormat.FrameSize),
                UseVBR = false,
                UseConstrainedVBR = false,
            };
        }

        public PlayStationAudioPacket Next()
        {
            var samples = (int)StreamAudioFormat.FrameSize;
            for (var i = 0; i < samples; i++)
            {
                // The phase counts in 1/SampleRate cycles and wraps, so the tone stays exact over
                // any length of session.
                var value = (short)(Amplitude * Math.Sin(2 * Math.PI * _phase / StreamAudioFormat.SampleRate));
                _pcm[i * 2] = value;
                _pcm[i * 2 + 1] = value;
                _phase = (_phase + _frequency) % StreamAudioFormat.SampleRate;
            }
            var unit = new byte[UnitBytes];
            var length = _encoder.Encode(_pcm, 0, samples, unit, 0, unit.Length);
            if (length != UnitBytes)
                throw new InvalidOperationException($"The tone encoded to {length} bytes; expected {UnitBytes}.");

            var payload = new byte[UnitBytes * (1 + FecUnits)];
            unit.CopyTo(payload, 0);
            for (var slot = 0; slot < FecUnits; slot++)
            {
                // Before enough frames exist the slots repeat this frame; the host skips FEC for
                // frames before the stream's start.
                (_recent[slot] ?? unit).CopyTo(payload, UnitBytes * (1 + slot));
            }
            Array.Copy(_recent, 1, _recent, 0, FecUnits - 1);
            _recent[FecUnits - 1] = unit;

            // Header counts: low 4 bits audio units (1), next 4 FEC units, high 8 bytes per unit.
            var counts = (ushort)((UnitBytes << 8) | (FecUnits << 4) | 1);
            return new PlayStationAudioPacket(_frameIndex++, 1 + FecUnits, counts, false, payload);
        }
    }
}
