/*
 * Immutable record grouping the licensing settings: server and purchase URIs, token public key PEM
 * text and revalidation interval.
 */
namespace SshTunnelManager.Modules.Licensing.Application;

public sealed record LicensingOptions(
    Uri ServerBaseUrl,
    string TokenPublicKeyPem,
    Uri PurchaseUrl,
    TimeSpan RevalidationInterval);
