/*
 * Persists settings through an AtomicJsonFileStore of AppSettingsFile at the given path, built
 * with a factory for a default AppSettingsFile. Reads return the stored AppSettings, while saves
 * read, modify and rewrite the whole file under a one-slot semaphore.
 */
using SshTunnelManager.Modules.Settings.Domain.Entity;
using SshTunnelManager.Modules.Settings.Domain.Repository;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.Settings.Infrastructure.Persistence.Repository;

public class JsonAppSettingsRepository : IAppSettingsRepository
{
    private readonly AtomicJsonFileStore<AppSettingsFile> _store;
    
    /// <summary>
    /// Lets one save at a time run per instance; reads don't take it.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    public JsonAppSettingsRepository(string filePath)
    {
        _store = new AtomicJsonFileStore<AppSettingsFile>(filePath, () => new AppSettingsFile());
    }

    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken)
    {
        var appSettingsFile =  await _store.ReadAsync(cancellationToken);

        return appSettingsFile.AppSettings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // If cancelled while waiting, the slot was never taken and the try block isn't entered.
        await _semaphoreSlim.WaitAsync(cancellationToken);
        
        try
        {
            // Rereads the file so other fields, such as SchemaVersion, are written back unchanged.
            var appSettingsFile = await _store.ReadAsync(cancellationToken);
            appSettingsFile.AppSettings = settings;
            
            await _store.WriteAsync(appSettingsFile, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
}
