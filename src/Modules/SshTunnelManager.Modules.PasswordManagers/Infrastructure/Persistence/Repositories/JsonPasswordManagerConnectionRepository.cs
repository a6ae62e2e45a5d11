/*
 * Keeps password manager connections as one list inside a JSON file accessed through
 * AtomicJsonFileStore. Reads load the file and query its list without taking any lock. Saves and
 * deletes each read the whole file, change the list and write it back. A one-slot semaphore
 * serializes these read-modify-write sequences within the instance, so two concurrent changes
 * cannot both start from the same old list.
 */
using System.Linq;
using SshTunnelManager.Modules.PasswordManagers.Domain.Entities;
using SshTunnelManager.Modules.PasswordManagers.Domain.Repositories;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.PasswordManagers.Infrastructure.Persistence.Repositories;

public sealed class JsonPasswordManagerConnectionRepository : IPasswordManagerConnectionRepository
{
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    private readonly AtomicJsonFileStore<PasswordManagerConnectionsFile> _store;

    public JsonPasswordManagerConnectionRepository(string filePath)
    {
        // The factory passed here produces an empty connections file object.
        _store = new AtomicJsonFileStore<PasswordManagerConnectionsFile>(
            filePath,
            () => new PasswordManagerConnectionsFile());
    }

    public async Task<IReadOnlyList<PasswordManagerConnection>> GetAllAsync(CancellationToken cancellationToken)
    {
        PasswordManagerConnectionsFile file = await _store.ReadAsync(cancellationToken);
        return file.Connections;
    }

    public async Task<PasswordManagerConnection?> GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        PasswordManagerConnectionsFile file = await _store.ReadAsync(cancellationToken);
        return file.Connections.FirstOrDefault(c => c.Id == id);
    }

    public async Task SaveAsync(PasswordManagerConnection connection, CancellationToken cancellationToken)
    {
        // The wait happens before the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _semaphoreSlim.WaitAsync(cancellationToken);

        try
        {
            PasswordManagerConnectionsFile file = await _store.ReadAsync(cancellationToken);

            // Upsert by Id: a connection whose Id already exists replaces the old one at the same
            // index, otherwise it is appended at the end.
            int idx = file.Connections.FindIndex(c => c.Id == connection.Id);
            if (idx >= 0)
            {
                file.Connections[idx] = connection;
            }
            else
            {
                file.Connections.Add(connection);
            }

            await _store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);

        try
        {
            PasswordManagerConnectionsFile file = await _store.ReadAsync(cancellationToken);
            // Removes every entry with that Id; an unknown Id removes nothing, yet the file is
            // still written back.
            file.Connections.RemoveAll(c => c.Id == id);
            await _store.WriteAsync(file, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
}

internal sealed class PasswordManagerConnectionsFile
{
    /// <summary>
    /// Initialized to an empty list so the object from the store's factory carries no null list.
    /// </summary>
    public List<PasswordManagerConnection> Connections { get; set; } = new();
}
