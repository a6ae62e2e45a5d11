/*
 * Declares an asynchronous lookup that returns, for one host id, a list of usage descriptions as
 * strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SshTunnelManager.Modules.SshHosts.Contracts;

public interface ISshHostUsageProvider
{
    Task<IReadOnlyList<string>> GetUsagesAsync(
        SshHostId id,
        CancellationToken cancellationToken);
}
