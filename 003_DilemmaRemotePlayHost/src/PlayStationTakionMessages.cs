using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DilemmaRemotePlayHost;

internal sealed record PlayStationLaunchSpec(string SessionId, bool AudioEnabled, int Mtu, byte[] HandshakeKey);

/// <summary>One entry of the controller's button history: the change's running index and the buttons after it.</summary>
internal readonly record struct PlayStationButtonChange(ushort Index, uint Buttons);

internal sealed record PlayStationAudioPacket(
    ushort FrameIndex, ushort UnitsInFrameTotal, ushort UnitsInFrameFec, bool IsHaptics, byte[] Payload);

/// <summary>
/// The Takion stream's wire format on UDP 9296, shared by the host's transport and the console
/// stand-in so both sides read and write the same bytes.
///
/// Implementation notes:
///  - every datagram starts with its type (1 byte) and the receiver's tag (BE32); INIT carries 0
///    because its sender does not know the console's tag yet;
///  - types below 0x10 are the plaintext handshake and launch (INIT, INIT-ACK, BIG, BANG); types
///    from 0x10 are sealed by GKCrypt, which puts a BE32 sequence after the header and a 16-byte
///    GCM tag after the body (see PlayStationGkCrypt);
///  - multi-byte fields are big-endian; variable fields carry a BE16 length prefix.
/// </summary>
internal static class PlayStationTakionMessages
{
    public const int Port = 9296;
    public const int HeaderBytes = 5;
    // A full 1500-byte Ethernet payload less the IPv4 and UDP headers; 1454 is the size that
    // still fits behind common tunnels and PPPoE when the full-size probe gets no answer.
    public const int ProbeMtu = 1472;
    public const int FallbackMtu = 1454;
    public const int HandshakeKeyBytes = 16;

    /// <summary>INIT: sender tag BE32, MTU BE16, zero padding up to that MTU, so its arrival proves the size.</summary>
    public const byte Init = 0x01;
    /// <summary>INIT-ACK: console tag BE32, MTU BE16 (the size of the INIT it answers).</summary>
    public const byte InitAck = 0x02;
    /// <summary>BIG: launch spec encrypted with the session crypto, ECDH public key, signature (each prefixed).</summary>
    public const byte Big = 0x03;
    /// <summary>BANG: server version BE32, ECDH public key, signature (each prefixed).</summary>
    public const byte Bang = 0x04;
    /// <summary>STREAMINFO: the console's audio format; repeated until acknowledged.</summary>
    public const byte StreamInfo = 0x10;
    /// <summary>ACK: acknowledged type (1 byte) and its sequence (BE32).</summary>
    public const byte Ack = 0x11;
    /// <summary>CONTROLLER-OPEN: empty; the host announces its controller channel, the console acknowledges.</summary>
    public const byte ControllerOpen = 0x12;
    /// <summary>CONTROLLER-STATE: buttons, sticks, triggers and the recent button changes.</summary>
    public const byte ControllerState = 0x13;
    /// <summary>HEARTBEAT: empty; the console acknowledges it, which proves it is still there.</summary>
    public const byte Heartbeat = 0x14;
    /// <summary>AUDIO: console audio, the fields PlayStationAudioOutput.SubmitPacket takes.</summary>
    public const byte AudioOutput = 0x15;
    /// <summary>MICROPHONE: unit index BE16 and one 40-byte Opus unit (PlayStationMicrophoneInput.OpusUnitBytes).</summary>
    public const byte MicrophoneInput = 0x16;
    /// <summary>DISCONNECT: UTF-8 reason; either side ends the stream with it.</summary>
    public const byte Disconnect = 0x1F;

    public static bool IsSealed(byte type) => type >= 0x10;

