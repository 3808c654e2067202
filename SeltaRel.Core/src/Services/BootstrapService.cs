/*
 * Runs the app's startup and foreground revalidation, ending in one of four outcomes: ready,
 * update required, needs login, or error. BootAsync and RevalidateAsync share a single-permit
 * semaphore, so a boot and a revalidation never overlap. Each path checks demo mode first, then
 * app versions and releases, then the account, and hands the final subscriber-code check to
 * ValidateStoredCodeAsync. Most outcomes go through Complete, which timestamps the result and
 * applies it to the shared SessionState. Update-required outcomes are applied to the session
 * directly, without attaching account state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed partial class BootstrapService
{
    /// <summary>
    /// Budget for the startup update check. Returning null here just means
    /// the update hint is skipped this launch, nothing fails.
    /// </summary>
    public static readonly TimeSpan UpdateCheckBudget = TimeSpan.FromMilliseconds(1500);

    private readonly ISeltaRelApi _api;
    private readonly SubscriberCodeService _subscriberCodes;
    private readonly AccountSessionService _accounts;
    private readonly IAppSettings _settings;
    private readonly IDeviceEnvironment _device;
    private readonly SeltaRelOptions _options;
    private readonly SessionState _session;
    private readonly ResponseCache _cache;
    private readonly TimeProvider _time;
    private readonly ILogger<BootstrapService> _logger;
    /// <summary>
    /// Optional. When it is null, the release checks in both BootAsync and RevalidateAsync are
    /// skipped entirely.
    /// </summary>
    private readonly AppUpdateService? _updates;

    /// <summary>Forwards coarse bootstrap checkpoints to the diagnostics log.</summary>
    public Action<string>? StepMark { get; set; }

    public BootstrapService(
        ISeltaRelApi api,
        SubscriberCodeService subscriberCodes,
        AccountSessionService accounts,
        IAppSettings settings,
        IDeviceEnvironment device,
        SeltaRelOptions options,
        SessionState session,
        ResponseCache cache,
        TimeProvider time,
        ILogger<BootstrapService> logger,
        AppUpdateService? updates = null)
    {
        _api = api; _subscriberCodes = subscriberCodes; _accounts = accounts; _settings = settings;
        _device = device; _options = options; _session = session; _cache = cache; _time = time;
        _logger = logger;
        _updates = updates;
    }

    /// <summary>
    /// Has one permit and is not reentrant. Code that already holds it must not call BootAsync or
    /// RevalidateAsync, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Full boot path.</summary>
    public async Task<BootResult> BootAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a wait that is cancelled throws before the finally and
        // never releases a permit it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            StepMark?.Invoke("boot-inicio");
            _session.MarkRunning(_settings.DemoMode);
            // Read once into a local so every later branch in this boot sees the same demo flag.
            var demo = _settings.DemoMode;
            // The account refresh starts early and is awaited at the point of use.
            var version = _session.Version ?? new AppVersionInfo(_device.AppVersion);

            Task<AccountState>? accountTask = null;
            if (!demo)
            {
                // Started before the version and release checks so it runs alongside them. It
                // stays null in demo mode, which returns before the await further down.
                accountTask = _accounts.RefreshAsync(cancellationToken);
                // An update-required return leaves this task unawaited. Observe reads its
                // exception so a fault is not left unobserved.
                Observe(accountTask);
            }

            if (_options.ValidateAppVersion && !demo)
            {
                version = await TryGetVersionAsync(cancellationToken);
                // Example: device 1.2.0 and server 1.3.0 ends the boot with UpdateRequired. If
                // 1.3.0 was stored as ignored (compared case-insensitively), the boot continues.
                if (AppVersionComparer.IsNewer(version.Version, _device.AppVersion) &&
                    !string.Equals(_settings.IgnoredUpdateVersion, version.Version, StringComparison.OrdinalIgnoreCase))
                {
                    var updateRequired = new BootResult(
                        BootStatus.UpdateRequired, _session.UserCode, version,
                        null, null, false, null, DateTimeOffset.UtcNow);
                    _session.Apply(updateRequired);
                    return updateRequired;
                }
            }

            // Bounded wait on the release check: when it does not answer within
            // the budget, boot goes on without the update hint.
            if (!_options.SkipAppUpdates && _updates is not null)
            {
                var releaseTask = _updates.CheckAsync(
                    _device.PlatformName, _device.AppVersion,
                    forceRefresh, cancellationToken);
                AppUpdateInfo? release = null;
                // Races the check against the budget. A cancelled token ends the delay early, and
                // that also counts as a timeout here, so the release task is only observed, not
                // awaited.
                if (ReferenceEquals(await Task.WhenAny(releaseTask, Task.Delay(UpdateCheckBudget, cancellationToken)), releaseTask))
                    release = await releaseTask;
                else Observe(releaseTask);
                // Needs an update with a non-blank download URL. A required release blocks even if
                // ignored. An optional release blocks only when it is not the ignored version,
                // e.g. ignored 1.9 optional passes, ignored 2.0 required does not.
                if (release is not null && release.HasUpdate && !string.IsNullOrWhiteSpace(release.Release.DownloadUrl) &&
                    (release.IsRequired || !string.Equals(
                        _settings.IgnoredUpdateVersion, release.Release.Version, StringComparison.OrdinalIgnoreCase)))
                {
                    var updateRequired = new BootResult(
                        BootStatus.UpdateRequired, _session.UserCode,
                        new AppVersionInfo(release.Release.Version, release.Release.DownloadUrl,
                            null, release.Release.Notes, release.IsRequired),
                        null, null, false, null, DateTimeOffset.UtcNow);
                    _session.Apply(updateRequired);
                    return updateRequired;
                }
            }
            StepMark?.Invoke("boot-actualizacion");

            if (demo)
            {
                // Demo mode never touches the network or the account: a fixed demo code and a
                // locally built active license.
                return Complete(BootStatus.Ready, DemoCode(), version,
                    new LicenseStatus(true, "Licencia de demostración activa.", "active", null), null, true, null);
            }

            // Not null here, because only the demo path leaves it unset and that path has already
            // returned.
            var account = await accountTask!;
            StepMark?.Invoke("boot-cuenta");

            if (!account.IsUsable)
                return RequestLogin(account, version, null);

            // In Sync mode the subscriber code is built from the account's username and expiry
            // instead of the stored code state.
            if (_options.ProviderMode == ProviderRouting.Sync)
            {
                var synced = new SubscriberCodeState(account.Username, account.ExpiresAt, SubscriberCodeStatus.Active);
                // The fifth argument is tolerateNetworkFailure, which is false at boot, unlike
                // revalidation.
                return await ValidateStoredCodeAsync(synced, account, version, forceRefresh, false, cancellationToken);
            }

            var state = _subscriberCodes.GetState();
            if (!state.IsUsable || state.Code is null)
            {
                return RequestLogin(account, version, "La cuenta está activa, pero el proveedor todavía no ha habilitado el contenido. Contacta con tu distribuidor.");
            }

            return await ValidateStoredCodeAsync(state, account, version, forceRefresh, false, cancellationToken);
        }
        catch (SeltaRelApiException ex)
        {
            _logger.LogWarning(ex, "El arranque falló: {Reason}", ex.UserMessage);
            // Keeps the last known version so the error screen can still show it.
            return Fail(ex.UserMessage, _session.Version);
        }
        // A real cancellation must not be disguised as a server error.
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error inesperado durante el arranque");
            return Fail("Se produjo un error inesperado al iniciar la aplicación.", _session.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Revalidate after foreground return.</summary>
    public async Task<BootResult> RevalidateAsync(CancellationToken cancellationToken = default)
    {
        // NotStarted or Running means no finished boot to revalidate. The current state is returned
        // without waiting on the gate.
        if (_session.Status is BootStatus.NotStarted or BootStatus.Running)
            return Snapshot(_session.Status);

        await _gate.WaitAsync(cancellationToken);
        // Captured before validation, because validation writes new results into the session. The
        // fallback below must judge the state from before this revalidation.
        var wasReady = _session.Status == BootStatus.Ready;
        try
        {
            var version = _session.Version ?? new AppVersionInfo(_device.AppVersion);
            // Reuses the session's license and subscriber rather than rebuilding the demo license.
            if (_settings.DemoMode)
                return Complete(BootStatus.Ready, DemoCode(), version, _session.License, _session.Subscriber, true, null);

            // Only a required release interrupts revalidation.
            if (!_options.SkipAppUpdates && _updates is not null)
            {
                // Unlike boot, this check is not bounded by UpdateCheckBudget, and optional
                // releases and the ignored version are not considered.
                var release = await _updates.CheckAsync(_device.PlatformName, _device.AppVersion,
                    forceRefresh: false, cancellationToken);
                if (release is not null && release.HasUpdate && release.IsRequired)
                {
                    var required = new BootResult(BootStatus.UpdateRequired, _session.UserCode,
                        new AppVersionInfo(release.Release.Version, release.Release.DownloadUrl,
                            null, release.Release.Notes, true),
                        null, null, false, null, DateTimeOffset.UtcNow);
                    _session.Apply(required);
                    return required;
                }
            }
            var account = await _accounts.RefreshAsync(cancellationToken);
            if (!account.IsUsable)
                return RequestLogin(account, version, null);
            var state = _options.ProviderMode == ProviderRouting.Sync
                ? new SubscriberCodeState(account.Username, account.ExpiresAt, SubscriberCodeStatus.Active)
                : _subscriberCodes.GetState();
            if (!state.IsUsable || state.Code is null)
                return RequestLogin(account, version,
                    "La cuenta está activa, pero el proveedor todavía no ha habilitado el contenido. Contacta con tu distribuidor.");
            // Forces a refresh but tolerates network failures, so a brief outage during
            // revalidation does not immediately drop the user.
            var result = await ValidateStoredCodeAsync(state, account, version, forceRefresh: true, tolerateNetworkFailure: true, cancellationToken);
            // If the session was Ready with a license and the stored code is still usable, an
            // error keeps the current session as Ready. This check reads the stored code state
            // even in Sync mode.
            if (result.Status == BootStatus.Error && wasReady &&
                _session.License is not null && _subscriberCodes.GetState().IsUsable)
            {
                _logger.LogWarning("No se pudo revalidar el código; se conserva la sesión activa");
                return Complete(BootStatus.Ready, _session.UserCode, version, _session.License,
                    _session.Subscriber, _session.IsDemo, null, _session.CodeStatus);
            }
            return result;
        }
        catch (SeltaRelApiException ex)
        {
            _logger.LogWarning(ex, "La revalidación falló: {Reason}", ex.UserMessage);
            // The same keep-the-session fallback as above, applied when the API throws.
            if (wasReady && _session.License is not null && _subscriberCodes.GetState().IsUsable)
            {
                _logger.LogWarning("No se pudo revalidar el código; se conserva la sesión activa");
                return Complete(BootStatus.Ready, _session.UserCode, _session.Version, _session.License,
                    _session.Subscriber, _session.IsDemo, null, _session.CodeStatus);
            }
            return Fail(ex.UserMessage, _session.Version);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error inesperado al revalidar el código");
            if (wasReady && _session.License is not null && _subscriberCodes.GetState().IsUsable)
            {
                return Complete(BootStatus.Ready, _session.UserCode, _session.Version, _session.License,
                    _session.Subscriber, _session.IsDemo, null, _session.CodeStatus);
            }
            return Fail("No se pudo comprobar tu código en este momento.", _session.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Returns from an optional update gate.</summary>
    public async Task<BootResult> ContinueAfterUpdateAsync(CancellationToken cancellationToken = default)
    {
        // A mandatory update cannot be skipped, so the current snapshot is returned unchanged and
        // no boot runs.
        if (_session.Version?.Mandatory == true)
            return Snapshot(_session.Status);

        // Storing the version as ignored lets the version and release checks in BootAsync pass it,
        // unless the release is required.
        if (!string.IsNullOrWhiteSpace(_session.Version?.Version))
            _settings.IgnoredUpdateVersion = _session.Version.Version;

        // Takes the boot gate, so it waits while a boot or revalidation is running.
        return await BootAsync(forceRefresh: true, cancellationToken);
    }

    /// <summary>Unlinks the current device and clears its cached license data.</summary>
    public async Task<bool> UnlinkAsync(CancellationToken cancellationToken = default)
    {
        var state = _subscriberCodes.GetState();
        // In Sync mode with no stored code, the account username serves as the code. A blank
        // result returns false without calling the API.
        var code = state.Code ?? (_options.ProviderMode == ProviderRouting.Sync ? _settings.AccountUsername : null);
        if (string.IsNullOrWhiteSpace(code)) return false;

        try
        {
            await _api.UnlinkDeviceAsync(code, cancellationToken);
            // Cache entries are removed only after the server unlink succeeds. An API failure
            // leaves them in place and returns false. Other exceptions, including cache failures,
            // propagate.
            await _cache.RemoveAsync(CacheKeys.License(code), cancellationToken);
            await _cache.RemoveAsync(CacheKeys.Subscriber(code), cancellationToken);
            return true;
        }
        catch (SeltaRelApiException ex)
        {
            _logger.LogWarning(ex, "No se pudo desvincular el dispositivo");
            return false;
        }
    }

    /// <summary>Clears cached boot state.</summary>
    public async Task ClearCachesAsync(CancellationToken cancellationToken = default)
    {
        await _cache.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds a result from the session without applying it back, with a fresh timestamp.
    /// </summary>
    private BootResult Snapshot(BootStatus status)
    {
        return new BootResult(status, _session.UserCode, _session.Version, _session.License, _session.Subscriber,
            _session.IsDemo, _session.ErrorMessage, DateTimeOffset.UtcNow, _session.CodeStatus, _session.Account);
    }

    private bool CanUseLocalExpiry(SeltaRelApiException exception, SubscriberCodeState state)
    {
        // Retryable means a network error, no status code, 5xx, 408 or 429. Example: 503 with the
        // stored expiry tomorrow gives true; 401 gives false; 429 with the expiry already past
        // gives false.
        var retryable = exception.IsNetworkError || exception.StatusCode is null or >= 500 or 408 or 429;
        return retryable && state.ExpiresAt is { } expiry && expiry > _time.GetUtcNow();
    }

    private BootResult RequestLogin(AccountState account, AppVersionInfo version, string? message)
    {
        // Account expiry or rejection takes precedence. Any other account status falls back to the
        // stored code's status.
        var status = account.Status switch
        {
            AccountStatus.Expired => SubscriberCodeStatus.Expired,
            AccountStatus.Rejected => SubscriberCodeStatus.Rejected,
            _ => _subscriberCodes.GetState().Status
        };

        return Complete(
            BootStatus.NeedsLogin,
            BuildUserCode(_subscriberCodes.GetState()),
            version,
            null,
            null,
            false,
            message,
            status,
            account);
    }

    private BootResult Fail(string message, AppVersionInfo? version)
    {
        // Keeps the session's license and subscriber, and reads the demo flag from settings rather
        // than the session.
        return Complete(BootStatus.Error, _session.UserCode, version, _session.License, _session.Subscriber,
            _settings.DemoMode, message);
    }

    private BootResult Complete(
        BootStatus status,
        UserCodeInfo userCode,
        AppVersionInfo? version,
        LicenseStatus? license,
        SubscriberInfo? subscriber,
        bool isDemo,
        string? message,
        SubscriberCodeStatus? codeStatus = null,
        AccountState? account = null)
    {
        // A missing account falls back to the account service's current state. Every result built
        // here is applied to the session before it is returned.
        var result = new BootResult(status, userCode, version, license, subscriber,
            isDemo, message, DateTimeOffset.UtcNow, codeStatus, account ?? _accounts.GetState());
        _session.Apply(result);
        return result;
    }

    private UserCodeInfo BuildUserCode(SubscriberCodeState state)
    {return new UserCodeInfo { Usercode = state.Code ?? string.Empty, RawId = state.Code ?? string.Empty, Platform = _device.PlatformName,     Source = state.Status switch {
            SubscriberCodeStatus.Active => "subscriber",
            SubscriberCodeStatus.Expired => "expired",
            SubscriberCodeStatus.Rejected => "rejected",
            _ => "missing"} };}

    private UserCodeInfo DemoCode()
    {
        return new UserCodeInfo { Usercode = "demo", RawId = "demo", Platform = _device.PlatformName, Source = "demo" };
    }

    private async Task<AppVersionInfo> TryGetVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Failures other than cancellation yield a version with a null version string and a
            // message, so boot continues instead of erroring.
            return await _api.GetVersionAsync(false, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "No se pudo comprobar la versión de la app");
            return new AppVersionInfo(null, Message: "No se pudo comprobar la versión.");
        }
    }

    private async Task<SubscriberInfo?> TryGetSubscriberAsync(string usercode, CancellationToken cancellationToken)
    {
        try
        {
            return await _api.GetSubscriberInfoAsync(usercode, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "No se pudieron obtener los metadatos de la suscripción");
            // On failure, returns minimal info carrying only the user code, so callers get a
            // non-null object.
            return new SubscriberInfo { Usercode = usercode };
        }
    }

    private static void Observe(Task task)
    {
        // Reading Exception marks a fault as observed. The continuation cannot be cancelled and
        // runs on the default scheduler.
        task.ContinueWith(completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
