/*
 * Tests the audio path in three parts. PlayStationAudioOutput must reorder Opus units and conceal
 * gaps, PcmRingWaveProvider must buffer and apply gain, and serve --audio must play against an
 * in-process console. The expected PCM comes from encoding frames here with Concentus and decoding
 * them with a fresh decoder. It is compared with what RemotePlayPcmBus.AudioDecoded delivers.
 * Handlers on that static bus are added before each run and removed in finally. The serve tests
 * also swap Console.In for a reader fed from a BlockingCollection and restore the old one
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Concentus.Enums;
using Concentus.Structs;
using DilemmaAudio;
using NAudio.Wave;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class AudioTests
{
    private static readonly PlayStationAudioFormat Format = new(2, 16, 48_000, 480, 0);

    // Ten 80-byte CBR Opus frames of a tone, each unit distinct.
    private static byte[][] EncodeFrames()
    {
        // Restricted low-delay at a fixed 64 kbit/s with VBR off gives each 10 ms frame 64000 /
        // 100 / 8 = 80 bytes, which the assert below checks.
        var encoder = new OpusEncoder(48_000, 2, OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY) { Bitrate = 64_000, UseVBR = false };
        var pcm = new short[960];
        return Enumerable.Range(0, 10).Select(frame =>
        {
            // pcm holds interleaved stereo, so i / 2 is the sample index and both channels get the
            // same value. The offset frame * 480 carries the 500 Hz phase across frames, so every
            // encoded unit differs.
            for (var i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(6000 * Math.Sin(2 * Math.PI * 500 * (frame * 480 + i / 2) / 48_000.0));
            var unit = new byte[80];
            Assert.Equal(80, encoder.Encode(pcm, 0, 480, unit, 0, 80));
            return unit;
        }).ToArray();
    }

    // What a decoder fed these frames in order gives; null is a lost frame (concealment).
    private static List<byte[]> Decode(IEnumerable<byte[]?> frames)
    {
        var decoder = new OpusDecoder(48_000, 2);
        var pcm = new short[960];
        return frames.Select(frame =>
        {
            // A null frame passes length 0, which makes the decoder conceal a lost frame. Each
            // call yields up to 480 samples per channel.
            var samples = decoder.Decode(frame, 0, frame?.Length ?? 0, pcm, 0, 480, false);
            // Four bytes per stereo sample: 480 samples give a 1920-byte block.
            var block = new byte[samples * 4];
            Buffer.BlockCopy(pcm, 0, block, 0, block.Length);
            return block;
        }).ToList();
    }

    private static List<byte[]> Play(Action<PlayStationAudioOutput> submit, int blocks)
    {
        var received = new List<byte[]>();
        // The handler may run on another thread, so the list is locked both here and where the
        // count is read.
        void OnAudio(byte[] pcm, long ticks, int rate, int channels) { lock (received) received.Add(pcm); }
        RemotePlayPcmBus.AudioDecoded += OnAudio;
        try
        {
            // Playback is off here, yet the test still expects the decoded blocks to reach the
            // bus.
            using (var output = new PlayStationAudioOutput(Format, "default", "test", playbackEnabled: false))
            {
                submit(output);
                // SpinUntil gives up after 5 s without throwing. A short count then makes the
                // comparison in the test fail.
                SpinWait.SpinUntil(() => { lock (received) return received.Count >= blocks; }, 5000);
            }
            return received;
        }
        finally { RemotePlayPcmBus.AudioDecoded -= OnAudio; }
    }

    [Fact]
    public void SubmitPacket_ReordersUnitsAndConcealsAGap()
    {
        var units = EncodeFrames();
        var pcm = Play(output =>
        {
            // One audio unit, no FEC, 80 bytes per unit; frame 6 never arrives.
            foreach (var frame in new[] { 1, 0, 2, 4, 3, 5, 7, 8, 9 })
                output.SubmitPacket((ushort)frame, 1, 0x5001, false, units[frame]);
        }, 10);

        // The expected PCM decodes all ten frames with frame 6 as null. The output must therefore
        // deliver the units in index order and conceal only that gap.
        Assert.Equal(Decode(units.Select((unit, frame) => frame == 6 ? null : unit)), pcm);
    }

    [Fact]
    public void SubmitPacket_RebuildsALostFrameFromTheNextPacketsFecUnit()
    {
        var units = EncodeFrames();
        var pcm = Play(output =>
        {
            for (var frame = 0; frame < 8; frame++)
            {
                if (frame == 4)
                {
                    // Frame 4's own packet is lost; a haptics packet and one whose payload does not
                    // match its counts carry other audio under its index and must be ignored.
                    output.SubmitPacket(4, 3, 0x5021, true, units[9].Concat(units[9]).Concat(units[9]).ToArray());
                    // Two 80-byte units make 160 bytes, not the 240 that a count of three needs.
                    output.SubmitPacket(4, 3, 0x5021, false, units[9].Concat(units[9]).ToArray());
                    continue;
                }
                // The new frame, then FEC copies of the two frames before it.
                var payload = units[frame].Concat(units[Math.Max(frame - 2, 0)]).Concat(units[Math.Max(frame - 1, 0)]).ToArray();
                // For frame 5 the payload is units 5, 3 and 4, so the packet after the lost frame
                // 4 carries it as its last FEC unit. Math.Max repeats unit 0 for frames 0 and 1.
                output.SubmitPacket((ushort)frame, 3, 0x5021, false, payload);
            }
        }, 8);

        // The expected PCM is a clean decode of frames 0 to 7. So frame 4 must be rebuilt from
        // frame 5's FEC copy, not concealed or taken from the ignored packets.
        Assert.Equal(Decode(units.Take(8)), pcm);
    }

    private static byte[] Samples(params short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public void Ring_OverflowDropsTheOldestAndUnderrunPadsWithSilence()
    {
        // 4 ms of 1 kHz mono: room for four samples.
        var ring = new PcmRingWaveProvider(new WaveFormat(1000, 16, 1), 4);
        // The buffer starts as 0xFF bytes, so any silence written into it shows as zeros.
        var buffer = Enumerable.Repeat((byte)0xFF, 12).ToArray();
        // A read from the empty ring still returns all 12 bytes requested.
        Assert.Equal(12, ring.Read(buffer, 0, 12));
        Assert.Equal(0, ring.TakeUnderruns()); // Silence before the stream starts is no underrun.

        ring.Write(Samples(1, 2, 3), 0, 6);
        // Six samples into a four-sample ring push out the two oldest, 1 and 2.
        ring.Write(Samples(4, 5, 6), 0, 6);
        ring.Write(new byte[] { 7 }, 0, 1); // Half a sample is dropped.
        // Those two samples are 4 bytes. The odd half-sample byte is not counted as discarded.
        Assert.Equal(4, ring.TakeDiscardedBytes());

        buffer = Enumerable.Repeat((byte)0xFF, 12).ToArray();
        Assert.Equal(12, ring.Read(buffer, 0, 12));
        // Samples 3 to 6 come out, then two zero samples pad the 12-byte read, which counts as one
        // underrun.
        Assert.Equal(Samples(3, 4, 5, 6, 0, 0), buffer);
        Assert.Equal(1, ring.TakeUnderruns());
    }

    [Fact]
    public void Ring_AppliesAClampedGainOnRead()
    {
        var ring = new PcmRingWaveProvider(new WaveFormat(1000, 16, 1), 100);
        var buffer = new byte[6];
        byte[] ReadWith(float gain)
        {
            // Each call writes three fresh samples and reads all three back, so the ring is empty
            // again before the next gain is set.
            ring.Write(Samples(1000, -4000, short.MaxValue), 0, 6);
            ring.Gain = gain;
            ring.Read(buffer, 0, 6);
            return buffer.ToArray();
        }

        // At 0.25, 1000 becomes 250, -4000 becomes -1000 and 32767 becomes 8192 (8191.75 rounded).
        // At 5 the values pass through unchanged, so gain is capped. At -1 every sample becomes 0.
        Assert.Equal(Samples(250, -1000, 8192), ReadWith(0.25f));
        Assert.Equal(Samples(1000, -4000, short.MaxValue), ReadWith(5f));
        Assert.Equal(Samples(0, 0, 0), ReadWith(-1f));
    }

    [Fact]
    public async Task Serve_PlaysTheConsolesToneOnThePcmBus()
    {
        var pcm = new List<byte[]>();
        // Serve keeps running until 60 blocks have reached the bus.
        var (console, output) = await ServeWithAudioAsync("127.0.7.1", pcm, _ => Until(() => Count(pcm) >= 60));

        Assert.Contains("audio-output-ok", output);
        // Rising zero crossings of the left channel over half a second, after the start.
        var left = pcm.Skip(10).Take(50).SelectMany(block => Enumerable.Range(0, block.Length / 4).Select(i => BitConverter.ToInt16(block, i * 4))).ToArray();
        // Each negative-to-nonnegative step is one period of the tone.
        var crossings = Enumerable.Range(1, left.Length - 1).Count(i => left[i - 1] < 0 && left[i] >= 0);
        // Crossings divided by the span in seconds (samples / 48000) give the measured frequency,
        // which must be within 5% of the console's tone.
        Assert.InRange(crossings / (left.Length / 48_000.0), console.ToneFrequency * 0.95, console.ToneFrequency * 1.05);
    }

    [Fact]
    public async Task Serve_LiveSettingsLineTurnsAudioOff()
    {
        var pcm = new List<byte[]>();
        var (_, output) = await ServeWithAudioAsync("127.0.7.2", pcm, async stdin =>
        {
            Assert.True(await Until(() => Count(pcm) > 0));
            // Each Add hands one line to the ReadLine that serve is blocked in.
            stdin.Add("{\"type\":\"video-settings\"}");
            stdin.Add("{\"type\":");
            stdin.Add("{\"type\":\"audio-settings\",\"audio_enabled\":false}");
            // Stopped: no new block between two looks 300 ms apart.
            var last = -1;
            // last == (last = Count(pcm)) compares the old count with the new one and stores the
            // new one. It is true once two polls 300 ms apart see the same count, and never on the
            // first poll because last starts at -1.
            Assert.True(await Until(() => last == (last = Count(pcm)), 300));
        });

        // The unknown type is skipped: one error (the broken line), one applied (audio off).
        Assert.Single(Regex.Matches(output, "audio-settings-error"));
        Assert.Single(Regex.Matches(output, "audio-settings-applied"));
        Assert.Contains("\"audio\":false", output);
    }

    /// <summary>
    /// Locks the same list the bus handler adds to.
    /// </summary>
    private static int Count(List<byte[]> pcm) { lock (pcm) return pcm.Count; }

    private static async Task<bool> Until(Func<bool> condition, int intervalMilliseconds = 20)
    {
        // Polls for about 8 s in total whatever the interval, checking the condition before each
        // delay.
        for (var waited = 0; waited < 8000; waited += intervalMilliseconds)
        {
            if (condition()) return true;
            await Task.Delay(intervalMilliseconds);
        }
        return false;
    }

    // serve --audio against a stand-in console on its own address, collecting the bus's PCM and
    // feeding stdin line by line while during runs.
    private static async Task<(StandInConsole Console, string Output)> ServeWithAudioAsync(
        string address, List<byte[]> pcm, Func<BlockingCollection<string?>, Task> during)
    {
        var log = new StringWriter();
        // Each test uses its own loopback address, so consoles from different tests can bind the
        // same ports.
        var console = new StandInConsole(IPAddress.Parse(address), 9300, log);
        var credentials = HostRun.RegisterWith(console);
        void OnAudio(byte[] block, long ticks, int rate, int channels) { lock (pcm) pcm.Add(block); }
        RemotePlayPcmBus.AudioDecoded += OnAudio;
        using var stop = new CancellationTokenSource();
        var consoleRun = console.RunAsync(stop.Token);
        // This sleep process is passed as --parent-pid. Killing it below is what makes serve end.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var stdin = new LineFeed();
        var consoleIn = Console.In;
        // Console.In is process-wide, so the old reader is saved above and restored in finally.
        Console.SetIn(stdin);
        try
        {
            var serve = HostRun.RunAsync("serve", "--credentials", credentials, "--host", address, "--host-id", "H",
                "--account-id", "42", "--controller-port", "29762", "--parent-pid", parent.Id.ToString(), "--audio");
            var checks = during(stdin.Lines);
            // If serve ends before the checks, the assert below fails and shows serve's output and
            // the console log.
            var first = await Task.WhenAny(serve, checks);
            parent.Kill();
            var (_, output) = await serve.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(first == checks, output + log);
            await checks;
            return (console, output + log);
        }
        finally
        {
            RemotePlayPcmBus.AudioDecoded -= OnAudio;
            // A null line lets a reader still blocked in ReadLine see end of input.
            stdin.Lines.Add(null);
            Console.SetIn(consoleIn);
            stop.Cancel();
            // Cancelling makes the console's run end with OperationCanceledException, which is
            // expected here.
            try { await consoleRun; } catch (OperationCanceledException) { }
        }
    }

    private sealed class LineFeed : TextReader
    {
        public BlockingCollection<string?> Lines { get; } = new();
        /// <summary>
        /// Take blocks until the test adds a line. A null line returns null, which ends the input.
        /// </summary>
        public override string? ReadLine() => Lines.Take();
    }
}