    /// <summary>A random non-zero tag; zero is reserved for INIT's unknown receiver.</summary>
    public static uint CreateTag()
    {
        uint tag;
        do tag = BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4));
        while (tag == 0);
        return tag;
    }

    public static bool TryReadHeader(byte[] packet, out byte type, out uint receiverTag)
    {
        type = 0;
        receiverTag = 0;
        if (packet.Length < HeaderBytes)
            return false;
        type = packet[0];
        receiverTag = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(1, 4));
        return true;
    }

    public static byte[] EncodeInit(uint senderTag, int mtu)
    {
        var writer = Header(Init, 0).UInt32(senderTag).UInt16(mtu);
        return writer.Bytes(new byte[mtu - writer.Length]).ToArray();
    }

    /// <summary>Only an INIT whose declared MTU is the size that arrived is valid.</summary>
    public static bool TryDecodeInit(byte[] packet, out uint senderTag, out int mtu)
    {
        var reader = Body(packet, Init);
        senderTag = 0;
        mtu = 0;
        if (reader is null || !reader.UInt32(out senderTag) || !reader.UInt16(out var declared) || declared != packet.Length)
            return false;
        mtu = declared;
        return true;
    }

    public static byte[] EncodeInitAck(uint hostTag, uint consoleTag, int mtu) =>
        Header(InitAck, hostTag).UInt32(consoleTag).UInt16(mtu).ToArray();

    public static bool TryDecodeInitAck(byte[] packet, out uint hostTag, out uint consoleTag, out int mtu)
    {
        var reader = Body(packet, InitAck);
        hostTag = consoleTag = 0;
        mtu = 0;
        if (reader is null || !reader.UInt32(out consoleTag) || !reader.UInt16(out var accepted) || !reader.Done)
            return false;
        TryReadHeader(packet, out _, out hostTag);
        mtu = accepted;
        return true;
    }

    /// <summary>Plaintext launch spec: flags (bit 0 audio), MTU BE16, 16-byte handshake key, ASCII session id.</summary>
    public static byte[] EncodeLaunchSpec(PlayStationLaunchSpec spec) =>
        new Writer().Byte((byte)(spec.AudioEnabled ? 1 : 0)).UInt16(spec.Mtu).Bytes(spec.HandshakeKey)
            .Bytes(Encoding.ASCII.GetBytes(spec.SessionId)).ToArray();

    public static bool TryDecodeLaunchSpec(byte[] plaintext, out PlayStationLaunchSpec? spec)
    {
        var reader = new Reader(plaintext, 0);
        spec = null;
        if (!reader.Byte(out var flags) || !reader.UInt16(out var mtu) || !reader.Bytes(HandshakeKeyBytes, out var key)
            || !reader.Bytes(plaintext.Length - 3 - HandshakeKeyBytes, out var sessionId))
            return false;
        spec = new PlayStationLaunchSpec(Encoding.ASCII.GetString(sessionId), (flags & 1) != 0, mtu, key);
        return true;
    }

    public static byte[] EncodeBig(uint consoleTag, byte[] encryptedLaunchSpec, byte[] publicKey, byte[] signature) =>
        Header(Big, consoleTag).Prefixed(encryptedLaunchSpec).Prefixed(publicKey).Prefixed(signature).ToArray();

    public static bool TryDecodeBig(byte[] packet, out byte[] encryptedLaunchSpec, out byte[] publicKey, out byte[] signature)
    {
        var reader = Body(packet, Big);
        encryptedLaunchSpec = publicKey = signature = [];
        return reader is not null && reader.Prefixed(out encryptedLaunchSpec) && reader.Prefixed(out publicKey)
            && reader.Prefixed(out signature) && reader.Done;
    }

    public static byte[] EncodeBang(uint hostTag, PlayStationBangResult bang) =>
        Header(Bang, hostTag).UInt32(bang.ServerVersion).Prefixed(bang.RemotePublicKey).Prefixed(bang.RemoteSignature).ToArray();

    public static bool TryDecodeBang(byte[] packet, out PlayStationBangResult? bang)
    {
        var reader = Body(packet, Bang);
        bang = null;
        if (reader is null || !reader.UInt32(out var version) || !reader.Prefixed(out var key)
            || !reader.Prefixed(out var signature) || !reader.Done)
            return false;
        bang = new PlayStationBangResult(version, key, signature);
        return true;
    }

    /// <summary>
    /// Each side signs its ECDH public key with the handshake key that travels only inside the
    /// encrypted launch spec, so a valid signature proves the signer holds the session's keys and
    /// nobody in between swapped the key.
    /// </summary>
    public static byte[] SignPublicKey(byte[] handshakeKey, byte[] publicKey)
    {
        using var hmac = new HMACSHA256(handshakeKey);
        return hmac.ComputeHash(publicKey);
    }

    public static bool IsValidSignature(byte[] handshakeKey, byte[] publicKey, byte[] signature) =>
        CryptographicOperations.FixedTimeEquals(SignPublicKey(handshakeKey, publicKey), signature);

    /// <summary>STREAMINFO body: channels, bits, sample rate BE32, frame size BE32, the fifth field BE32.</summary>
    public static byte[] EncodeAudioFormat(PlayStationAudioFormat format) =>
        new Writer().Byte(format.Channels).Byte(format.Bits).UInt32(format.SampleRate).UInt32(format.FrameSize)
            .UInt32(format.Unknown).ToArray();

    public static bool TryDecodeAudioFormat(byte[] body, out PlayStationAudioFormat format)
    {
        var reader = new Reader(body, 0);
        format = default;
        if (!reader.Byte(out var channels) || !reader.Byte(out var bits) || !reader.UInt32(out var rate)
            || !reader.UInt32(out var frame) || !reader.UInt32(out var unknown) || !reader.Done)
            return false;
        format = new PlayStationAudioFormat(channels, bits, rate, frame, unknown);
        return true;
    }

    public static byte[] EncodeAck(byte type, uint sequence) => new Writer().Byte(type).UInt32(sequence).ToArray();

    public static bool TryDecodeAck(byte[] body, out byte type, out uint sequence)
    {
        var reader = new Reader(body, 0);
        sequence = 0;
        return reader.Byte(out type) && reader.UInt32(out sequence) && reader.Done;
    }

    /// <summary>
    /// CONTROLLER-STATE body: buttons BE32, left X/Y and right X/Y (signed BE16), L2, R2, then a
    /// count and that many button changes (index BE16, buttons BE32), oldest first, so a press
    /// whose own datagram was lost still reaches the console with the next one.
    /// </summary>
    public static byte[] EncodeControllerState(RemotePlayControllerState state, IReadOnlyList<PlayStationButtonChange> history)
    {
        var writer = new Writer().UInt32(state.Buttons).UInt16(state.LeftX).UInt16(state.LeftY)
            .UInt16(state.RightX).UInt16(state.RightY).Byte(state.L2).Byte(state.R2).Byte(checked((byte)history.Count));
        foreach (var change in history)
            writer.UInt16(change.Index).UInt32(change.Buttons);
        return writer.ToArray();
    }

    public static bool TryDecodeControllerState(byte[] body, out RemotePlayControllerState state,
        out List<PlayStationButtonChange> history)
    {
        var reader = new Reader(body, 0);
        state = default;
        history = new List<PlayStationButtonChange>();
        if (!reader.UInt32(out var buttons) || !reader.UInt16(out var lx) || !reader.UInt16(out var ly)
            || !reader.UInt16(out var rx) || !reader.UInt16(out var ry) || !reader.Byte(out var l2)
            || !reader.Byte(out var r2) || !reader.Byte(out var count))
            return false;
        for (var i = 0; i < count; i++)
        {
            if (!reader.UInt16(out var index) || !reader.UInt32(out var changed))
                return false;
            history.Add(new PlayStationButtonChange(index, changed));
        }
        state = new RemotePlayControllerState
        {
            Buttons = buttons, LeftX = (short)lx, LeftY = (short)ly, RightX = (short)rx, RightY = (short)ry, L2 = l2, R2 = r2
        };
        return reader.Done;
    }

    /// <summary>
    /// AUDIO body: frame index BE16, units in frame total BE16, the packed unit counts BE16 (as
    /// SubmitPacket's unitsInFrameFec reads them), flags (bit 0 haptics), then the units.
    /// </summary>
    public static byte[] EncodeAudioPacket(PlayStationAudioPacket packet) =>
        new Writer().UInt16(packet.FrameIndex).UInt16(packet.UnitsInFrameTotal).UInt16(packet.UnitsInFrameFec)
            .Byte((byte)(packet.IsHaptics ? 1 : 0)).Bytes(packet.Payload).ToArray();

    public static bool TryDecodeAudioPacket(byte[] body, out PlayStationAudioPacket? packet)
    {
        var reader = new Reader(body, 0);
        packet = null;
        if (!reader.UInt16(out var frame) || !reader.UInt16(out var total) || !reader.UInt16(out var fec)
            || !reader.Byte(out var flags) || !reader.Bytes(body.Length - 7, out var payload))
            return false;
        packet = new PlayStationAudioPacket(frame, total, fec, (flags & 1) != 0, payload);
        return true;
    }

    public static byte[] EncodeMicrophoneUnit(ushort unitIndex, byte[] opusUnit) =>
        new Writer().UInt16(unitIndex).Bytes(opusUnit).ToArray();

    public static bool TryDecodeMicrophoneUnit(byte[] body, out ushort unitIndex, out byte[] opusUnit)
    {
        var reader = new Reader(body, 0);
        opusUnit = [];
        return reader.UInt16(out unitIndex) && reader.Bytes(PlayStationMicrophoneInput.OpusUnitBytes, out opusUnit) && reader.Done;
    }

    private static Writer Header(byte type, uint receiverTag) => new Writer().Byte(type).UInt32(receiverTag);

    /// <summary>A reader past the header, or null when the packet is not of the expected type.</summary>
    private static Reader? Body(byte[] packet, byte type) =>
        packet.Length >= HeaderBytes && packet[0] == type ? new Reader(packet, HeaderBytes) : null;

    private sealed class Writer
    {
        private readonly List<byte> _bytes = new(64);

        public int Length => _bytes.Count;
        public Writer Byte(byte value) { _bytes.Add(value); return this; }
        public Writer UInt16(int value) => Byte((byte)(value >> 8)).Byte((byte)value);
        public Writer UInt32(uint value) => UInt16((int)(value >> 16)).UInt16((int)(value & 0xFFFF));
        public Writer Bytes(byte[] value) { _bytes.AddRange(value); return this; }
        public Writer Prefixed(byte[] value) => UInt16(checked((ushort)value.Length)).Bytes(value);
        public byte[] ToArray() => _bytes.ToArray();
    }

    /// <summary>Each read fails, rather than throwing, when the data is too short.</summary>
    private sealed class Reader(byte[] data, int offset)
    {
        private int _offset = offset;

        public bool Done => _offset == data.Length;

        public bool Bytes(int count, out byte[] value)
        {
            value = [];
            if (count < 0 || data.Length - _offset < count)
                return false;
            value = data.AsSpan(_offset, count).ToArray();
            _offset += count;
            return true;
        }

        public bool Byte(out byte value)
        {
            value = 0;
            if (!Bytes(1, out var bytes))
                return false;
            value = bytes[0];
            return true;
        }

        public bool UInt16(out ushort value)
        {
            value = 0;
            if (!Bytes(2, out var bytes))
                return false;
            value = BinaryPrimitives.ReadUInt16BigEndian(bytes);
            return true;
        }

        public bool UInt32(out uint value)
        {
            value = 0;
            if (!Bytes(4, out var bytes))
                return false;
            value = BinaryPrimitives.ReadUInt32BigEndian(bytes);
            return true;
        }

        public bool Prefixed(out byte[] value)
        {
            value = [];
            return UInt16(out var length) && Bytes(length, out value);
        }
    }
}
