/*
 * Keeps SSH host records in one JSON file through an AtomicJsonFileStore, wrapped in a
 * SshHostsFile body that carries a schema version. Reads go straight to the store. Add, update and
 * delete each take the instance semaphore, read the whole body, change its list in memory and
 * write the whole body back, so two writes made through the same instance cannot interleave. That
 * ordering holds only among callers that share one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Entities;
using SshTunnelManager.Modules.SshHosts.Domain.Repositories;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.SshHosts.Infrastructure.Persistence.Repositories;

public class JsonSshHostRepository: ISshHostRepository
{
    private readonly AtomicJsonFileStore<SshHostsFile> _store;
    /// <summary>
    /// One slot, so at most one read-modify-write runs at a time in this instance.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
    
    public JsonSshHostRepository(string filePath)
    {
        // The factory gives the store an empty body, with schema version 1 and no hosts, whenever
        // it needs a default.
        _store = new AtomicJsonFileStore<SshHostsFile>(filePath, () => new SshHostsFile());
    }
    
    public async Task<IReadOnlyList<SshHost>> GetAllAsync(CancellationToken cancellationToken)
    {
        var body = await _store.ReadAsync(cancellationToken);
        return body.SshHosts;
    }
    
    public async Task<SshHost?> GetByIdAsync(SshHostId id, CancellationToken cancellationToken)
    {
        var body = await _store.ReadAsync(cancellationToken);
        // Returns null when no Id matches. If Ids repeat, the first match in file order wins.
        return body.SshHosts.FirstOrDefault(sshHost => sshHost.Id == id);
    }

    public async Task AddAsync(SshHost sshHost, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without reaching Release for a
        // slot that was never taken.
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try {
            var body = await _store.ReadAsync(cancellationToken);
            // Appends without checking the Id, so a repeated Id leaves later lookups and updates
            // working on the first match.
            body.SshHosts.Add(sshHost);
            await _store.WriteAsync(body, cancellationToken);
        }
        finally {
            _semaphoreSlim.Release();
        }
    }
    
    public async Task UpdateAsync(SshHost sshHost, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try  {
            var body = await _store.ReadAsync(cancellationToken);
            var index = body.SshHosts.FindIndex(h => h.Id == sshHost.Id);
            // An unknown Id throws before anything is written.
            if (index < 0) throw new InvalidOperationException($"SSH host {sshHost.Id} not found.");
            body.SshHosts[index] = sshHost;
            await _store.WriteAsync(body, cancellationToken);
        }
        finally {
            _semaphoreSlim.Release();
        }
    }
    
    public async Task DeleteAsync(SshHostId id, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try {
            var body = await _store.ReadAsync(cancellationToken);
            // Removes every entry with this Id. An unknown Id removes nothing, but the body is
            // still written back.
            body.SshHosts.RemoveAll(h => h.Id == id);
            await _store.WriteAsync(body, cancellationToken);
        }
        finally {
            _semaphoreSlim.Release();
        }
    }
}

public sealed class SshHostsFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<SshHost> SshHosts { get; set; } = [];
}
