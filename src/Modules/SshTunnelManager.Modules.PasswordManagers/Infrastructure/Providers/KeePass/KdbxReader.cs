using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.KeePass;

/// <summary>Thrown when the master password does not open the database (the header's HMAC does not match).</summary>
public sealed class KdbxWrongPasswordException() : Exception("The master password is incorrect.");

/// <summary>
/// Reads a KDBX 4 database (as KeePass 2 and KeePassXC write it) opened with a master password and returns its XML,
/// with protected values already decrypted.
/// </summary>
public static class KdbxReader
{
    private const uint Signature1 = 0x9AA2D903;
    private const uint Signature2 = 0xB54BFB67;

    private static readonly Guid AesCipher = new("31c1f2e6-bf71-4350-be58-05216afc5aff");
    private static readonly Guid ChaCha20Cipher = new("d6038a2b-8b6f-4cb5-a524-339a31dbb59a");
    private static readonly Guid AesKdf = new("c9d9f39a-628a-4460-bf74-0d08c18a4fea");
    private static readonly Guid Argon2dKdf = new("ef636ddf-8c29-444b-91f7-a9a403e30a0c");
    private static readonly Guid Argon2idKdf = new("9e298b19-56db-4773-b23d-fc3ec6f0a1e6");

    public static XDocument Read(byte[] file, string password)
    {
        var reader = new BinaryReader(new MemoryStream(file));
        if (file.Length < 12 || reader.ReadUInt32() != Signature1 || reader.ReadUInt32() != Signature2)
        {
            throw new InvalidDataException("The file is not a KeePass database (.kdbx).");
        }

        var majorVersion = reader.ReadUInt32() >> 16;
        if (majorVersion != 4)
        {
            throw new InvalidDataException(
                $"This KeePass database uses format version {majorVersion}.x; only KDBX 4 is supported. Save it again with a current KeePass or KeePassXC.");
        }

        var fields = ReadFields(reader);
        var headerLength = (int)reader.BaseStream.Position;
        var headerHash = reader.ReadBytes(32);
        var headerHmac = reader.ReadBytes(32);
        if (!SHA256.HashData(file.AsSpan(0, headerLength)).AsSpan().SequenceEqual(headerHash))
        {
            throw new InvalidDataException("The KeePass database header is damaged.");
        }

        var masterSeed = fields[4];
        var compositeKey = SHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        var transformedKey = TransformKey(compositeKey, ReadVariantDictionary(fields[11]));
        var hmacKeyBase = SHA512.HashData([.. masterSeed, .. transformedKey, 1]);
        if (!HMACSHA256.HashData(BlockHmacKey(ulong.MaxValue, hmacKeyBase), file.AsSpan(0, headerLength)).AsSpan().SequenceEqual(headerHmac))
        {
            throw new KdbxWrongPasswordException();
        }

        var encrypted = ReadHmacBlocks(reader, hmacKeyBase);
        var cipherKey = SHA256.HashData([.. masterSeed, .. transformedKey]);
        var plain = Decrypt(new Guid(fields[2], bigEndian: true), cipherKey, fields[7], encrypted);
        if (BinaryPrimitives.ReadUInt32LittleEndian(fields[3]) == 1)
        {
            using var gzip = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress);
            using var decompressed = new MemoryStream();
            gzip.CopyTo(decompressed);
            plain = decompressed.ToArray();
        }

        var inner = new BinaryReader(new MemoryStream(plain));
        var innerFields = ReadFields(inner);
        var document = XDocument.Load(inner.BaseStream);
        UnprotectValues(document, innerFields);
        return document;
    }

    private static Dictionary<byte, byte[]> ReadFields(BinaryReader reader)
    {
        var fields = new Dictionary<byte, byte[]>();
        while (true)
        {
            var id = reader.ReadByte();
            var data = reader.ReadBytes(reader.ReadInt32());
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
            using var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor(kdf["S"], null);
            var key = compositeKey.ToArray();
            for (var round = BinaryPrimitives.ReadUInt64LittleEndian(kdf["R"]); round > 0; round--)
            {
                _ = encryptor.TransformBlock(key, 0, key.Length, key, 0);
            }

            return SHA256.HashData(key);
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

    private static byte[] BlockHmacKey(ulong index, byte[] hmacKeyBase)
    {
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
            var hmac = reader.ReadBytes(32);
            var sizeBytes = reader.ReadBytes(4);
            var block = reader.ReadBytes(BinaryPrimitives.ReadInt32LittleEndian(sizeBytes));
            var indexBytes = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(indexBytes, index);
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

    private static byte[] Decrypt(Guid cipher, byte[] key, byte[] iv, byte[] data)
    {
        if (cipher == AesCipher)
        {
            using var aes = Aes.Create();
            aes.Key = key;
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
        var engine = new ChaCha7539Engine();
        engine.Init(false, new ParametersWithIV(new KeyParameter(key), nonce));
        var output = new byte[data.Length];
        engine.ProcessBytes(data, 0, data.Length, output, 0);
        return output;
    }

    private static void UnprotectValues(XDocument document, Dictionary<byte, byte[]> innerFields)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(innerFields[1]) != 3)
        {
            throw new InvalidDataException("The KeePass database protects its values with an unsupported inner stream (only ChaCha20 is supported).");
        }

        var streamKey = SHA512.HashData(innerFields[2]);
        var engine = new ChaCha7539Engine();
        engine.Init(true, new ParametersWithIV(new KeyParameter(streamKey[..32]), streamKey[32..44]));
        foreach (var value in document.Descendants("Value").Where(v => (string?)v.Attribute("Protected") == "True"))
        {
            var protectedBytes = Convert.FromBase64String(value.Value);
            var plainBytes = new byte[protectedBytes.Length];
            engine.ProcessBytes(protectedBytes, 0, protectedBytes.Length, plainBytes, 0);
            value.Value = Encoding.UTF8.GetString(plainBytes);
            value.SetAttributeValue("Protected", null);
        }
    }
}
