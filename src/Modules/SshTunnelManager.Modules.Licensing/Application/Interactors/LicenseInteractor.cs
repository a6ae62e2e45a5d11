/*
 * Keeps the stored license, the license server and the local token check in step, and pushes
 * status changes to StatusChanged subscribers after each save or removal. Reads go through
 * GetDetailsAsync, which evaluates the stored license locally and may start a background
 * RefreshAsync when the result is not Active or has aged past RevalidationInterval. Activate,
 * refresh and deactivate each hold one single-slot semaphore across their server call and
 * repository write, so only one of them talks to the server at a time. A server reply is stored
 * only if its token verifies and evaluates as Active for this key and machine.
 */
using System.Reactive.Subjects;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;
using SshTunnelManager.Modules.Licensing.Application.DTO;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.Licensing.Domain.Entities;
using SshTunnelManager.Modules.Licensing.Domain.Repositories;
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Licensing.Application.Interactors;

/// <summary>Activates, validates and deactivates licenses and publishes the current status.</summary>
public sealed class LicenseInteractor : ILicenseStatusProvider
{
    private readonly ILicenseRepository _repository;
    private readonly ILicenseServerClient _serverClient;
    private readonly ILicenseTokenVerifier _tokenVerifier;
    private readonly IClientIdentityProvider _clientIdentity;
    private readonly LicensingOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Written by Publish and DeactivateAsync; as an Rx Subject it replays nothing, so a new
    /// subscriber sees only later changes and should call GetStatusAsync for the current one.
    /// </summary>
    private readonly Subject<LicenseStatus> _statusChanged = new();

    /// <summary>
    /// UTC ticks of the last background revalidation start; 0 means none has started yet. It is
    /// only read and swapped through Interlocked, so concurrent GetDetailsAsync callers start at
    /// most one check.
    /// </summary>
    private long _lastBackgroundRevalidationTicks;

    public LicenseInteractor(
        ILicenseRepository repository,
        ILicenseServerClient serverClient,
        ILicenseTokenVerifier tokenVerifier,
        IClientIdentityProvider clientIdentity,
        LicensingOptions options,
        TimeProvider timeProvider)
    {
        _repository = repository;
        _serverClient = serverClient;
        _tokenVerifier = tokenVerifier;
        _clientIdentity = clientIdentity;
        _options = options;
        _timeProvider = timeProvider;
    }

    public IObservable<LicenseStatus> StatusChanged => _statusChanged;

    public Uri PurchaseUrl => _options.PurchaseUrl;

