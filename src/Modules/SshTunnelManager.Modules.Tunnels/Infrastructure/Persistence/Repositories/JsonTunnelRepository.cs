/*
 * Keeps the tunnel list in one JSON file, wrapped in a TunnelsFile and accessed through an
 * AtomicJsonFileStore. Each query reads the whole file and filters the list in memory. Each change
 * reads the file, edits the list and writes the whole file back. A semaphore lets one change run
 * at a time per repository instance, while reads run without it.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.Repositories;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Persistence.Repositories;

public class JsonTunnelRepository : ITunnelRepository
{
    private readonly AtomicJsonFileStore<TunnelsFile> _store;
    /// <summary>
    /// A single-slot lock around the read-modify-write in AddAsync, UpdateAsync and DeleteAsync.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public JsonTunnelRepository(string filePath)
    {
        this._store = new AtomicJsonFileStore<TunnelsFile>(filePath, () => new TunnelsFile());
    }

    public async Task<IReadOnlyList<Tunnel>> GetAllAsync(CancellationToken cancellationToken)
    {
        TunnelsFile file = await this._store.ReadAsync(cancellationToken);
        return file.Tunnels;
    }

    public async Task<Tunnel?> GetByIdAsync(TunnelId id, CancellationToken cancellationToken)
    {
        TunnelsFile file = await this._store.ReadAsync(cancellationToken);
        // If ids are duplicated, only the first match is returned; if none matches, the result is
        // null.
        return file.Tunnels.FirstOrDefault(tunnel => tunnel.Id == id);
    }

    public async Task AddAsync(Tunnel tunnel, CancellationToken cancellationToken)
    {
        await this._semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            TunnelsFile file = await this._store.ReadAsync(cancellationToken);
            // Appends without checking for an existing Id, so duplicates can be stored, and
            // UpdateAsync then replaces only the first of them.
            file.Tunnels.Add(tunnel);
            await this._store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            this._semaphoreSlim.Release();
        }
    }

    public async Task UpdateAsync(Tunnel tunnel, CancellationToken cancellationToken)
    {
        await this._semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            TunnelsFile file = await this._store.ReadAsync(cancellationToken);
            int index = file.Tunnels.FindIndex(t => t.Id == tunnel.Id);
            // Unlike DeleteAsync, a missing tunnel is an error here, and nothing is written.
            if (index < 0)
            {
                throw new InvalidOperationException($"Tunnel {tunnel.Id} not found.");
            }
            file.Tunnels[index] = tunnel;
            await this._store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            this._semaphoreSlim.Release();
        }
    }

    public async Task DeleteAsync(TunnelId id, CancellationToken cancellationToken)
    {
        await this._semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            TunnelsFile file = await this._store.ReadAsync(cancellationToken);
            // Removes every match. If nothing matches, the unchanged file is still written.
            file.Tunnels.RemoveAll(t => t.Id == id);
            await this._store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            this._semaphoreSlim.Release();
        }
    }
}
