/*
 * Opens a KDBX 3.1 or 4 database with a password alone and returns its XML with the protected
 * values decrypted. Read checks the signature and version, parses the outer header into a field
 * table and derives the composite key. The version's payload reader then authenticates and
 * decrypts the body. After that, Read undoes GZip if it is flagged, takes the inner stream
 * settings from the outer header (3.1) or an inner header (4), parses the XML and decrypts the
 * protected values. The helpers are static and share no state.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.KeePass;

/// <summary>
/// Thrown when the master password does not open the database (KDBX 4: the header's HMAC does not match; KDBX 3.1: the
/// payload does not decrypt to the header's stream start bytes).
/// </summary>
public sealed class KdbxWrongPasswordException() : Exception("The master password is incorrect.");

/// <summary>
/// Reads a KDBX 3.1 or KDBX 4 database (as KeePass 2 and KeePassXC write it) opened with a master password and returns its XML,
/// with protected values already decrypted.
/// </summary>
public static class KdbxReader
{
    private const uint Signature1 = 0x9AA2D903;
    private const uint Signature2 = 0xB54BFB67;
    /// <summary>
    /// Read splits a version into its high and low 16 bits, so this value reads as 3.1; any 4.x
    /// version is accepted separately.
    /// </summary>
    private const uint Version31 = 0x00030001;

    /// <summary>
    /// Header bytes are read as big-endian GUIDs, so these string forms match the ids byte for byte
    /// in file order.
    /// </summary>
    private static readonly Guid AesCipher = new("31c1f2e6-bf71-4350-be58-05216afc5aff");
    private static readonly Guid ChaCha20Cipher = new("d6038a2b-8b6f-4cb5-a524-339a31dbb59a");
    private static readonly Guid AesKdf = new("c9d9f39a-628a-4460-bf74-0d08c18a4fea");
    private static readonly Guid Argon2dKdf = new("ef636ddf-8c29-444b-91f7-a9a403e30a0c");
    private static readonly Guid Argon2idKdf = new("9e298b19-56db-4773-b23d-fc3ec6f0a1e6");
    private static readonly byte[] Salsa20Iv = [0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A];

    public static XDocument Read(byte[] file, string password)
    {
        var reader = new BinaryReader(new MemoryStream(file));
        // The length check comes first and || short-circuits, so the reads never run past the end
        // of a short file.
        if (file.Length < 12 || reader.ReadUInt32() != Signature1 || reader.ReadUInt32() != Signature2)
        {
            throw new InvalidDataException("The file is not a KeePass database (.kdbx).");
        }

        var version = reader.ReadUInt32();
        // Example: 0x00040001 has a high half of 4 and passes; 0x00030000 fails and is reported as
        // version 3.0.
        if (version >> 16 != 4 && version != Version31)
        {
            throw new InvalidDataException(
                $"This KeePass database uses format version {version >> 16}.{version & 0xFFFF}; only KDBX 3.1 and 4 are supported. Save it again with a current KeePass or KeePassXC.");
        }

        var fields = ReadFields(reader, version != Version31);
        // Only a password is taken. Its SHA-256 is the sole key component, and the composite key
        // is the SHA-256 of the component hashes, hence two hashes.
        var compositeKey = SHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        // KDBX 3.1 gets the bytes after the header as ciphertext. KDBX 4 keeps the reader, because
        // the header hash, the HMAC and the blocks follow the header.
        var plain = version == Version31
            ? ReadKdbx31Payload(file[(int)reader.BaseStream.Position..], fields, compositeKey)
            : ReadKdbx4Payload(file, reader, fields, compositeKey);
        // Outer field 3 is read as a little-endian number, and a value of 1 means the payload is
        // GZip data.
        if (BinaryPrimitives.ReadUInt32LittleEndian(fields[3]) == 1)
        {
            using var gzip = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
            using var decompressed = new MemoryStream();
            gzip.CopyTo(decompressed);
            plain = decompressed.ToArray();
        }

        // KDBX 3.1 names the inner stream in the outer header (ids 10 and 8); KDBX 4 in an inner header (ids 1 and 2).
        var inner = new BinaryReader(new MemoryStream(plain));
        var innerFields = version == Version31 ? new Dictionary<byte, byte[]> { [1] = fields[10], [2] = fields[8] } : ReadFields(inner, true);
        var document = XDocument.Load(inner.BaseStream);
        UnprotectValues(document, innerFields);
        return document;
    }

    private static byte[] ReadKdbx31Payload(byte[] encrypted, Dictionary<byte, byte[]> fields, byte[] compositeKey)
    {
        // KDBX 3.1 derives only with AES-KDF, using the seed in field 5 and the round count in
        // field 6. The cipher key is the SHA-256 of the master seed in field 4 followed by that
        // result.
        var cipherKey = SHA256.HashData([.. fields[4], .. AesTransformKey(compositeKey, fields[5], fields[6])]);
        byte[] payload;
        try
        {
            // Field 2 names the cipher and field 7 holds its IV. A wrong key usually breaks AES
            // padding, which shows up as a CryptographicException.
            payload = Decrypt(new Guid(fields[2], bigEndian: true), cipherKey, fields[7], encrypted);
        }
        catch (CryptographicException)
        {
            throw new KdbxWrongPasswordException();
        }

        // The first 32 decrypted bytes must equal field 9. This catches a wrong key that happened
        // to leave valid padding, and any wrong ChaCha20 key, since that cipher never fails.
        if (payload.Length < 32 || !payload.AsSpan(0, 32).SequenceEqual(fields[9]))
        {
            throw new KdbxWrongPasswordException();
        }

        return ReadHashedBlocks(new BinaryReader(new MemoryStream(payload, 32, payload.Length - 32)));
    }

    private static byte[] ReadKdbx4Payload(byte[] file, BinaryReader reader, Dictionary<byte, byte[]> fields, byte[] compositeKey)
    {
        // The header ends where ReadFields stopped, and its SHA-256 and HMAC-SHA-256 follow it.
        var headerLength = (int)reader.BaseStream.Position;
        var headerHash = reader.ReadBytes(32);
        var headerHmac = reader.ReadBytes(32);
        // This is checked before the slow key derivation, so a corrupt header is reported as
        // damage and not as a wrong password.
        if (!SHA256.HashData(file.AsSpan(0, headerLength)).AsSpan().SequenceEqual(headerHash))
        {
            throw new InvalidDataException("The KeePass database header is damaged.");
        }

        var masterSeed = fields[4];
        var transformedKey = TransformKey(compositeKey, ReadVariantDictionary(fields[11]));
        // The HMAC key base is the SHA-512 of the master seed, the transformed key and a single
        // byte of 1.
        var hmacKeyBase = SHA512.HashData([.. masterSeed, .. transformedKey, 1]);
        // The header is authenticated with the block key for index ulong.MaxValue. Only the right
        // password reproduces the stored HMAC, so a mismatch means the password is wrong.
        if (!HMACSHA256.HashData(BlockHmacKey(ulong.MaxValue, hmacKeyBase), file.AsSpan(0, headerLength)).AsSpan().SequenceEqual(headerHmac))
        {
            throw new KdbxWrongPasswordException();
        }

        var encrypted = ReadHmacBlocks(reader, hmacKeyBase);
        var cipherKey = SHA256.HashData([.. masterSeed, .. transformedKey]);
        return Decrypt(new Guid(fields[2], bigEndian: true), cipherKey, fields[7], encrypted);
    }

    /// <summary>Reads header fields: an id, a size (4 bytes in KDBX 4, 2 in KDBX 3.1) and the data, until id 0.</summary>
    private static Dictionary<byte, byte[]> ReadFields(BinaryReader reader, bool isKdbx4)
    {
        var fields = new Dictionary<byte, byte[]>();
        while (true)
        {
            var id = reader.ReadByte();
            // The size is read before the id is tested, so the end field's data is consumed too
            // and the reader stops just past the header.
            var data = reader.ReadBytes(isKdbx4 ? reader.ReadInt32() : reader.ReadUInt16());
            if (id == 0)
            {
                return fields;
            }

            fields[id] = data;
        }
    }

    private static Dictionary<string, byte[]> ReadVariantDictionary(byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data));
        _ = reader.ReadUInt16();
        var items = new Dictionary<string, byte[]>();
        // Each entry is a type byte (0 ends the list), a length-prefixed UTF-8 name and a
        // length-prefixed value. The type is dropped, so callers read each value at the width they
        // expect.
        while (reader.ReadByte() != 0)
        {
            var name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            items[name] = reader.ReadBytes(reader.ReadInt32());
        }

        return items;
    }

    private static byte[] TransformKey(byte[] compositeKey, Dictionary<string, byte[]> kdf)
    {
        var kdfId = new Guid(kdf["$UUID"], bigEndian: true);
        if (kdfId == AesKdf)
        {
            // S is the seed and R is the 8-byte round count.
            return AesTransformKey(compositeKey, kdf["S"], kdf["R"]);
        }

        if (kdfId != Argon2dKdf && kdfId != Argon2idKdf)
        {
            throw new InvalidDataException("The KeePass database uses an unknown key derivation function.");
        }

        var parameters = new Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Builder(
                kdfId == Argon2dKdf ? Argon2Parameters.Argon2d : Argon2Parameters.Argon2id)
            .WithVersion((int)BinaryPrimitives.ReadUInt32LittleEndian(kdf["V"]))
            .WithIterations((int)BinaryPrimitives.ReadUInt64LittleEndian(kdf["I"]))
            .WithMemoryAsKB((int)(BinaryPrimitives.ReadUInt64LittleEndian(kdf["M"]) / 1024))
            .WithParallelism((int)BinaryPrimitives.ReadUInt32LittleEndian(kdf["P"]))
            .WithSalt(kdf["S"])
            .WithSecret(kdf.GetValueOrDefault("K") ?? [])
            .WithAdditional(kdf.GetValueOrDefault("A") ?? [])
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var result = new byte[32];
        generator.GenerateBytes(compositeKey, result);
        return result;
    }

    /// <summary>AES-KDF: the composite key encrypted with the seed for the given number of rounds (8 bytes), then hashed.</summary>
    private static byte[] AesTransformKey(byte[] compositeKey, byte[] seed, byte[] rounds)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var encryptor = aes.CreateEncryptor(seed, null);
        var key = compositeKey.ToArray();
        // Example: a round count of 3 encrypts the key three times in place, while a count of 0
        // leaves it as it is before the hash.
        for (var round = BinaryPrimitives.ReadUInt64LittleEndian(rounds); round > 0; round--)
        {
            _ = encryptor.TransformBlock(key, 0, key.Length, key, 0);
        }

        return SHA256.HashData(key);
    }

    private static byte[] BlockHmacKey(ulong index, byte[] hmacKeyBase)
    {
        // The block index comes first as 8 little-endian bytes, followed by the base. The SHA-512
        // of that is a 64-byte HMAC key for that block alone.
        var input = new byte[8 + hmacKeyBase.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(input, index);
        hmacKeyBase.CopyTo(input, 8);
        return SHA512.HashData(input);
    }

    private static byte[] ReadHmacBlocks(BinaryReader reader, byte[] hmacKeyBase)
    {
        using var payload = new MemoryStream();
        for (ulong index = 0; ; index++)
        {
            // Each block is a 32-byte HMAC, a 4-byte little-endian size and then the data.
            var hmac = reader.ReadBytes(32);
            var sizeBytes = reader.ReadBytes(4);
            var block = reader.ReadBytes(BinaryPrimitives.ReadInt32LittleEndian(sizeBytes));
            var indexBytes = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(indexBytes, index);
            // The HMAC covers the index, size and data, so a block that is moved, cut or altered
            // fails the check.
            byte[] authenticated = [.. indexBytes, .. sizeBytes, .. block];
            if (!HMACSHA256.HashData(BlockHmacKey(index, hmacKeyBase), authenticated).AsSpan().SequenceEqual(hmac))
            {
                throw new InvalidDataException("The KeePass database is damaged (a block's HMAC does not match).");
            }

            if (block.Length == 0)
            {
                return payload.ToArray();
            }

            payload.Write(block);
        }
    }

    /// <summary>KDBX 3.1's hashed block stream: index, SHA-256 of the block, size and data; a zero-size block ends it.</summary>
    private static byte[] ReadHashedBlocks(BinaryReader reader)
    {
        using var payload = new MemoryStream();
        while (true)
        {
            _ = reader.ReadUInt32();
            var hash = reader.ReadBytes(32);
            var block = reader.ReadBytes(reader.ReadInt32());
            if (block.Length == 0)
            {
                return payload.ToArray();
            }

            if (!SHA256.HashData(block).AsSpan().SequenceEqual(hash))
            {
                throw new InvalidDataException("The KeePass database is damaged (a block's hash does not match).");
            }

            payload.Write(block);
        }
    }

    private static byte[] Decrypt(Guid cipher, byte[] key, byte[] iv, byte[] data)
    {
        if (cipher == AesCipher)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // DecryptCbc removes PKCS7 padding by default and throws a CryptographicException when
            // the padding does not check out.
            return aes.DecryptCbc(data, iv);
        }

        if (cipher == ChaCha20Cipher)
        {
            return ChaCha20(key, iv, data);
        }

        throw new InvalidDataException("The KeePass database uses an unsupported cipher (only AES-256 and ChaCha20 are supported).");
    }

    private static byte[] ChaCha20(byte[] key, byte[] nonce, byte[] data)
    {
        // ChaCha7539Engine takes a 12-byte nonce, so field 7 must be 12 bytes for this cipher.
        // Decrypting XORs the same keystream.
        var engine = new ChaCha7539Engine();
        engine.Init(false, new ParametersWithIV(new KeyParameter(key), nonce));
        var output = new byte[data.Length];
        engine.ProcessBytes(data, 0, data.Length, output, 0);
        return output;
    }

    private static void UnprotectValues(XDocument document, Dictionary<byte, byte[]> innerFields)
    {
        IStreamCipher engine;
        // Inner field 1 selects the stream cipher, and field 2 holds its key material.
        switch (BinaryPrimitives.ReadUInt32LittleEndian(innerFields[1]))
        {
            case 2:
                engine = new Salsa20Engine();
                engine.Init(true, new ParametersWithIV(new KeyParameter(SHA256.HashData(innerFields[2])), Salsa20Iv));
                break;
            case 3:
                var streamKey = SHA512.HashData(innerFields[2]);
                engine = new ChaCha7539Engine();
                // The SHA-512 of the key material is split into a 32-byte key and, from bytes 32
                // to 43, a 12-byte nonce.
                engine.Init(true, new ParametersWithIV(new KeyParameter(streamKey[..32]), streamKey[32..44]));
                break;
            default:
                throw new InvalidDataException("The KeePass database protects its values with an unsupported inner stream (only Salsa20 and ChaCha20 are supported).");
        }

        // In document order, as they were written: in KDBX 3.1 an attachment in Meta may be protected, ahead of the values.
        foreach (var value in document.Descendants().Where(v => (string?)v.Attribute("Protected") == "True"))
        {
            // One keystream runs across all the values in turn, so skipping a value would garble
            // every value after it.
            var protectedBytes = Convert.FromBase64String(value.Value);
            var plainBytes = new byte[protectedBytes.Length];
            engine.ProcessBytes(protectedBytes, 0, protectedBytes.Length, plainBytes, 0);
            value.Value = Encoding.UTF8.GetString(plainBytes);
            value.SetAttributeValue("Protected", null);
        }
    }
}
