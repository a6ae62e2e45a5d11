/*
 * Declares the asynchronous catalog contract: listing summaries of every host, and resolving one
 * host id into its list of SSH hops.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SshTunnelManager.Modules.SshHosts.Contracts;

public interface ISshHostCatalog
{
    Task<IReadOnlyList<SshHostSummary>> GetSummariesAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<SshHop>> ResolveRouteAsync(
        SshHostId id,
        CancellationToken cancellationToken);
}
