/*
 * Provides a process-wide hand-off point: decoded 16-bit PCM buffers and diagnostic messages are
 * published to subscribers of static events, and a playback gain is shared the same way.
 * Exceptions from subscribers are caught and never reach the publisher.
 */
using System;

namespace DilemmaRemotePlayHost;

public static class RemotePlayPcmBus
{
    private static float _playbackGain = 1.0f;

    public static event Action<byte[], long, int, int>? AudioDecoded;
    public static event Action<string>? Diagnostics;

    /// <summary>Clamped to 0..1; read lock-free by the PCM reader thread.</summary>
    public static float PlaybackGain
    {
        get => System.Threading.Volatile.Read(ref _playbackGain);
        // Example: setting 1.5 stores 1.0, and setting -0.2 stores 0.
        set => System.Threading.Volatile.Write(ref _playbackGain, System.Math.Clamp(value, 0f, 1f));
    }

    internal static void Publish(byte[] pcm16, long packetEndTicks, int sampleRate, int channels)
    {
        // If a handler throws, later handlers of the same multicast event are not called for that
        // buffer; the error goes to Diagnostics.
        try { AudioDecoded?.Invoke(pcm16, packetEndTicks, sampleRate, channels); }
        catch (Exception ex) { Log("Remote Play PCM consumer: " + ex.Message); }
    }

    internal static void Log(string message)
    {
        try { Diagnostics?.Invoke(message); } catch { }
    }
}
