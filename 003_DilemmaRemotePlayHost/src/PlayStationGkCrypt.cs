using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace DilemmaRemotePlayHost;

/// <summary>
/// One side's ephemeral P-256 key for the BIG/BANG exchange. BouncyCastle supplies ECDH because
/// net48 and Mono lack it.
/// </summary>
internal sealed class PlayStationTakionKeyExchange
{
    private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
    private static readonly ECDomainParameters Domain = new(Curve);
    private readonly AsymmetricKeyParameter _privateKey;

    public PlayStationTakionKeyExchange()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _privateKey = pair.Private;
        // Uncompressed point, 65 bytes.
        PublicKey = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
    }

    public byte[] PublicKey { get; }

    /// <summary>The 32-byte shared secret; a key that is not a point of the curve is rejected.</summary>
    public byte[] DeriveSharedSecret(byte[] remotePublicKey)
    {
        ECPublicKeyParameters remote;
        try
        {
            remote = new ECPublicKeyParameters(Curve.Curve.DecodePoint(remotePublicKey), Domain);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException("The peer's Takion ECDH public key is not a valid P-256 point.", ex);
        }
        var agreement = new ECDHBasicAgreement();
        agreement.Init(_privateKey);
        return BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(remote));
    }
}

/// <summary>
/// GKCrypt: AES-128-GCM over the sealed Takion packets (BouncyCastle, as net48 and Mono lack
/// AES-GCM). A sealed packet is the 5-byte header, the sender's BE32 sequence, the encrypted body
/// and the 16-byte tag; header and sequence are authenticated too, so a packet cannot be re-typed
/// or re-addressed.
/// </summary>
internal sealed class PlayStationGkCrypt
{
    private const int SequenceOffset = PlayStationTakionMessages.HeaderBytes;
    private const int BodyOffset = SequenceOffset + 4;
    private const int TagBytes = 16;
    private static readonly byte[] KeyLabel = Encoding.ASCII.GetBytes("GKCrypt");

    private readonly byte[] _sendKey;
    private readonly byte[] _receiveKey;
    private int _sendSequence;

    private PlayStationGkCrypt(byte[] sendKey, byte[] receiveKey)
    {
        _sendKey = sendKey;
        _receiveKey = receiveKey;
    }

    /// <summary>
    /// One HMAC over the ECDH secret, keyed with the launch's handshake key, gives 32 bytes: the
    /// host-to-console key, then the console-to-host key. With a key per direction both sequences
    /// can start at 1 without a GCM nonce ever repeating under one key.
    /// </summary>
    public static PlayStationGkCrypt Create(byte[] sharedSecret, byte[] handshakeKey, bool consoleSide)
    {
        byte[] material;
        using (var hmac = new HMACSHA256(handshakeKey))
            material = hmac.ComputeHash([.. KeyLabel, .. sharedSecret]);
        var hostToConsole = material.AsSpan(0, 16).ToArray();
        var consoleToHost = material.AsSpan(16, 16).ToArray();
        return consoleSide
            ? new PlayStationGkCrypt(consoleToHost, hostToConsole)
            : new PlayStationGkCrypt(hostToConsole, consoleToHost);
    }

    public byte[] Seal(byte type, uint receiverTag, ReadOnlySpan<byte> body)
    {
        var sequence = unchecked((uint)Interlocked.Increment(ref _sendSequence));
        var packet = new byte[BodyOffset + body.Length + TagBytes];
        packet[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(1, 4), receiverTag);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(SequenceOffset, 4), sequence);
        var gcm = CreateCipher(forEncryption: true, _sendKey, packet);
        var input = body.ToArray();
        var written = gcm.ProcessBytes(input, 0, input.Length, packet, BodyOffset);
        gcm.DoFinal(packet, BodyOffset + written);
        return packet;
    }

    /// <summary>The body, or null when the packet is too short or fails authentication.</summary>
    public byte[]? Open(byte[] packet, out uint sequence)
    {
        sequence = 0;
        if (packet.Length < BodyOffset + TagBytes)
            return null;
        sequence = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(SequenceOffset, 4));
        var gcm = CreateCipher(forEncryption: false, _receiveKey, packet);
        var body = new byte[gcm.GetOutputSize(packet.Length - BodyOffset)];
        try
        {
            var written = gcm.ProcessBytes(packet, BodyOffset, packet.Length - BodyOffset, body, 0);
            gcm.DoFinal(body, written);
        }
        catch (InvalidCipherTextException)
        {
            return null;
        }
        return body;
    }

    private static GcmBlockCipher CreateCipher(bool forEncryption, byte[] key, byte[] packet)
    {
        // The 12-byte nonce is the sequence, right-aligned; the header and sequence are the
        // associated data.
        var nonce = new byte[12];
        packet.AsSpan(SequenceOffset, 4).CopyTo(nonce.AsSpan(8));
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(forEncryption, new AeadParameters(new KeyParameter(key), TagBytes * 8, nonce,
            packet.AsSpan(0, BodyOffset).ToArray()));
        return gcm;
    }
}
