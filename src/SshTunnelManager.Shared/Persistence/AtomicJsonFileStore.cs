/*
 * Stores one object of type T as JSON in a single file, and every read and write on this instance
 * waits on the same semaphore, so they never overlap. A read returns a fresh default when the file
 * is missing, holds JSON null or fails to parse. A parse failure also copies the bad file aside
 * and reports it through the optional callback. A write serializes to a uniquely named temporary
 * file in the same directory, then moves it over the target rather than writing in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SshTunnelManager.Shared.Persistence;

public class AtomicJsonFileStore<T>(string filePath, Func<T> createDefault, Action<string, Exception>? onCorrupt = null)
    where T : class
{
    private readonly string _filePath = filePath;
    private readonly Func<T> _createDefault = createDefault;
    private readonly Action<string, Exception>? _onCorrupt = onCorrupt;
    /// <summary>
    /// With a count of one, this acts as a lock shared by ReadAsync and WriteAsync. It only guards
    /// this instance, not other stores using the same path.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public async Task<T> ReadAsync(CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                return _createDefault();
            }

            try
            {
                await using (var stream = File.OpenRead(_filePath))
                {
                    return await JsonSerializer.DeserializeAsync<T>(
                        stream,
                        JsonOptionsFactory.Default,
                        cancellationToken).ConfigureAwait(false) ?? _createDefault();
                }
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // Only JSON and unsupported-type errors count as corruption. I/O errors and
                // cancellation propagate to the caller.
                BackupCorruptFile();
                _onCorrupt?.Invoke(_filePath, ex);
                return _createDefault();
            }
        }
        finally
        {
            _ = _semaphoreSlim.Release();
        }
    }

    public async Task WriteAsync(T value, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? directory = Path.GetDirectoryName(_filePath);
            _ = Directory.CreateDirectory(directory!);
            // The leading dot and GUID give each write its own name, such as ".settings.json.<32
            // hex digits>.tmp", next to the target.
            string tempPath = Path.Combine(directory!, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");

            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    value,
                    JsonOptionsFactory.Default,
                    cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            _ = _semaphoreSlim.Release();
        }
    }

    private void BackupCorruptFile()
    {
        try
        {
            // The UTC stamp has one-second resolution, so two corrupt reads within the same second
            // overwrite one backup.
            string backupPath = $"{_filePath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            File.Copy(_filePath, backupPath, overwrite: true);
        }
        catch
        {
            // Backup is best-effort; keep default recovery path even if backup cannot be written.
        }
    }
}

internal static class JsonOptionsFactory
{
    /// <summary>
    /// Reads and writes share these options, so enums round-trip as camel-case strings and null
    /// properties are left out when writing.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
