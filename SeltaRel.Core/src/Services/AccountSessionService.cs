/*
 * Keeps the device's account session in step with the sync service: it logs in with a password or
 * a device-link code, refreshes the account, and logs out. Each successful login goes through
 * ApplyLoginAsync. That method clears local data, stores the tokens, persists the account fields
 * into settings, syncs the profiles and, when configured, loads the provider key. GetState builds
 * the account status only from the stored settings, the client's access token and the current
 * time, so every public method ends up reporting through it or through the Changed event. Network
 * errors, timeouts and rate limits keep the local state unchanged. Authentication failures that
 * cannot be renewed mark the account as rejected.
 */
using System.Text.Json;
using System.Net;
using SeltaRel.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Result of one device-link poll. IntervalSeconds defaults to 2 for the error results, which do
/// not pass the server's interval.
/// </summary>
public sealed record DeviceLinkLoginPoll(
    DeviceLinkLoginStatus Status,
    AccountLoginResult Login,
    string? Message = null,
    int IntervalSeconds = 2);

public sealed class AccountSessionService
{
    private readonly SeltaRelOptions _options;
    private readonly IAppSettings _settings;
    private readonly IKeyValueStore _store;
    private readonly IFileStore _files;
    private readonly SyncApiClient _sync;
    private readonly SubscriberCodeService _codes;
    private readonly SessionState _session;
    private readonly UserProfileService _profiles;
    private readonly ProfileSessionClient _sessions;
    private readonly SyncOutboxService _outbox;
    private readonly ResponseCache _cache;
    private readonly IDeviceEnvironment _device;
    private readonly TimeProvider _time;
    private readonly ILogger<AccountSessionService> _logger;

    public AccountSessionService(IAppSettings settings, IKeyValueStore store, IFileStore files, SyncApiClient sync, SubscriberCodeService codes,
        UserProfileService profiles, ProfileSessionClient sessions,
        SyncOutboxService outbox, ResponseCache cache, IDeviceEnvironment device,
        SeltaRelOptions options, TimeProvider time, ILogger<AccountSessionService> logger,
        SessionState? session = null)
    {
        _options = options;
        _settings = settings;
        _store = store;
        _files = files;
        _sync = sync;
        _codes = codes;
        // When no SessionState is injected a private instance is created, so the usercode set in
        // EnsureProviderKeyAsync is only seen by callers that passed in a shared instance.
        _session = session ?? new SessionState();
        _profiles = profiles;
        _sessions = sessions;
        _outbox = outbox;
        _cache = cache;
        _device = device;
        _time = time;
        _logger = logger;

        // API calls prefer the internal URL and fall back to the public base URL. The public URL
        // is also set separately as the art base URL.
        var configuredUrl = !string.IsNullOrWhiteSpace(options.SyncApiInternalUrl)
            ? options.SyncApiInternalUrl
            : options.SyncApiBaseUrl;
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            try
            {
                // An invalid URL only logs a warning, so construction never fails because of
                // configuration.
                _sync.ConfigureBaseUrl(configuredUrl);
            }
            catch (ArgumentException)
            {
                _logger.LogWarning("La dirección configurada del servicio de cuentas no es válida.");
            }
        }

