/*
 * Stores each secret in its own file in a directory: a 12-byte nonce, then a 16-byte GCM tag, then
 * the ciphertext. The file name is the hex SHA-256 of the key, and the key is also passed as
 * associated data, so a file copied under another key's name fails to decrypt. Get, Set and Delete
 * share one 32-byte AES key kept in secrets.key; it is created on first use, with owner-only
 * permissions outside Windows.
 */
using System.Security.Cryptography;
using System.Text;

namespace SshTunnelManager.Shared.Security;

/// <summary>
/// Keeps each secret in its own file, encrypted with AES-GCM under a random key that only the current user can read.
/// </summary>
public sealed class EncryptedFileSecretStore(string directory) : ISecretStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _keyFilePath = Path.Combine(directory, "secrets.key");
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken)
    {
        var path = GetSecretPath(key);
        if (!File.Exists(path))
        {
            return null;
        }

        var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // GCM ciphertext is as long as the plaintext; e.g. a 33-byte file holds 33 - 12 - 16 = 5
        // plain bytes.
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(await GetKeyAsync(cancellationToken).ConfigureAwait(false), TagSize);
        // Decrypt throws when the tag check fails, e.g. after the file or the key file was
        // changed.
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain, Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(plain);
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        var data = new byte[NonceSize + TagSize + plain.Length];
        // A new random nonce is drawn for every write.
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(await GetKeyAsync(cancellationToken).ConfigureAwait(false), TagSize))
        {
            aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), Encoding.UTF8.GetBytes(key));
        }

        var path = GetSecretPath(key);
        var tempPath = path + ".tmp";
        await File.WriteAllBytesAsync(tempPath, data, cancellationToken).ConfigureAwait(false);
        // Writing to a .tmp file and then moving it over the target means a reader never opens a
        // half-written secret.
        File.Move(tempPath, path, overwrite: true);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken)
    {
        // Deleting a key that has no file does nothing, since File.Delete ignores a missing file
        // in an existing directory.
        File.Delete(GetSecretPath(key));
        return Task.CompletedTask;
    }

    private string GetSecretPath(string key)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".secret");

    private async Task<byte[]> GetKeyAsync(CancellationToken cancellationToken)
    {
        // The semaphore makes simultaneous first calls in this process wait, so only one creates
        // the key file and the rest read it.
        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(_keyFilePath))
            {
                return await File.ReadAllBytesAsync(_keyFilePath, cancellationToken).ConfigureAwait(false);
            }

            _ = Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(32);
            // CreateNew throws if the file already exists instead of overwriting the key that
            // other secrets were encrypted with.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (var stream = new FileStream(_keyFilePath, options))
            {
                await stream.WriteAsync(key, cancellationToken).ConfigureAwait(false);
            }

            return key;
        }
        finally
        {
            _ = _semaphoreSlim.Release();
        }
    }
}