    /// <inheritdoc />
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        var details = await GetDetailsAsync(cancellationToken);
        return details.ToStatus();
    }

    /// <inheritdoc />
    public async Task<LicenseLimits> GetLimitsAsync(CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(cancellationToken);
        // Whatever IsLicensed reports picks between exactly two limit sets; anything not licensed
        // gets the free limits.
        return status.IsLicensed ? LicenseLimits.Unlimited : LicenseLimits.Free;
    }

    /// <summary>Detailed licensing information for the settings page.</summary>
    public async Task<LicenseDetails> GetDetailsAsync(CancellationToken cancellationToken)
    {
        // No server call happens on this path: the state comes from the cached token, and a
        // background refresh started below reports its outcome through StatusChanged, not in this
        // return value.
        var stored = await _repository.GetAsync(cancellationToken);
        var details = Evaluate(stored);
        StartBackgroundRevalidationIfDue(stored, details.State);
        return details;
    }

    /// <summary>Validates the key on this computer against the license server, verifies the signed response and stores it.</summary>
    public async Task<LicenseOperationResult> ActivateAsync(string licenseKeyInput, CancellationToken cancellationToken)
    {
        // Malformed input never reaches the server or takes the gate; the failure still carries
        // the current details so the page can keep showing them.
        if (!LicenseKey.TryCreate(licenseKeyInput, out var licenseKey))
        {
            var details = await GetDetailsAsync(cancellationToken);
            return LicenseOperationResult.Failure("Enter a valid license key.", details);
        }

        await _serverOperationGate.WaitAsync(cancellationToken);
        try
        {
            var result = await _serverClient.ActivateAsync(BuildRequest(licenseKey), cancellationToken);
            if (result.Outcome != LicenseServerOutcome.Success)
            {
                var message = DescribeError(result);
                // A failed activation leaves the stored license untouched, so the current one is
                // re-read to report its state.
                var current = await _repository.GetAsync(cancellationToken);
                return LicenseOperationResult.Failure(message, Evaluate(current));
            }

            // A Success outcome is not enough: a token issued for another machine or key, or one
            // that does not verify, is refused and nothing is saved.
            if (!IsAcceptableToken(licenseKey, result.Token))
            {
                var current = await _repository.GetAsync(cancellationToken);
                return LicenseOperationResult.Failure("The license server returned an invalid response.", Evaluate(current));
            }

            // Replaces whatever was stored; RejectionMessage is left unset, so an old rejection
            // text does not carry over.
            var license = new StoredLicense
            {
                Key = licenseKey,
                Token = result.Token,
                LastValidatedAt = _timeProvider.GetUtcNow()
            };
            // Saved before publishing, so a subscriber that reads details on the notification sees
            // the new license.
            await _repository.SaveAsync(license, cancellationToken);
            return LicenseOperationResult.Success(Publish(license));
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    /// <summary>Checks the stored license against the server again and updates the cached status.</summary>
    public async Task<LicenseOperationResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _serverOperationGate.WaitAsync(cancellationToken);
        try
        {
            var license = await _repository.GetAsync(cancellationToken);
            if (license is null)
            {
                // With nothing stored there is nothing to check, and no status is published.
                return LicenseOperationResult.Success(LicenseDetails.None);
            }

            var result = await _serverClient.ValidateAsync(BuildRequest(license.Key), cancellationToken);
            switch (result.Outcome)
            {
                // The guarded case must come first; the plain Success case below then catches
                // tokens that fail the check and keeps the stored token as it was.
                case LicenseServerOutcome.Success when IsAcceptableToken(license.Key, result.Token):
                    license.Token = result.Token;
                    license.LastValidatedAt = _timeProvider.GetUtcNow();
                    license.RejectionMessage = null;
                    await _repository.SaveAsync(license, cancellationToken);
                    return LicenseOperationResult.Success(Publish(license));

                case LicenseServerOutcome.Success:
                    return LicenseOperationResult.Failure("The license server returned an invalid response.", Evaluate(license));

                // Clearing the token makes Evaluate report Inactive with the server's message
                // until a later activation or refresh succeeds.
                case LicenseServerOutcome.Rejected:
                    var message = DescribeError(result);
                    license.Token = null;
                    license.RejectionMessage = message;
                    await _repository.SaveAsync(license, cancellationToken);
                    return LicenseOperationResult.Failure(message, Publish(license));

                // Unreachable and any other outcome change nothing stored, so the cached token
                // keeps deciding the state while offline.
                default:
                    return LicenseOperationResult.Failure(DescribeError(result), Evaluate(license));
            }
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    /// <summary>Releases the activation on the server (freeing one of the plan's computers) and removes the license from this computer.</summary>
    public async Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellationToken)
    {
        await _serverOperationGate.WaitAsync(cancellationToken);
        try
        {
            var license = await _repository.GetAsync(cancellationToken);
            if (license is null)
            {
                return LicenseOperationResult.Success(LicenseDetails.None);
            }

            var result = await _serverClient.DeactivateAsync(BuildRequest(license.Key), cancellationToken);

            // A rejection such as "machine_not_activated" means the activation is already gone on the server,
            // so the local copy is removed as well. Any other refusal (such as "rate_limited") leaves it counted there.
            if (result.Outcome == LicenseServerOutcome.Unreachable
                || result.ErrorCode is not (null or "machine_not_activated" or "invalid_license_key"))
            {
                return LicenseOperationResult.Failure(
                    DescribeError(result) + " The license was not deactivated.",
                    Evaluate(license));
            }

            await _repository.DeleteAsync(cancellationToken);
            // Nothing is stored after the delete, so the unlicensed status is pushed directly
            // instead of through Publish.
            _statusChanged.OnNext(LicenseStatus.Unlicensed);
            return LicenseOperationResult.Success(LicenseDetails.None);
        }
        finally
        {
            _serverOperationGate.Release();
        }
    }

    /// <summary>
    /// Shared by all three server operations, including the background refresh, so a user's
    /// activation can wait behind a refresh that is running.
    /// </summary>
    private readonly SemaphoreSlim _serverOperationGate = new(1, 1);

    /// <summary>
    /// Purely local: it reads token claims and the clock, never calls the server and never saves.
    /// </summary>
    private LicenseDetails Evaluate(StoredLicense? license)
    {
        if (license is null)
        {
            return LicenseDetails.None;
        }

        // A token cleared by a rejection, or one that fails verification, gives Inactive with the
        // stored rejection text or a generic prompt to activate again.
        if (license.Token is null || !_tokenVerifier.TryVerify(license.Token, out var claims))
        {
            return LicenseDetails.None with
            {
                State = LicenseState.Inactive,
                MaskedKey = license.Key.Masked,
                LastValidatedAt = license.LastValidatedAt,
                Message = license.RejectionMessage ?? "The license has to be activated again."
            };
        }

        // The claims decide the state from the key, this machine's id and the current time; states
        // without a matching message, such as Active, get a null Message.
        var state = claims.Evaluate(license.Key, _clientIdentity.MachineId, _timeProvider.GetUtcNow());
        return LicenseDetails.None with
        {
            State = state,
            MaskedKey = license.Key.Masked,
            Plan = claims.Plan,
            CustomerEmail = claims.CustomerEmail,
            SubscriptionEndsAt = claims.SubscriptionEndsAt,
            ValidUntil = claims.ValidUntil,
            LastValidatedAt = license.LastValidatedAt,
            Message = state switch
            {
                LicenseState.Expired => "The subscription has ended. Renew it to keep using the full version.",
                LicenseState.ValidationRequired => "The license could not be confirmed online for too long. Connect to the internet and press Refresh.",
                LicenseState.Inactive => "This license was activated on a different computer.",
                _ => null
            }
        };
    }

    /// <summary>
    /// The same key, machine and clock check Evaluate uses, but requiring exactly Active before a
    /// server token is accepted.
    /// </summary>
    private bool IsAcceptableToken(LicenseKey licenseKey, string? token) =>
        token != null
        && _tokenVerifier.TryVerify(token, out var claims)
        && claims.Evaluate(licenseKey, _clientIdentity.MachineId, _timeProvider.GetUtcNow()) == LicenseState.Active;

    private LicenseDetails Publish(StoredLicense license)
    {
        // Re-evaluating the saved license keeps the published status and the returned details
        // identical.
        var details = Evaluate(license);
        _statusChanged.OnNext(details.ToStatus());
        return details;
    }

    /// <remarks>
    /// A subscription that runs out while the application is open must take effect without a restart. When the
    /// cached license is not effective or has not been validated against the server recently, the check runs again
    /// in the background.
    /// </remarks>
    private static readonly TimeSpan MinBackgroundRevalidationInterval = TimeSpan.FromHours(1);

    private void StartBackgroundRevalidationIfDue(StoredLicense? license, LicenseState state)
    {
        if (license is null)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // For example, with an Active license last validated 30 hours ago and a
        // RevalidationInterval of 24 hours, the check is due; a non-Active state or a
        // never-validated license is always due.
        var dueForValidation = state != LicenseState.Active
            || license.LastValidatedAt is not { } validatedAt
            || now - validatedAt >= _options.RevalidationInterval;
        if (!dueForValidation)
        {
            return;
        }

        // At most one check every MinBackgroundRevalidationInterval.
        var lastTicks = Interlocked.Read(ref _lastBackgroundRevalidationTicks);
        // Example: a check started at 10:00 blocks requests at 10:40, since 40 minutes is under
        // one hour; a request at 11:05 may start another.
        if (lastTicks != 0 && now.UtcTicks - lastTicks < MinBackgroundRevalidationInterval.Ticks)
        {
            return;
        }

        // Only one caller starts the check when details are requested concurrently.
        if (Interlocked.CompareExchange(ref _lastBackgroundRevalidationTicks, now.UtcTicks, lastTicks) != lastTicks)
        {
            return;
        }

        // The refresh publishes the new status itself. Dropping the task would let a faulted refresh appear
        // as an unobserved task exception, so an unexpected failure is swallowed here instead and the cached state
        // keeps being shown.
        _ = Task.Run(async () =>
        {
            try
            {
                // Not tied to the caller's token, so the check outlives the request that triggered
                // it; it waits on the gate like any refresh.
                await RefreshAsync(CancellationToken.None);
            }
            catch
            {
                // Non-essential: the check is retried on a later status request.
            }
        });
    }

    /// <summary>
    /// Every server call sends the key together with this client's machine id, name, application
    /// version and platform.
    /// </summary>
    private LicenseServerRequest BuildRequest(LicenseKey licenseKey) =>
        new(licenseKey.Value, _clientIdentity.MachineId, _clientIdentity.MachineName, _clientIdentity.AppVersion, _clientIdentity.Platform);

    private static string DescribeError(LicenseServerResult result)
    {
        if (result.Outcome == LicenseServerOutcome.Unreachable)
        {
            // With a null or empty ErrorMessage the concatenation ends in a space, which TrimEnd
            // removes.
            return ("Could not reach the license server. " + result.ErrorMessage).TrimEnd();
        }

        // Codes not listed here fall back to the server's own message, or to the raw code in
        // parentheses when there is none.
        return result.ErrorCode switch
        {
            "invalid_license_key" => "This license key is not valid.",
            "subscription_inactive" => "The subscription for this license is not active.",
            "activation_limit_reached" => "This license is already activated on the maximum number of computers. Deactivate it on another computer first.",
            "machine_not_activated" => "This license is not activated on this computer.",
            "rate_limited" => "Too many attempts. Try again in a few minutes.",
            _ => result.ErrorMessage ?? "The license server rejected the request (" + result.ErrorCode + ")."
        };
    }
}
