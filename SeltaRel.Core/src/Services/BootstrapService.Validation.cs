using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Utilities;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed partial class BootstrapService
{
    private const string RejectedMessage = "El proveedor no reconoce tu licencia. Contacta con tu distribuidor.";
    private const string ExpiredMessage = "Tu suscripción ha vencido. Contacta con tu distribuidor para renovarla.";

    /// <summary>
    /// The licence decision for a usable code. Ready only when the provider says the licence is
    /// valid, the subscriber is not marked invalid and no known expiry has passed. A refusal marks
    /// the code rejected and an expiry stores the provider's date; both end in
    /// <see cref="BootStatus.NeedsLogin"/> (the activation screen) without a licence. When the
    /// provider cannot be reached (<see cref="CanUseLocalExpiry"/>), a stored expiry still in the
    /// future stands in; otherwise the failure is an <see cref="BootStatus.Error"/>, returned when
    /// tolerateNetworkFailure is set (revalidation keeps a Ready session then) and thrown otherwise.
    /// </summary>
    private async Task<BootResult> ValidateStoredCodeAsync(
        SubscriberCodeState state,
        AccountState account,
        AppVersionInfo version,
        bool forceRefresh,
        bool tolerateNetworkFailure,
        CancellationToken cancellationToken)
    {
        var code = state.Code!;
        if (forceRefresh)
        {
            // A forced check must reach the provider, not the short-lived cached answer.
            await _cache.RemoveAsync(CacheKeys.License(code), cancellationToken);
            await _cache.RemoveAsync(CacheKeys.Subscriber(code), cancellationToken);
        }

        LicenseStatus license;
        try
        {
            license = await _api.GetLicenseAsync(code, cancellationToken);
        }
        catch (SeltaRelApiException ex) when (ex.StatusCode is 403 or 404 && !ex.IsNetworkError)
        {
            _logger.LogWarning("El proveedor rechazó la licencia (HTTP {Status})", ex.StatusCode);
            return Refuse(state, account, version, SubscriberCodeStatus.Rejected, null, RejectedMessage);
        }
        catch (SeltaRelApiException ex) when (!RefusedBefore() && CanUseLocalExpiry(ex, state))
        {
            _logger.LogWarning(ex, "Sin respuesta del proveedor; se usa la vigencia local hasta {ExpiresAt}", state.ExpiresAt);
            var offline = new LicenseStatus(true, "Licencia vigente según la última comprobación.", "offline", state.ExpiresAt);
            var known = _session.Subscriber is { } previous && string.Equals(previous.Usercode, code, StringComparison.OrdinalIgnoreCase)
                ? previous
                : new SubscriberInfo { Usercode = code, ExpiresAt = state.ExpiresAt };
            return Complete(BootStatus.Ready, BuildUserCode(state), version, offline, known, false, null, SubscriberCodeStatus.Active, account);
        }
        catch (SeltaRelApiException ex) when (tolerateNetworkFailure)
        {
            _logger.LogWarning(ex, "No se pudo comprobar la licencia: {Reason}", ex.UserMessage);
            return Fail(ex.UserMessage, version);
        }

        var now = _time.GetUtcNow();
        if (!license.IsValid)
        {
            var expired = IsExpiredStatus(license.StatusText) || license.ExpiresAt is { } until && until <= now;
            _logger.LogWarning("Licencia no válida ({Status})", license.StatusText ?? "sin estado");
            return expired
                ? Refuse(state, account, version, SubscriberCodeStatus.Expired, license.ExpiresAt ?? now, license.Message ?? ExpiredMessage)
                : Refuse(state, account, version, SubscriberCodeStatus.Rejected, null, license.Message ?? RejectedMessage);
        }

        var subscriber = await TryGetSubscriberAsync(code, cancellationToken);
        if (subscriber?.IsValid == false)
        {
            var expired = IsExpiredStatus(subscriber.StatusText) || subscriber.ExpiresAt is { } until && until <= now;
            return expired
                ? Refuse(state, account, version, SubscriberCodeStatus.Expired, subscriber.ExpiresAt ?? now, ExpiredMessage)
                : Refuse(state, account, version, SubscriberCodeStatus.Rejected, null, RejectedMessage);
        }

        // The nearest known expiry decides; a valid flag never outlives its own date.
        var expiresAt = license.ExpiresAt ?? subscriber?.ExpiresAt;
        if (expiresAt is { } expiry && expiry <= now)
        {
            return Refuse(state, account, version, SubscriberCodeStatus.Expired, expiry, license.Message ?? ExpiredMessage);
        }

        if (expiresAt is not null)
        {
            StoreExpiry(expiresAt);
        }
        var current = state with { ExpiresAt = expiresAt ?? state.ExpiresAt, Status = SubscriberCodeStatus.Active };
        return Complete(BootStatus.Ready, BuildUserCode(current), version, license, subscriber, false, null, SubscriberCodeStatus.Active, account);
    }

    /// <summary>
    /// Records a refusal or an expiry and returns the activation state with no licence, so nothing
    /// behind the check opens.
    /// </summary>
    private BootResult Refuse(SubscriberCodeState state, AccountState account, AppVersionInfo version,
        SubscriberCodeStatus status, DateTimeOffset? expiresAt, string message)
    {
        if (status == SubscriberCodeStatus.Rejected)
        {
            _subscriberCodes.Reject();
            // In Sync mode no code is stored, so the refusal is kept in the settings until the
            // account is read again.
            if (_options.ProviderMode == ProviderRouting.Sync) _settings.SubscriberCodeRejected = true;
        }
        else
        {
            StoreExpiry(expiresAt);
        }
        return Complete(BootStatus.NeedsLogin, BuildUserCode(state with { Status = status, ExpiresAt = expiresAt ?? state.ExpiresAt }),
            version, null, null, false, message, status, account);
    }

    /// <summary>In Sync mode the provider expiry belongs to the account session; otherwise to the stored code.</summary>
    private void StoreExpiry(DateTimeOffset? expiresAt)
    {
        if (_options.ProviderMode == ProviderRouting.Sync)
            _accounts.UpdateProviderExpiry(expiresAt);
        else
            _subscriberCodes.UpdateExpiry(expiresAt);
    }

    /// <summary>
    /// In Sync mode the local expiry is the account's, so a refusal or expiry the provider gave
    /// before (kept until the account is read again) forbids falling back to it.
    /// </summary>
    private bool RefusedBefore() => _options.ProviderMode == ProviderRouting.Sync
        && (_settings.SubscriberCodeRejected || _settings.SubscriberExpiresAt is { } until && until <= _time.GetUtcNow());

    private static bool IsExpiredStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        var normalized = TextUtil.RemoveDiacritics(status).Trim().ToLowerInvariant();
        return normalized.Contains("expir") || normalized.Contains("vencid") || normalized.Contains("caducad");
    }
}
