/*
 * Stores the single license as one JSON file through an atomic file store, mapping between the
 * StoredLicense entity and the flat LicenseFile shape. Only the key changes form on the way: it is
 * a string on disk and a LicenseKey in memory. The token, the last validation time and the
 * rejection message pass through as they are.
 */
using SshTunnelManager.Modules.Licensing.Domain.Entities;
using SshTunnelManager.Modules.Licensing.Domain.Repositories;
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.Licensing.Infrastructure.Persistence.Repositories;

public sealed class JsonLicenseRepository(string filePath) : ILicenseRepository
{
    public sealed class LicenseFile
    {
        /// <summary>
        /// SaveAsync builds a fresh LicenseFile each time, so the version written is always 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string? Key { get; set; }
        public string? Token { get; set; }
        public DateTimeOffset? LastValidatedAt { get; set; }
        public string? RejectionMessage { get; set; }
    }

    private readonly AtomicJsonFileStore<LicenseFile> _store = new(filePath, () => new LicenseFile());

    public async Task<StoredLicense?> GetAsync(CancellationToken cancellationToken)
    {
        var file = await _store.ReadAsync(cancellationToken);
        // A file without a key, such as the empty LicenseFile that the factory makes, reads as no
        // license.
        if (file.Key is null)
        {
            return null;
        }

        return new StoredLicense
        {
            Key = LicenseKey.From(file.Key),
            Token = file.Token,
            LastValidatedAt = file.LastValidatedAt,
            RejectionMessage = file.RejectionMessage
        };
    }

    public Task SaveAsync(StoredLicense license, CancellationToken cancellationToken) =>
        _store.WriteAsync(new LicenseFile
        {
            Key = license.Key.Value,
            Token = license.Token,
            LastValidatedAt = license.LastValidatedAt,
            RejectionMessage = license.RejectionMessage
        }, cancellationToken);

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        // This bypasses the store; File.Delete does nothing when the file is already gone.
        File.Delete(filePath);
        return Task.CompletedTask;
    }
}
