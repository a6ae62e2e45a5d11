/*
 * Loads and saves the tunnel list display preferences through an AtomicJsonFileStore holding a
 * TunnelListPreferencesFile wrapper. A save reads the whole file, puts in the new preferences and
 * writes the file back, so the stored schema version is kept.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.Repositories;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Persistence.Repositories;

public class JsonTunnelListPreferencesRepository : ITunnelListPreferencesRepository
{
    private readonly AtomicJsonFileStore<TunnelListPreferencesFile> _store;
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public JsonTunnelListPreferencesRepository(string filePath)
    {
        this._store = new AtomicJsonFileStore<TunnelListPreferencesFile>(filePath, () => new TunnelListPreferencesFile());
    }

    public async Task<TunnelListPreferences> GetAsync(CancellationToken cancellationToken)
    {
        TunnelListPreferencesFile file = await this._store.ReadAsync(cancellationToken);
        return file.Preferences;
    }

    public async Task SaveAsync(TunnelListPreferences preferences, CancellationToken cancellationToken)
    {
        // Lets only one save run at a time in this instance, so two overlapping read-replace-write
        // cycles cannot interleave. GetAsync reads without taking this lock.
        await this._semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            TunnelListPreferencesFile file = await this._store.ReadAsync(cancellationToken);
            file.Preferences = preferences;
            await this._store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            this._semaphoreSlim.Release();
        }
    }
}
