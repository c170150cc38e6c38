/*
 * Derives a 16-byte AES-128 key and a 16-byte IV seed from a 16-byte nonce and a 16-byte key, then
 * transforms data as CFB with 128-bit feedback. In that mode, each block's keystream is the AES
 * encryption of the previous full ciphertext block. The first chain block comes from HMAC-SHA256
 * over the seed and a caller-supplied counter. Create must run first. Encrypt and Decrypt share
 * Transform and differ only in which side's bytes feed the chain.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DilemmaRemotePlayHost;

/// <summary>
/// Derives stream cipher keys from the Remote Play session nonce and registration key.
/// </summary>
internal sealed class PlayStationSessionCrypto
{
    // Placeholder for the 16-byte IV HMAC key.
    private static readonly byte[] IvHmacKey = new byte[16];

    // Placeholder for the 512-byte session key table A.
    private static readonly byte[] KeysA = new byte[512];

    // Placeholder for the 512-byte session key table B.
    private static readonly byte[] KeysB = new byte[512];

    /// <summary>
    /// AES-128 key used for every block encryption in Transform.
    /// </summary>
    private readonly byte[] _aesKey;
    /// <summary>
    /// First 16 bytes of the HMAC input that yields the starting chain block.
    /// </summary>
    private readonly byte[] _ivSeed;

    private PlayStationSessionCrypto(byte[] aesKey, byte[] ivSeed)
    {
        _aesKey = aesKey;
        _ivSeed = ivSeed;
    }

    public static PlayStationSessionCrypto Create(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> morning)
    {
        if (nonce.Length != 16)
            throw new ArgumentException("Remote Play nonce must be exactly 16 bytes.", nameof(nonce));
        if (morning.Length != 16)
            throw new ArgumentException("Remote Play RP-Key must be exactly 16 bytes.", nameof(morning));
        if (KeysA.Length != 512 || KeysB.Length != 512)
            throw new InvalidOperationException("PS5 Remote Play session key tables are invalid.");

        var aesKey = new byte[16];
        var ivSeed = new byte[16];
        // A byte shifted right by 3 gives 0..31, and times 16 gives 0..496, so offset + 15 never
        // passes index 511. For example, nonce[0] = 0xFF gives 31 * 16 = 496.
        var offsetA = (nonce[0] >> 3) * 16;
        var offsetB = (nonce[7] >> 3) * 16;
        for (var i = 0; i < 16; i++)
        {
            // The byte cast makes the subtraction wrap mod 256: nonce[0] = 10 gives 10 - 45 = -35,
            // stored as 221.
            var unscrambled = (byte)(nonce[i] - 45 - i);
            aesKey[i] = (byte)(unscrambled ^ KeysA[offsetA + i]);

            var mixed = (byte)(morning[i] + 24 + i);
            mixed ^= nonce[i];
            ivSeed[i] = (byte)(mixed ^ KeysB[offsetB + i]);
        }

        return new PlayStationSessionCrypto(aesKey, ivSeed);
    }

    public byte[] Encrypt(ulong counter, ReadOnlySpan<byte> plaintext) => Transform(counter, plaintext, encrypt: true);
    public byte[] Decrypt(ulong counter, ReadOnlySpan<byte> ciphertext) => Transform(counter, ciphertext, encrypt: false);

    public byte[] EncryptLaunchSpec(ReadOnlySpan<byte> plaintext)
    {
        // Encrypting zeros yields the ciphertext as pure keystream, which is then XORed with the
        // plaintext. Past the first 16 bytes the chain is fed by that keystream, not by real
        // ciphertext, so longer inputs give a different result than Encrypt(0, plaintext).
        var output = Encrypt(0, new byte[plaintext.Length]);
        for (var i = 0; i < plaintext.Length; i++)
            output[i] ^= plaintext[i];
        return output;
    }

    private byte[] Transform(ulong counter, ReadOnlySpan<byte> input, bool encrypt)
    {
        // Layout: 16 seed bytes, then the counter as 8 big-endian bytes at offsets 16..23.
        var counterInput = new byte[24];
        _ivSeed.CopyTo(counterInput, 0);
        BinaryPrimitives.WriteUInt64BigEndian(counterInput.AsSpan(16, 8), counter);

        byte[] iv;
        using (var hmac = new HMACSHA256(IvHmacKey))
            iv = hmac.ComputeHash(counterInput).AsSpan(0, 16).ToArray();

        using var aes = Aes.Create();
        aes.KeySize = 128;
        aes.BlockSize = 128;
        // ECB without padding is used only to encrypt single blocks; the feedback chaining is done
        // by hand in the loop.
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = _aesKey;
        using var encryptor = aes.CreateEncryptor();

        // chain is the iv array itself and is overwritten in place after each full block.
        var chain = iv;
        var output = new byte[input.Length];
        var keyStream = new byte[16];

        for (var offset = 0; offset < input.Length; offset += 16)
        {
            Array.Clear(keyStream, 0, keyStream.Length);
            encryptor.TransformBlock(chain, 0, 16, keyStream, 0);
            // The last block may be short: a 20-byte input runs at offsets 0 and 16 with counts 16
            // and 4.
            var count = Math.Min(16, input.Length - offset);
            for (var i = 0; i < count; i++)
                output[offset + i] = (byte)(input[offset + i] ^ keyStream[i]);

            // Only full blocks update the chain; a short block is always the last one, so nothing
            // reads the chain after it.
            if (count == 16)
            {
                // The chain takes the ciphertext on both sides: the output just written when
                // encrypting, the input when decrypting.
                if (encrypt) Buffer.BlockCopy(output, offset, chain, 0, 16);
                else input.Slice(offset, 16).CopyTo(chain);
            }
        }

        return output;
    }
}