        if (!string.IsNullOrWhiteSpace(options.SyncApiBaseUrl))
        {
            try
            {
                _sync.ConfigureArtBaseUrl(options.SyncApiBaseUrl);
            }
            catch (ArgumentException)
            {
                _logger.LogWarning("La dirección pública del servicio de cuentas no es válida.");
            }
        }
    }

    /// <summary>
    /// Raised after logins, refreshes, rejections and logouts that change what GetState would
    /// return. It is not raised on network errors or timeouts.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Checks run in order: Missing (no username or no access token), then Rejected, then Expired,
    /// then Active. A rejected account whose token was cleared therefore shows as Missing.
    /// </summary>
    public AccountState GetState()
    {
        var username = _settings.AccountUsername;
        if (string.IsNullOrWhiteSpace(username) || !_sync.HasAccessToken)
        {
            return new AccountState(username, _settings.AccountDisplayName, _settings.AccountExpiresAt, _settings.AccountMaxConnections, AccountStatus.Missing);
        }

        if (_settings.AccountRejected)
        {
            return new AccountState(username, _settings.AccountDisplayName, _settings.AccountExpiresAt, _settings.AccountMaxConnections, AccountStatus.Rejected);
        }

        // The comparison is inclusive: an expiry of exactly the current instant already counts as
        // Expired.
        if (_settings.AccountExpiresAt is { } expiresAt && expiresAt <= _time.GetUtcNow())
        {
            return new AccountState(username, _settings.AccountDisplayName, expiresAt, _settings.AccountMaxConnections, AccountStatus.Expired);
        }

        return new AccountState(username, _settings.AccountDisplayName, _settings.AccountExpiresAt, _settings.AccountMaxConnections, AccountStatus.Active);
    }

    /// <summary>
    /// Returns a result instead of throwing for service, session-in-use, network and timeout
    /// failures. Cancellation by the caller and any other exception propagate.
    /// </summary>
    public async Task<AccountLoginResult> LoginAsync(string username, string password, string? serviceUrl = null, CancellationToken ct = default)
    {
        // A caller-supplied URL replaces the configured base URL for this and later calls.
        if (!string.IsNullOrWhiteSpace(serviceUrl))
        {
            try
            {
                _sync.ConfigureBaseUrl(serviceUrl);
            }
            catch (ArgumentException exception)
            {
                return new AccountLoginResult(false, exception.Message, "invalid_service_url");
            }
        }

        // Without any base URL no request is attempted and the result uses the code
        // service_unavailable.
        if (!_sync.HasBaseUrl)
        {
            return new AccountLoginResult(false, "Esta instalación no tiene configurado el servicio de cuentas. Pide asistencia a tu distribuidor.", "service_unavailable");
        }

        try
        {
            var deviceId = await _sync.GetDeviceIdAsync(ct);
            var account = await _sync.LoginAsync(username, password, deviceId, _device.DeviceName, _device.PlatformName, ct);
            // ApplyLoginAsync can itself throw a SyncApiException, for example
            // provider_key_missing. That error is reported through the same catch below as a
            // rejected login.
            await ApplyLoginAsync(account, ct);
            return new AccountLoginResult(true, null, null, account.ExpiresAt);
        }
        catch (SyncApiException exception)
        {
            // The rejected flag is recomputed on every service error: it is set only for
            // account_inactive and is reset to false for any other code. For account_expired the
            // expiry date sent by the service is stored so that GetState reports Expired.
            _settings.AccountRejected = exception.Code == "account_inactive";
            if (exception.Code == "account_expired")
            {
                _settings.AccountExpiresAt = exception.ExpiresAt;
            }
            _logger.LogWarning("El servicio de cuentas rechazó el inicio de sesión ({Code})", exception.Code ?? exception.StatusCode.ToString());
            Changed?.Invoke();
            return new AccountLoginResult(false, exception.Message, exception.Code, exception.ExpiresAt);
        }
        catch (ProfileSessionInUseException exception)
        {
            _logger.LogWarning("No se puede iniciar sesión: el perfil o la cuenta ya está en uso ({Code})", exception.Code ?? "profile_in_use");
            Changed?.Invoke();
            return new AccountLoginResult(false, exception.Message, exception.Code ?? "profile_in_use");
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "No se pudo conectar con el servicio de cuentas");
            return new AccountLoginResult(false, "No se pudo conectar con el servicio de cuentas. Revisa tu conexión e inténtalo de nuevo.", "network_error");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only for timeouts. When the caller's own token is cancelled the filter does
            // not match and the exception propagates.
            return new AccountLoginResult(false, "El servicio de cuentas tardó demasiado en responder. Inténtalo de nuevo.", "timeout");
        }
    }

    /// <summary>
    /// Requests a new device code and user code that the user confirms on another device. The
    /// caller then polls with the device code.
    /// </summary>
    public async Task<DeviceLinkLoginStartResult> StartDeviceLinkAsync(CancellationToken ct = default)
    {
        if (!_sync.HasBaseUrl)
        {
            return new DeviceLinkLoginStartResult(null, "Esta instalación no tiene configurado el servicio de cuentas. Pide asistencia a tu distribuidor.");
        }

        try
        {
            var start = await _sync.StartDeviceLinkAsync(_device.DeviceName, _device.PlatformName, ct);
            // The interval is clamped to a minimum of 2 seconds: a server value of 1 becomes 2,
            // while 5 stays 5.
            return new DeviceLinkLoginStartResult(new DeviceLinkLoginStart(
                start.DeviceCode,
                start.UserCode,
                start.VerificationUrl,
                start.ExpiresAt,
                Math.Max(2, start.IntervalSeconds)), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is rethrown here. The later TaskCanceledException catch
            // therefore only handles timeouts.
            throw;
        }
        catch (SyncApiException exception)
        {
            _logger.LogWarning("No se pudo generar el código de vinculación ({Code})", exception.Code ?? exception.StatusCode.ToString());
            return new DeviceLinkLoginStartResult(null, exception.Message);
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "No se pudo conectar para generar el código de vinculación");
            return new DeviceLinkLoginStartResult(null, "No se pudo conectar con el servicio de cuentas. Revisa la conexión de la TV e inténtalo de nuevo.");
        }
        catch (TaskCanceledException)
        {
            return new DeviceLinkLoginStartResult(null, "El servicio de cuentas tardó demasiado en responder. Inténtalo de nuevo.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error inesperado al generar el código de vinculación");
            return new DeviceLinkLoginStartResult(null, "No se pudo generar el código de vinculación. Inténtalo de nuevo.");
        }
    }

    /// <summary>
    /// Maps the service's text status to Approved, Expired or Pending. Failures come back as Error
    /// results, and only cancellation by the caller throws.
    /// </summary>
    public async Task<DeviceLinkLoginPoll> PollDeviceLinkAsync(string deviceCode, CancellationToken ct = default)
    {
        try
        {
            var poll = await _sync.PollDeviceLinkAsync(deviceCode, ct);
            // Approval needs both the status (case-insensitive) and an account in the reply. An
            // "approved" reply without an account falls through to Pending.
            if (string.Equals(poll.Status, "approved", StringComparison.OrdinalIgnoreCase) && poll.Account is { } approvedAccount)
            {
                await ApplyLoginAsync(approvedAccount, ct);
                return new DeviceLinkLoginPoll(
                    DeviceLinkLoginStatus.Approved,
                    new AccountLoginResult(true, null, null, approvedAccount.ExpiresAt),
                    null,
                    poll.IntervalSeconds);
            }

            // An expired code is reported both through the status text and, in the catch below,
            // through HTTP 410 Gone. Both use the code device_code_expired.
            if (string.Equals(poll.Status, "expired", StringComparison.OrdinalIgnoreCase))
            {
                var message = poll.Message ?? "El código expiró. Genera uno nuevo en la TV.";
                return new DeviceLinkLoginPoll(
                    DeviceLinkLoginStatus.Expired,
                    new AccountLoginResult(false, message, "device_code_expired"),
                    message,
                    poll.IntervalSeconds);
            }

            // Any other status, including unknown ones, is treated as still pending and returns
            // the server's interval.
            return new DeviceLinkLoginPoll(DeviceLinkLoginStatus.Pending, new AccountLoginResult(false, null, null), null, poll.IntervalSeconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SyncApiException exception) when (exception.StatusCode == HttpStatusCode.Gone)
        {
            return new DeviceLinkLoginPoll(
                DeviceLinkLoginStatus.Expired,
                new AccountLoginResult(false, exception.Message, "device_code_expired"),
                exception.Message);
        }
        catch (SyncApiException exception)
        {
            return new DeviceLinkLoginPoll(
                DeviceLinkLoginStatus.Error,
                new AccountLoginResult(false, exception.Message, exception.Code),
                exception.Message);
        }
        catch (HttpRequestException exception)
        {
            // Network and timeout errors return Error results whose messages say the request is
            // being retried. Whether polling continues is left to the caller.
            _logger.LogDebug(exception, "Sin red al consultar la vinculación; se reintentará");
            return new DeviceLinkLoginPoll(
                DeviceLinkLoginStatus.Error,
                new AccountLoginResult(false, "Sin conexión. Reintentando…", "network_error"),
                "Sin conexión. Reintentando…");
        }
        catch (TaskCanceledException)
        {
            return new DeviceLinkLoginPoll(
                DeviceLinkLoginStatus.Error,
                new AccountLoginResult(false, "El servicio tardó demasiado. Reintentando…", "timeout"),
                "El servicio tardó demasiado. Reintentando…");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error inesperado al consultar la vinculación");
            // The exception text is appended to the user message only when it is not blank.
            var message = string.IsNullOrWhiteSpace(exception.Message)
                ? "No se pudo completar la vinculación."
                : "No se pudo completar la vinculación: " + exception.Message;
            return new DeviceLinkLoginPoll(
                DeviceLinkLoginStatus.Error,
                new AccountLoginResult(false, message, "unknown"),
                message);
        }
    }

    /// <summary>
    /// Passes straight to the client with no local state change and no error handling.
    /// </summary>
    public Task CancelDeviceLinkAsync(string deviceCode, CancellationToken ct = default)
        => _sync.CancelDeviceLinkAsync(deviceCode, ct);

    /// <summary>
    /// Order matters here. Local data is cleared before the new tokens are stored, and
    /// LastAccountUsername is updated only after the profiles are synced. The provider key is
    /// loaded last, so an error there throws after the credentials are already stored, and Changed
    /// is not raised.
    /// </summary>
    private async Task ApplyLoginAsync(SyncAccountDto account, CancellationToken ct)
    {
        var previousUsername = _settings.LastAccountUsername;
        // Usernames are compared case-insensitively, so "Ana" after "ana" counts as the same
        // account. An empty previous name, as on a first login, also keeps the local profile data.
        if (!string.IsNullOrWhiteSpace(previousUsername)
            && !string.Equals(previousUsername, account.Username, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "Cambio de cuenta detectado: de {Previous} a {Username}. Se limpian datos locales del perfil.",
                previousUsername, account.Username);
            await _sessions.StopAsync(ct);
            await ClearAccountLocalStateAsync(ct);
        }
        else
        {
            // For the same account only the response cache is dropped. Favorites, history and
            // downloads are kept.
            await _cache.ClearAsync(ct);
        }

        _sync.SetAccessToken(account.AccessToken);
        _sync.SetRefreshToken(account.RefreshToken);
        Persist(account);
        _profiles.SyncFromRemote(account.Profiles);
        _settings.LastAccountUsername = account.Username;
        // In this path a missing provider key fails the whole login. RefreshAsync uses
        // TryEnsureProviderKeyAsync instead.
        await EnsureProviderKeyAsync(account, ct);
        _logger.LogInformation(
            "Inicio de sesión correcto para {Username}; cuenta válida hasta {ExpiresAt}",
            account.Username, account.ExpiresAt?.ToString("O") ?? "sin fecha");
        Changed?.Invoke();
    }

    /// <summary>
    /// Does nothing unless FetchProviderKeyOnLogin is on and ProviderMode is Sync.
    /// </summary>
    private async Task EnsureProviderKeyAsync(SyncAccountDto account, CancellationToken ct)
    {
        if (!_options.FetchProviderKeyOnLogin || _options.ProviderMode != ProviderRouting.Sync)
        {
            return;
        }

        var providerKey = await _sync.GetProviderKeyAsync(ct);
        // A blank key is turned into a SyncApiException with status Conflict and the code
        // provider_key_missing.
        if (string.IsNullOrWhiteSpace(providerKey))
        {
            throw new SyncApiException(HttpStatusCode.Conflict, "provider_key_missing", "La cuenta no tiene una clave de proveedor asignada.");
        }

        // Stored codes are cleared before the key is set as a transient code that expires with the
        // account. The same key becomes the session usercode.
        _codes.Clear();
        _codes.SetTransient(providerKey, account.ExpiresAt);
        _session.SetUsercode(providerKey);
    }

    /// <summary>
    /// Logs and absorbs every failure except cancellation by the caller, so a missing provider key
    /// does not fail a refresh.
    /// </summary>
    private async Task TryEnsureProviderKeyAsync(SyncAccountDto account, CancellationToken ct)
    {
        try
        {
            await EnsureProviderKeyAsync(account, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "No se pudo cargar la clave del proveedor en memoria");
        }
    }

    /// <summary>
    /// Callback opcional que recibe el nombre de cada paso del refresco.
    /// </summary>
    public Action<string>? StepMark { get; set; }

    /// <summary>
    /// Re-reads the account from the service. On an authentication error it renews the token once
    /// and retries once. It always returns GetState, with the rejected flag set only when the
    /// service itself refused the renewal or rejected the renewed token.
    /// </summary>
    public async Task<AccountState> RefreshAsync(CancellationToken ct = default)
    {
        // Without a configured client, the local state is returned with no request made.
        if (!_sync.IsConfigured)
        {
            return GetState();
        }

        try
        {
            StepMark?.Invoke("cuenta-inicio");
            var account = await _sync.GetAccountAsync(ct);
            StepMark?.Invoke("cuenta-red");
            Persist(account);
            _profiles.SyncFromRemote(account.Profiles);
            await TryEnsureProviderKeyAsync(account, ct);
            Changed?.Invoke();
        }
        catch (SyncApiException exception) when (exception.IsAuthenticationError)
        {
            // El token de acceso caducó o la sesión se cerró: intentamos
            // renovar con el refresh token antes de dar la sesión por perdida.
            StepMark?.Invoke("cuenta-401");
            _logger.LogWarning("Access token rechazado; se intentará renovar con refresh token ({Status})", exception.StatusCode);
            SyncApiClient.TokenRefreshResult refresh;
            try
            {
                // When the renewal throws an exception, as opposed to returning a NetworkError
                // result, the local state is kept and the session is not marked as rejected.
                refresh = await _sync.RefreshAccessTokenAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception refreshException)
            {
                _logger.LogWarning(refreshException, "No se pudo renovar la sesión por un fallo temporal");
                return GetState();
            }

            if (refresh == SyncApiClient.TokenRefreshResult.NetworkError)
            {
                // Sin red no es una respuesta del servicio: no hay motivo para
                // marcar la sesión como rechazada; se conserva el estado local.
                _logger.LogDebug("Sin red al renovar la sesión; se conserva el estado local");
                return GetState();
            }

            // After a successful renewal the account is fetched again. Only an authentication
            // error on that retry falls through to marking the account as rejected.
            if (refresh == SyncApiClient.TokenRefreshResult.Refreshed)
            {
                StepMark?.Invoke("cuenta-renovada");
                try
                {
                    var account = await _sync.GetAccountAsync(ct);
                    Persist(account);
                    _profiles.SyncFromRemote(account.Profiles);
                    await TryEnsureProviderKeyAsync(account, ct);
                    _logger.LogInformation("Sesión de cuenta renovada automáticamente");
                    Changed?.Invoke();
                    return GetState();
                }
                catch (SyncApiException retryException) when (retryException.IsAuthenticationError)
                {
                    // Falls through to the rejection below.
                    _logger.LogWarning(retryException, "El servicio rechazó el token recién renovado");
                }
                catch (Exception retryException)
                {
                    _logger.LogWarning(retryException, "No se pudo validar la sesión renovada");
                    return GetState();
                }
            }

            // Reached when the refresh result is neither NetworkError nor Refreshed, or when the
            // renewed token was rejected.
            _settings.AccountRejected = true;
            _logger.LogWarning("La sesión de la cuenta ya no es válida ({Status})", exception.StatusCode);
            Changed?.Invoke();
        }
        catch (SyncApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // These catches are checked after the authentication catch above, so a 429 or other
            // service error only logs a message. Network failures and timeouts that were not
            // requested by the caller keep the local state silently.
            _logger.LogDebug("El servicio de cuentas pidió esperar; se conserva el estado local");
        }
        catch (SyncApiException exception)
        {
            _logger.LogWarning("El servicio de cuentas no respondió correctamente; se conserva el estado local ({Status})", exception.StatusCode);
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        return GetState();
    }

    /// <summary>
    /// Steps are best effort. The remote session stop and the logout are tried first, and failures
    /// other than cancellation are only logged. A cancellation propagates before any local data is
    /// cleared.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            await _sessions.StopAsync(ct);
            await _sync.LogoutAsync(ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "No se pudo cerrar la sesión remota");
        }

        // Clears the credentials, account settings, codes, remote profile map, outbox and cache.
        // Unlike ClearAccountLocalStateAsync, the local profiles are kept. The connection limit
        // goes back to 1.
        _sync.ClearCredentials();
        _settings.AccountUsername = null;
        _settings.AccountDisplayName = null;
        _settings.AccountExpiresAt = null;
        _settings.AccountMaxConnections = 1;
        _settings.AccountRejected = false;
        _codes.Clear();
        ProfileRemoteMap.Save(_store, new Dictionary<string, Guid>());
        _outbox.Clear();
        await _cache.ClearAsync(ct);
        _logger.LogInformation("Sesión de cuenta cerrada en este dispositivo; perfiles locales conservados");
        Changed?.Invoke();
    }

    /// <summary>
    /// Used when a different account logs in. It deletes each profile's per-account files and
    /// download files, then removes all profiles, the remote map, the outbox and the cache.
    /// </summary>
    private async Task ClearAccountLocalStateAsync(CancellationToken ct)
    {
        // The ids are copied into an array first, so the loop does not depend on the profile list
        // while files are being deleted.
        var ids = _profiles.Profiles.Select(profile => profile.Id).ToArray();
        foreach (var id in ids)
        {
            await _files.DeleteAsync(StorageArea.Data, $"profiles/{id}/state/favorites.json", ct);
            await _files.DeleteAsync(StorageArea.Data, $"profiles/{id}/state/watch-history.json", ct);
            await _files.DeleteAsync(StorageArea.Data, $"profiles/{id}/workspace.json", ct);
            await _files.DeleteAsync(StorageArea.Data, $"profiles/{id}/downloads/queue.json", ct);

            // After the named queue file is deleted, every remaining file under the profile's
            // downloads folder is listed with "*" and deleted one by one.
            var downloadFiles = await _files.ListFilesAsync(StorageArea.Data, $"profiles/{id}/downloads", "*", ct);
            foreach (var file in downloadFiles)
            {
                await _files.DeleteAsync(StorageArea.Data, file, ct);
            }
        }

        _profiles.ClearAll();
        ProfileRemoteMap.Save(_store, new Dictionary<string, Guid>());
        _outbox.Clear();
        await _cache.ClearAsync(ct);
    }

    /// <summary>
    /// Passes the new expiry to the code service without changing the account settings.
    /// </summary>
    public void UpdateProviderExpiry(DateTimeOffset? expiresAt) => _codes.UpdateExpiry(expiresAt);

    /// <summary>Notifica que cambió la cuenta.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Copies the account fields into settings, clears demo mode and both rejected flags. In Sync
    /// provider mode it also clears the stored codes, so only a key loaded afterwards by
    /// EnsureProviderKeyAsync remains.
    /// </summary>
    private void Persist(SyncAccountDto account)
    {
        _settings.DemoMode = false;
        _settings.AccountUsername = account.Username;
        _settings.AccountDisplayName = account.DisplayName;
        _settings.AccountExpiresAt = account.ExpiresAt;
        _settings.AccountMaxConnections = account.MaxConnections;
        _settings.AccountRejected = false;
        _settings.SubscriberCodeRejected = false;
        if (_options.ProviderMode == ProviderRouting.Sync)
        {
            _codes.Clear();
        }
    }
}
