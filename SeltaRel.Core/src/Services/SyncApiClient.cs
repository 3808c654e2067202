/*
 * Wraps the remote account service's HTTP endpoints for accounts, devices, profiles, PINs, sync
 * changes, sports data and feature flags. The base URL, access and refresh tokens and the change
 * cursor live in an injected key-value store, and every request reads them from there. Most calls
 * go through SendAsync, which refuses to run until a base URL and an access token are stored,
 * attaches the bearer token, and on a 401 renews the token once through a semaphore-guarded
 * refresh before retrying. Login, device-link, refresh, health, feature-flag and metric calls
 * build their requests directly, because they must work without a usable token. Failures surface
 * as HttpRequestException from EnsureSuccessStatusCode, as SyncApiException parsed from the JSON
 * error body, or as null, empty or false results for best-effort calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeltaRel.Core.Models;
using SeltaRel.Core.Serialization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Configuración opcional y cliente de SyncApi. Cuando no está
/// configurada, la aplicación conserva la experiencia local sin realizar llamadas.
/// </summary>
public sealed class SyncApiClient : IDisposable
{
    /// <summary>
    /// Store keys for the persisted settings. Changing any of them makes values already saved under
    /// the old key invisible, which logs users out or forgets the service address.
    /// </summary>
    private const string BaseUrlKey = "seltarel.syncApi.baseUrl";
    private const string ArtBaseUrlKey = "seltarel.syncApi.artBaseUrl";
    private const string TokenKey = "seltarel.syncApi.accessToken";
    private const string RefreshTokenKey = "seltarel.syncApi.refreshToken";
    /// <summary>
    /// Holds the id of the last applied sync change as an invariant-culture integer string.
    /// PullChangesAsync reads it and SaveCursor writes it.
    /// </summary>
    private const string CursorKey = "seltarel.syncApi.cursor";

    /// <summary>
    /// Single source of truth for URLs, tokens and the cursor. Nothing is copied into fields, so a
    /// token rotated by a refresh is seen by the next request.
    /// </summary>
    private readonly IKeyValueStore _store;
    private readonly IDeviceIdentity _identity;
    /// <summary>
    /// Disposed by Dispose, so this class owns the HttpClient even when one is passed to the
    /// three-argument constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Lazily filled by GetDeviceIdAsync and kept for the object's lifetime. The assignment is not
    /// synchronized, but concurrent first calls compute the same value from the same raw id.
    /// </summary>
    private Guid? _cachedDeviceId;
    /// <summary>
    /// Explicit override for the active remote profile. While it is null, the getter falls back to
    /// the local-to-remote id mapping.
    /// </summary>
    private Guid? _activeRemoteProfileId;

    /// <summary>
    /// Convenience constructor that builds its own HttpClient, which Dispose later releases.
    /// </summary>
    public SyncApiClient(IKeyValueStore store, IDeviceIdentity identity)
        : this(store, identity, CreateDefaultClient())
    {
    }

    /// <summary>
    /// A 10 s connect timeout and a 30 s overall timeout bound each call. Pooled connections are
    /// recycled every 5 minutes, so DNS changes to the service host are eventually picked up by a
    /// long-lived client.
    /// </summary>
    private static HttpClient CreateDefaultClient() => new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout         = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Creates a remote profile from the local model. Unlike UpdateProfileAsync, it also sends
    /// isGuest, so guest status is fixed at creation.
    /// </summary>
    public async Task<SyncProfileDto> CreateProfileAsync(UserProfile profile, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/profiles", new
        {
            name = profile.Name,
            avatar = profile.Avatar,
            accentColor = profile.AccentColor,
            isGuest = profile.IsGuest,
            isKids = profile.IsKids,
            kidsMaxAge = profile.KidsMaxAge
        }, ct);
        // Profile CRUD reports failures as HttpRequestException, not as the SyncApiException that
        // the PIN methods build from the error body.
        response.EnsureSuccessStatusCode();
        // A successful status with a JSON null body is treated as a broken response, not as "no
        // profile".
        return await response.Content.ReadFromJsonAsync<SyncProfileDto>(ct)
            ?? throw new InvalidOperationException("SyncApi devolvió un perfil vacío.");
    }

    /// <summary>
    /// PATCH without isGuest, so the remote guest flag cannot be changed through this call.
    /// </summary>
    public async Task UpdateProfileAsync(Guid profileId, UserProfile profile, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Patch, $"/api/profiles/{profileId}", new
        {
            name = profile.Name,
            avatar = profile.Avatar,
            accentColor = profile.AccentColor,
            isKids = profile.IsKids,
            kidsMaxAge = profile.KidsMaxAge
        }, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Goes through SendAsync, so it throws InvalidOperationException when no base URL or token is
    /// stored.
    /// </summary>
    public async Task DeleteProfileAsync(Guid profileId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, $"/api/profiles/{profileId}", ct: ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// PIN operations convert non-success responses into SyncApiException carrying the server's
    /// error text, code, limits and retry hints, so the UI can show why a PIN was refused.
    /// </summary>
    public async Task SetProfilePinAsync(Guid profileId, string pin, string? currentPin, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, $"/api/profiles/{profileId}/pin", new { pin, currentPin }, ct);
        // ReadErrorAsync consumes the body before the response is disposed by the using
        // declaration.
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    public async Task RemoveProfilePinAsync(Guid profileId, string currentPin, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, $"/api/profiles/{profileId}/pin/remove",
            new { currentPin }, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    /// <summary>
    /// Sends the device id along with the PIN when it can be resolved. A failure to resolve it is
    /// not fatal, and deviceId is then serialized as null.
    /// </summary>
    public async Task VerifyProfilePinAsync(Guid profileId, string pin, CancellationToken ct = default)
    {
        Guid? deviceId = null;
        // Any identity failure except cancellation is swallowed, so PIN verification still
        // proceeds. A cancelled token still aborts the call.
        try { deviceId = await GetDeviceIdAsync(ct); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        using var response = await SendAuthorizedAsync(HttpMethod.Post, $"/api/profiles/{profileId}/pin/verify",
            new { pin, deviceId }, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    /// <summary>
    /// Account-level parental PIN. currentPin may be null, presumably for a first-time set, and the
    /// server decides what it requires.
    /// </summary>
    public async Task SetParentalPinAsync(string pin, string? currentPin, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/account/parental-pin",
            new { pin, currentPin }, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    public async Task RemoveParentalPinAsync(string currentPin, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/account/parental-pin/remove",
            new { currentPin }, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    public async Task VerifyParentalPinAsync(string pin, CancellationToken ct = default)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/account/parental-pin/verify",
            new { pin }, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
    }

    /// <summary>
    /// One permit, so only one token refresh runs at a time. See TryRefreshOnceAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Stores the dependencies only. No configuration is read here, so the client can be built
    /// before a base URL exists.
    /// </summary>
    public SyncApiClient(IKeyValueStore store, IDeviceIdentity identity, HttpClient http)
    {
        _store = store;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// True only when the stored base URL parses as an absolute URI and a non-blank access token
    /// exists. SendAsync requires this, and several read methods check it first to avoid that
    /// exception.
    /// </summary>
    public bool IsConfigured =>
        Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out _) &&
        !string.IsNullOrWhiteSpace(_store.Get(TokenKey));

    /// <summary>
    /// Base URL check alone, used by calls that may run anonymously, such as feature flags and
    /// client metrics.
    /// </summary>
    public bool HasBaseUrl => Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out _);

    /// <summary>True si ya se ha guardado un token de acceso.</summary>
    public bool HasAccessToken => !string.IsNullOrWhiteSpace(AccessToken);

    /// <summary>
    /// Identificador remoto del perfil activo. Si no se ha definido, se deriva de la tabla local de IDs.
    /// </summary>
    public Guid? ActiveRemoteProfileId
    {
        // A value assigned through the setter wins. Assigning null makes the getter fall back to
        // the mapping again.
        get => _activeRemoteProfileId ?? MappedActiveProfileId();
        set => _activeRemoteProfileId = value;
    }

    /// <summary>
    /// Maps the locally active profile id to its remote id through the stored profile map. It
    /// yields null when no local profile is active or the map has no entry for it.
    /// </summary>
    private Guid? MappedActiveProfileId()
    {
        var localId = _store.Get("seltarel.activeProfileId");
        return !string.IsNullOrWhiteSpace(localId)
            && ProfileRemoteMap.Load(_store).TryGetValue(localId, out var remoteId)
            ? remoteId
            : null;
    }

    /// <summary>
    /// Scopes sports favorites to the active remote profile when one is known. Otherwise the
    /// request reads and writes the account-wide list.
    /// </summary>
    private string? SportsFavoritesPath => ActiveRemoteProfileId is { } profileId
        ? $"/api/account/sports/favorites?profileId={profileId}"
        : "/api/account/sports/favorites";

    /// <summary>Token de acceso actual (vacío si no hay sesión).</summary>
    public string? AccessToken => _store.Get(TokenKey);
    /// <summary>URL base guardada.</summary>
    public string? BaseUrl => _store.Get(BaseUrlKey);
    /// <summary>Base del servidor de imágenes. Por defecto es la URL base.</summary>
    public string? ArtBaseUrl => _store.Get(ArtBaseUrlKey) ?? BaseUrl;

    /// <summary>Convierte una imagen de LiveTV en una URL via /api/sports/art.</summary>
    public string? ArtUrl(string? url)
    {
        // Blank input yields null, so callers can pass optional image fields straight through.
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Only URLs containing that host fragment are proxied, and only when an art base is known.
        // The base's trailing '/' is dropped and the original URL is escaped into the u parameter.
        // Every other URL is returned unchanged.
        return url.Contains("ondemand.st", StringComparison.OrdinalIgnoreCase) && ArtBaseUrl is { Length: > 0 } artBase
            ? artBase.TrimEnd('/') + "/api/sports/art?u=" + Uri.EscapeDataString(url)
            : url;
    }
    /// <summary>
    /// A blank value removes the override, so ArtBaseUrl falls back to BaseUrl.
    /// </summary>
    public void ConfigureArtBaseUrl(string? baseUrl)
    {
        // The removal happens before validation, so clearing never throws.
        if (string.IsNullOrWhiteSpace(baseUrl)) { _store.Remove(ArtBaseUrlKey); return; }
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("La dirección pública del servicio de cuentas no es válida.", nameof(baseUrl));
        // Uri.ToString gives an authority-only URI a trailing '/'. Trimming it lets later code
        // append paths that start with '/' without doubling the slash.
        _store.Set(ArtBaseUrlKey, uri.ToString().TrimEnd('/'));
    }


    /// <summary>
    /// Accepts only absolute http or https URIs and throws ArgumentException otherwise. The stored
    /// token is untouched.
    /// </summary>
    public void ConfigureBaseUrl(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("La dirección del servicio de cuentas no es válida.", nameof(baseUrl));

        // Stored without a trailing '/', because SendCoreAsync and the direct-request methods
        // concatenate paths that begin with '/'.
        _store.Set(BaseUrlKey, uri.ToString().TrimEnd('/'));
    }

    /// <summary>
    /// Null or whitespace signs out the access token by removing the key. Any other value is stored
    /// trimmed, because stray whitespace would corrupt the Bearer header.
    /// </summary>
    public void SetAccessToken(string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            _store.Remove(TokenKey);
            return;
        }
        _store.Set(TokenKey, accessToken.Trim());
    }

    /// <summary>URL de descarga de la última versión de la app publicada, o null si no hay.</summary>
    public async Task<string?> GetAppDownloadUrlAsync(string platform, CancellationToken ct = default)
    {
        // Without configuration the method answers "no download" instead of throwing.
        if (!IsConfigured || !HasAccessToken) return null;
        try
        {
            var ticket = await GetJsonAsync<AppDownloadTicket>("/api/app/download/" + Uri.EscapeDataString(platform), ct);
            return string.IsNullOrWhiteSpace(ticket?.Url) ? null : ticket.Url;
        }
        catch
        {
            // Every failure, including 404 (GetJsonAsync returns default), HTTP errors and
            // cancellation, is reported as "no URL available".
            return null;
        }
    }

    /// <summary>GET genérico a la API privada.</summary>
    public async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct = default)
    {
        // Shared GET helper. It goes through SendAsync, so it benefits from the 401 refresh and
        // retry.
        using var response = await SendAsync(HttpMethod.Get, path, ct: ct);
        // 404 maps to default(T), null for reference types, so callers treat a missing resource as
        // absent. Other error statuses throw HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return default;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(ct);
    }

    /// <summary>
    /// GET de recurso binario de la API privada (p.ej. imágenes self-hosted).
    /// Devuelve null si responde 404.
    /// </summary>
    public async Task<(byte[] Bytes, string ContentType)?> GetBytesAsync(string path, CancellationToken ct = default)
    {
        // Same 404-to-null contract as GetJsonAsync, for binary payloads.
        using var response = await SendAsync(HttpMethod.Get, path, ct: ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // Falls back to the generic binary media type when the server sends no Content-Type.
        var type  = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        return (bytes, type);
    }

    /// <summary>Devuelve la clave de proveedor asignada a la cuenta, o null si no hay una.</summary>
    public async Task<string?> GetProviderKeyAsync(CancellationToken ct = default)
    {
        // Any non-success status, including 404 and 401 after a failed refresh, yields null. An
        // unconfigured client still throws from SendAsync.
        using var response = await SendAsync(HttpMethod.Get, "/api/account/provider-key", ct: ct);
        // A blank key in the payload is normalized to null as well, so callers only need to check
        // for null.
        if (!response.IsSuccessStatusCode) return null;
        var payload = await response.Content.ReadFromJsonAsync<ProviderKeyResponse>(ct);
        return string.IsNullOrWhiteSpace(payload?.SubscriberKey) ? null : payload.SubscriberKey;
    }

    /// <summary>
    /// Same blank-means-remove and trim rules as SetAccessToken. Without a stored refresh token,
    /// SendAsync returns 401 responses unchanged.
    /// </summary>
    public void SetRefreshToken(string? refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            _store.Remove(RefreshTokenKey);
            return;
        }
        _store.Set(RefreshTokenKey, refreshToken.Trim());
    }

    /// <summary>
    /// Renueva el token de acceso con el de actualización. Resultado explícito para poder
    /// distinguir una caída transitoria de red (no se debe cerrar sesión) de un rechazo real
    /// del servicio (hay que expulsar al usuario).
    /// </summary>
    public async Task<TokenRefreshResult> RefreshAccessTokenAsync(CancellationToken ct = default)
    {
        // Uses a direct request instead of SendAsync. That keeps the bearer token off the call and
        // keeps a 401 here from recursively triggering another refresh.
        var refreshToken = _store.Get(RefreshTokenKey);
        // A missing refresh token or base URL is reported as Rejected, a definitive state, because
        // retrying cannot succeed.
        if (string.IsNullOrWhiteSpace(refreshToken) || !Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri))
            return TokenRefreshResult.Rejected;

        // Resolved outside the try, so a failure of the device identity propagates instead of
        // being labelled NetworkError.
        var deviceId = await GetDeviceIdAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(baseUri, "/api/auth/refresh"))
        {
            Content = JsonContent.Create(new { refreshToken, deviceId })
        };
        try
        {
            // Any response status counts as a real answer from the service. Only exceptions below
            // are treated as transient.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Every non-success status is Rejected, whether it is 401, 403 or a 5xx.
            if (!response.IsSuccessStatusCode) return TokenRefreshResult.Rejected;

            var payload = await response.Content.ReadFromJsonAsync<SyncRefreshResponse>(ct);
            // Both tokens must be present. A response rotating only one of them is treated as
            // rejected and leaves the stored pair untouched.
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken) || string.IsNullOrWhiteSpace(payload.RefreshToken))
                return TokenRefreshResult.Rejected;
            // The access token is written first, then the rotated refresh token. Later requests
            // read both from the store.
            _store.Set(TokenKey, payload.AccessToken);
            _store.Set(RefreshTokenKey, payload.RefreshToken);
            return TokenRefreshResult.Refreshed;
        }
        catch
        {
            // Fallo de red o timeout: no sabemos si el token sigue siendo válido. Conservamos
            // la sesión y dejamos que el siguiente sondeo vuelva a intentar la actualización.
            return TokenRefreshResult.NetworkError;
        }
    }

    /// <summary>
    /// Bypasses SendAsync because no access token exists yet, so IsConfigured would be false and
    /// SendAsync would throw. Only a valid base URL is required.
    /// </summary>
    public async Task<SyncAccountDto> LoginAsync(
        string username,
        string password,
        Guid deviceId,
        string deviceName,
        string platform,
        CancellationToken ct = default)
    {
        // A missing base URL is reported as a 503-style SyncApiException so the login UI can show
        // it like a service error.
        if (!Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri))
            throw new SyncApiException(
                System.Net.HttpStatusCode.ServiceUnavailable,
                "service_unavailable",
                "El servicio de cuentas no está configurado.");

        // The caller supplies deviceId here, unlike the device-link methods, which derive it with
        // GetDeviceIdAsync.
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(baseUri, "/api/auth/login"))
        {
            Content = JsonContent.Create(new { deviceId, deviceName, platform, username, password })
        };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw await ReadErrorAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<SyncAccountDto>(ct);
        if (result is null)
            throw new SyncApiException(response.StatusCode, "invalid_response", "El servicio de cuentas devolvió una respuesta vacía.");
        return result;
    }

    public async Task<SyncDeviceLinkStart> StartDeviceLinkAsync(
        string deviceName,
        string platform,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri))
            throw new SyncApiException(System.Net.HttpStatusCode.ServiceUnavailable, "service_unavailable", "El servicio de cuentas no está configurado.");
        var deviceId = await GetDeviceIdAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(baseUri, "/api/auth/device/start"))
        {
            Content = JsonContent.Create(new { deviceId, deviceName, platform })
        };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
        var result = await response.Content.ReadFromJsonAsync<SyncDeviceLinkStart>(ct);
        if (result is null) throw new SyncApiException(response.StatusCode, "invalid_response", "El servicio de cuentas devolvió una respuesta vacía.");
        return result;
    }

    public async Task<SyncDeviceLinkPoll> PollDeviceLinkAsync(string deviceCode, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri))
            throw new SyncApiException(System.Net.HttpStatusCode.ServiceUnavailable, "service_unavailable", "El servicio de cuentas no está configurado.");
        // Anonymous GET, because a device being linked has no token. The device code is
        // URL-escaped into the query.
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint(baseUri, "/api/auth/device/poll?deviceCode=" + Uri.EscapeDataString(deviceCode)));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // 202 means the user has not approved yet. The poll interval is fixed at 2 seconds in that
        // case.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted) return new("pending", null, null, 2);
        if (response.StatusCode == System.Net.HttpStatusCode.Gone)
        {
            // Caducada, cancelada o rechazada: una respuesta definitiva, no un error de red.
            var expired = await ReadErrorMessageAsync(response, ct);
            return new("expired", null, expired, 2);
        }
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
        var payload = await response.Content.ReadFromJsonAsync<DeviceLinkPollPayload>(ct);
        if (payload is null) throw new SyncApiException(response.StatusCode, "invalid_response", "El servicio de cuentas devolvió una respuesta vacía.");
        if (string.Equals(payload.Status, "approved", StringComparison.OrdinalIgnoreCase))
        {
            if (payload.Account is null) throw new SyncApiException(response.StatusCode, "invalid_response", "La vinculación no incluyó la cuenta.");
            // The returned interval is at least 2 seconds. For example, a server interval of 1
            // gives 2, 5 stays 5, and a missing interval gives 2.
            return new("approved", payload.Account, null, Math.Max(2, payload.Interval ?? 2));
        }
        // Any other status string from the server, such as a denial, passes through with its error
        // text, and a blank status is read as pending.
        return new(string.IsNullOrWhiteSpace(payload.Status) ? "pending" : payload.Status, null, payload.Error, Math.Max(2, payload.Interval ?? 2));
    }

    /// <summary>Informa al servicio de que se cancela una vinculación.
    /// Es best-effort: cualquier fallo se ignora.</summary>
    public async Task CancelDeviceLinkAsync(string deviceCode, CancellationToken ct = default)
    {
        // Quietly does nothing without a base URL or a device code, because there is nothing to
        // cancel remotely.
        if (!Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri) || string.IsNullOrWhiteSpace(deviceCode)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(baseUri, "/api/auth/device/cancel"))
            {
                Content = JsonContent.Create(new { deviceCode })
            };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            _ = response.IsSuccessStatusCode; // el resultado no se inspecciona: es best-effort
        }
        catch (Exception) { /* best-effort */ }
    }

    /// <summary>
    /// Extracts only a string "error" property. A missing property, another JSON kind or a non-JSON
    /// body (JsonException) yields null.
    /// </summary>
    private static async Task<string?> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Notifica los pasos de la carga de la cuenta. No altera la lógica de negocio.</summary>
    public Action<string>? StepMark { get; set; }

    /// <summary>
    /// Loads the account with the source-generated serializer context, reporting the two progress
    /// steps through StepMark.
    /// </summary>
    public async Task<SyncAccountDto> GetAccountAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/account", ct: ct);
        // Signalled once headers arrive, before the status is checked, so it fires even for error
        // responses.
        StepMark?.Invoke("cuenta-cabeceras");
        if (!response.IsSuccessStatusCode) throw await ReadErrorAsync(response, ct);
        // Uses the SeltaRelJsonContext metadata for SyncAccountDto instead of reflection-based
        // deserialization.
        var payload = await response.Content.ReadFromJsonAsync(SeltaRelJsonContext.Default.SyncAccountDto, ct);
        if (payload is null) throw new SyncApiException(response.StatusCode, "invalid_response", "El servicio de cuentas devolvió una respuesta vacía.");
        StepMark?.Invoke("cuenta-json");
        return payload;
    }

    // ---- Agenda deportiva de LiveTV ----------------------------------------

    /// <summary>Torneos con partidos. <paramref name="timezoneOffset"/> es el de Date.getTimezoneOffset() (minutos);
    /// <paramref name="days"/> (1 = hoy, 2 = hoy y mañana).</summary>
    public async Task<IReadOnlyList<SportsEventInfo>> GetSportsEventsAsync(string timezoneOffset, int days = 1, CancellationToken ct = default)
    {
        // timezoneOffset is passed as text and escaped, so the caller controls its exact
        // formatting.
        var query = "/api/sports/events?timezoneOffset=" + Uri.EscapeDataString(timezoneOffset);
        // days is sent only above 1, so the server's default applies for 1, zero or negative
        // values. For example, days=2 appends "&days=2".
        if (days > 1) query += $"&days={days}";
        using var response = await SendAsync(HttpMethod.Get, query, ct: ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"La agenda deportiva respondió {(int)response.StatusCode}", null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<List<SportsEventInfo>>(ct) ?? new List<SportsEventInfo>();
    }

    /// <param name="timezoneOffset">Minutos (Date.getTimezoneOffset()).</param>
    /// <param name="day">Día desde hoy: 0=hoy, 1=mañana, 2=pasado…</param>
    public async Task<IReadOnlyList<SportsMatch>> GetSportsAgendaAsync(string timezoneOffset, int day, CancellationToken ct = default)
    {
        // Unlike events, day is always sent, including 0 for today.
        using var response = await SendAsync(HttpMethod.Get, $"/api/sports/agenda?timezoneOffset={Uri.EscapeDataString(timezoneOffset)}&day={day}", ct: ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"La agenda deportiva respondió {(int)response.StatusCode}", null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<List<SportsMatch>>(ct) ?? new List<SportsMatch>();
    }

    /// <summary>Detalle de LiveTV (lineups, media) de un partido ya normalizado.</summary>
    public async Task<SportsMatchDetail?> GetSportsMatchDetailAsync(string matchId, string leagueKey, CancellationToken ct = default)
    {
        // Returns null instead of letting SendAsync throw when not configured. Network exceptions
        // still propagate.
        if (!IsConfigured) return null;
        using var response = await SendAsync(HttpMethod.Get, $"/api/sports/match/{Uri.EscapeDataString(matchId)}/detail?league={Uri.EscapeDataString(leagueKey)}", ct: ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<SportsMatchDetail>(ct) : null;
    }

    /// <summary>Torneos con clasificación. Vacío si no hay sesión o falla.</summary>
    public async Task<IReadOnlyList<SportsStandingsLeague>> GetSportsStandingsLeaguesAsync(CancellationToken ct = default)
    {
        // Not configured or any error status yields an empty list, never null.
        if (!IsConfigured) return Array.Empty<SportsStandingsLeague>();
        using var response = await SendAsync(HttpMethod.Get, "/api/sports/standings", ct: ct);
        if (!response.IsSuccessStatusCode) return Array.Empty<SportsStandingsLeague>();
        var payload = await response.Content.ReadFromJsonAsync<StandingsLeaguesResponse>(ct);
        return payload?.Leagues ?? new List<SportsStandingsLeague>();
    }

    /// <summary>Clasificación de un partido: por <paramref name="league"/> (clave normalizada) o, si aún no hay
    /// clave, por <paramref name="eventLeague"/> (nombre oficial). Null si no hay sesión o falla.</summary>
    public async Task<SportsStandingsInfo?> GetSportsStandingsAsync(string? league, string? eventLeague = null, CancellationToken ct = default)
    {
        // The normalized league key wins over the event league name. When both are blank the
        // method returns null without a request.
        var query = !string.IsNullOrWhiteSpace(league) ? "league=" + Uri.EscapeDataString(league)
                  : !string.IsNullOrWhiteSpace(eventLeague) ? "eventLeague=" + Uri.EscapeDataString(eventLeague) : null;
        if (query is null || !IsConfigured) return null;
        using var response = await SendAsync(HttpMethod.Get, "/api/sports/standings?" + query, ct: ct);
        if (!response.IsSuccessStatusCode) return null;
        var info = await response.Content.ReadFromJsonAsync<SportsStandingsInfo>(ct);
        // A payload without Groups is treated as unusable and reported as null.
        return info is not null && info.Groups is not null ? info : null;
    }

    /// <summary>
    /// Ends the session. The remote logout is attempted first, and the local tokens and cursor are
    /// cleared in the finally block whatever happens, including cancellation, which the general
    /// catch also absorbs.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return;
        try
        {
            var deviceId = await GetDeviceIdAsync(ct);
            // The device id is formatted with "N", 32 hex digits without hyphens, as in the revoke
            // endpoints. The presence calls use the default hyphenated format.
            using var response = await SendAsync(HttpMethod.Post, $"/api/auth/logout?deviceId={deviceId:N}", ct: ct);
            _ = response.IsSuccessStatusCode; // El cierre remoto es best-effort; el local siempre se limpia.
        }
        catch (HttpRequestException) { /* Sin conexión: el cierre local prevalece. */ }
        catch (Exception) { /* El cierre local prevalece. */ }
        finally { ClearCredentials(); }
    }

    /// <summary>
    /// Errors throw HttpRequestException, and a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SyncDeviceDto>> GetDevicesAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/account/devices", ct: ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<SyncDeviceDto>>(ct) ?? new();
    }

    public async Task RevokeDeviceAsync(Guid deviceId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, $"/api/account/devices/{deviceId:N}/revoke", ct: ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the server's count of remaining devices, or 0 when the body is empty.
    /// </summary>
    public async Task<int> RevokeOtherDevicesAsync(Guid currentDeviceId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"/api/account/devices/revoke-others?currentDeviceId={currentDeviceId:N}", ct: ct);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<RevokeOthersResponse>(ct);
        return payload?.Remaining ?? 0;
    }

    /// <summary>
    /// Builds a SyncApiException from a JSON error body. Every field is optional, and a field with
    /// the wrong JSON kind is ignored instead of failing.
    /// </summary>
    private static async Task<SyncApiException> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Generic fallback, kept when the body is not JSON or has no string "error".
        var message = "No se pudo completar la operación con el servicio de cuentas.";
        string? code = null;
        int? limit = null, active = null, retryAfterSeconds = null;
        DateTimeOffset? expiresAt = null;
        try
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // For example, {"error":"Límite","code":"device_limit","limit":3,"active":3} gives
            // that message and code, limit 3 and active 3, with expiresAt and retryAfterSeconds
            // null.
            if (root.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.String)
                message = errorValue.GetString() ?? message;
            if (root.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String)
                code = codeValue.GetString();
            // Numbers outside the Int32 range fail TryGetInt32 and leave the field null.
            if (root.TryGetProperty("limit", out var limitValue) && limitValue.ValueKind == JsonValueKind.Number && limitValue.TryGetInt32(out var limitInt))
                limit = limitInt;
            if (root.TryGetProperty("active", out var activeValue) && activeValue.ValueKind == JsonValueKind.Number && activeValue.TryGetInt32(out var activeInt))
                active = activeInt;
            if (root.TryGetProperty("retryAfterSeconds", out var retryValue) && retryValue.ValueKind == JsonValueKind.Number && retryValue.TryGetInt32(out var retryInt))
                retryAfterSeconds = retryInt;
            // expiresAt must be a string in a format that System.Text.Json accepts as a
            // DateTimeOffset. Otherwise it stays null.
            if (root.TryGetProperty("expiresAt", out var expiresValue) && expiresValue.ValueKind == JsonValueKind.String
                && expiresValue.TryGetDateTimeOffset(out var expires))
                expiresAt = expires;
        }
        catch (JsonException) { /* Se conserva el mensaje genérico. */ }
        // The status code is always carried, even when the body could not be parsed.
        return new SyncApiException(response.StatusCode, code, message, limit, active, expiresAt, retryAfterSeconds);
    }

    /// <summary>
    /// Private response shapes, deserialized by ReadFromJsonAsync with web defaults, so JSON names
    /// match case-insensitively.
    /// </summary>
    private sealed record RevokeOthersResponse(int Remaining);
    private sealed record AppDownloadTicket(string Url);
    private sealed record ProviderKeyResponse(string? SubscriberKey);
    private sealed record DeviceLinkPollPayload(string Status, SyncAccountDto? Account, int? Interval, string? Error);
    private sealed record StandingsLeaguesResponse(List<SportsStandingsLeague> Leagues);

    /// <summary>Comprueba si el servicio está alcanzable. Un error de red es una conclusión válida, no una excepción.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        // Without a valid base URL the service is reported unreachable instead of throwing.
        if (!Uri.TryCreate(_store.Get(BaseUrlKey), UriKind.Absolute, out var baseUri))
            return false;
        try
        {
            // The health check uses no token and no refresh, and appends "health" to the stored
            // base URL.
            using var response = await _http.GetAsync(Endpoint(baseUri, "/health"), ct);
            // Any HTTP response, success or not, ends the check. Only a 2xx means available.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's own cancellation is not caught here and propagates.
            return false; // Tiempo de espera agotado, no cancelación del llamante.
        }
    }

    /// <summary>
    /// Sets the base URL and access token together with the same validation as ConfigureBaseUrl,
    /// which is enough to satisfy IsConfigured. The refresh token is left as it was.
    /// </summary>
    public void Configure(string baseUrl, string accessToken)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("La URL de SyncApi no es válida.", nameof(baseUrl));
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("El token de SyncApi no puede estar vacío.", nameof(accessToken));

        _store.Set(BaseUrlKey, uri.ToString().TrimEnd('/'));
        _store.Set(TokenKey, accessToken.Trim());
    }

    /// <summary>
    /// Removes the base URL, both tokens and the cursor. The art base URL override is kept.
    /// </summary>
    public void ClearConfiguration()
    {
        _store.Remove(BaseUrlKey);
        _store.Remove(TokenKey);
        _store.Remove(RefreshTokenKey);
        _store.Remove(CursorKey);
    }

    /// <summary>
    /// Cierra la sesión conservando la URL del servicio; solo se borran los tokens y el cursor.
    /// </summary>
    public void ClearCredentials()
    {
        // Goes through the setters so removal follows the same blank-means-remove path.
        SetAccessToken(null);
        SetRefreshToken(null);
        _store.Remove(CursorKey);
    }

    /// <summary>
    /// Errors throw HttpRequestException, and a null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SyncProfileDto>> GetProfilesAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/profiles", ct: ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<SyncProfileDto>>(ct) ?? new List<SyncProfileDto>();
    }

    /// <summary>Cierra las demás sesiones del perfil (p.ej. al activarlo en este aparato). Devuelve cuántas cerró.</summary>
    public async Task<int> CloseOtherProfileSessionsAsync(Guid profileId, Guid? deviceId = null, CancellationToken ct = default)
    {
        // The device id is added only when it is a non-empty Guid. Otherwise the server gets no
        // device to exclude.
        var query = $"/api/profiles/{profileId}/sessions/close-others";
        // Guid.Empty is treated like null, so passing default does not send an all-zero id.
        if (deviceId is { } dev && dev != Guid.Empty) query += $"?deviceId={dev:N}";
        using var response = await SendAsync(HttpMethod.Post, query, ct: ct);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<CloseSessionsResult>(ct);
        return result?.Closed ?? 0;
    }

    private sealed record CloseSessionsResult(int Closed);

    /// <summary>
    /// Publishes what this device is playing for the profile. The anonymous object's member names
    /// become the JSON property names, camel-cased by JsonContent's web defaults.
    /// </summary>
    public async Task ReportPresenceAsync(Guid profileId, PresenceReport report, CancellationToken ct = default)
    {
        var deviceId = await GetDeviceIdAsync(ct);
        // Carries this device's id so GetPresenceAsync on the same device can exclude its own
        // report.
        using var response = await SendAsync(HttpMethod.Put, $"/api/profiles/{profileId}/presence", new
        {
            deviceId,
            report.DeviceName,
            report.ContentId,
            report.Title,
            report.Kind,
            report.SeriesId,
            report.SeriesTitle,
            report.SeasonNumber,
            report.EpisodeNumber,
            report.PosterUrl,
            report.PositionSeconds,
            report.DurationSeconds,
            report.IsPlaying
        }, ct);
        // The result status is ignored. Only exceptions such as network errors or a missing
        // configuration reach the caller.
        _ = response.IsSuccessStatusCode;
    }

    /// <summary>Reproducción compartida en curso de un perfil (de otro aparato), o null.</summary>
    public async Task<PlaybackPresence?> GetPresenceAsync(Guid profileId, CancellationToken ct = default)
    {
        // Reads presence reported by other devices by excluding this device's own id.
        try
        {
            var deviceId = await GetDeviceIdAsync(ct);
            using var response = await SendAsync(HttpMethod.Get, $"/api/profiles/{profileId}/presence?exceptDevice={deviceId}", ct: ct);
            // Any status other than 200 yields null.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return null; // 204 sin reproducción compartida
            return await response.Content.ReadFromJsonAsync<PlaybackPresence>(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Downloads the changes after the stored cursor. A missing or unparseable cursor becomes 0,
    /// which requests the full history.
    /// </summary>
    public async Task<IReadOnlyList<SyncChangeDto>> PullChangesAsync(CancellationToken ct = default)
    {
        // The cursor is not advanced here. Callers must call SaveCursor after applying the
        // changes, or the same batch is fetched again.
        var after = long.TryParse(_store.Get(CursorKey), out var value) ? value : 0;
        using var response = await SendAsync(HttpMethod.Get, $"/api/sync/changes?after={after}", ct: ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<SyncChangeDto>>(ct) ?? new List<SyncChangeDto>();
    }

    /// <summary>
    /// Invariant culture keeps the stored text a plain integer that PullChangesAsync can parse
    /// back.
    /// </summary>
    public void SaveCursor(long changeId)
        => _store.Set(CursorKey, changeId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Reinicia el cursor de cambios para que el próximo sondeo repita la descarga completa.
    /// </summary>
    public void ResetCursor() => _store.Remove(CursorKey);

    /// <summary>
    /// Throws HttpRequestException on error status, and InvalidOperationException when the server
    /// confirms with an empty body.
    /// </summary>
    public async Task<SyncChangeDto> PushChangeAsync(SyncChangeInput change, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/sync/changes", change, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SyncChangeDto>(ct)
               ?? throw new InvalidOperationException("SyncApi devolvió una respuesta vacía.");
    }

    /// <summary>
    /// Error statuses and empty bodies both collapse to AppNotices.Empty, so callers never get
    /// null.
    /// </summary>
    public async Task<AppNotices> GetNoticesAsync(string platform, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/api/app/notices?platform={Uri.EscapeDataString(platform)}", ct: ct);
        if (!response.IsSuccessStatusCode) return AppNotices.Empty;
        return await response.Content.ReadFromJsonAsync<AppNotices>(ct) ?? AppNotices.Empty;
    }

    /// <summary>Referidos y premios de la cuenta, o null si falla.</summary>
    public async Task<Models.ReferralInfo?> GetReferralsAsync(CancellationToken ct = default)
    {
        // Network, timeout and JSON failures become null. InvalidOperationException from an
        // unconfigured client is not in the filter and propagates.
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "/api/app/referrals", ct: ct);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<Models.ReferralInfo>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Posts the result and disposes the response without reading its status.
    /// </summary>
    public async Task ReportConnectionTestAsync(Models.ConnectionTestResult result, CancellationToken ct = default)
    {
        using var r = await SendAsync(HttpMethod.Post, "/api/app/connection-test", result, ct);
    }

    // ---------- Feature flags remotos ----------

    internal Task<HttpResponseMessage> SendAuthorizedAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default, string? ifNoneMatch = null) =>
        SendAsync(method, path, body, ct, allowRefresh: true, ifNoneMatch: ifNoneMatch);

    /// <summary>Flags vigentes del servicio. Best-effort: ante
    /// cualquier fallo devuelve un diccionario vacío para que el cliente caiga al predeterminado.</summary>
    public async Task<Dictionary<string, bool>> GetFeatureFlagsAsync(CancellationToken ct = default)
    {
        // Case-insensitive keys, so lookups ignore case. If the server sends names differing only
        // in case, the later one wins.
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Needs only a base URL. Flags are fetched even before sign-in.
        if (!HasBaseUrl) return result;
        try
        {
            // Built directly instead of through SendAsync, which would throw without a token and
            // would also attempt a refresh.
            var baseUrl = _store.Get(BaseUrlKey)!.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/features");
            var deviceId = await GetDeviceIdAsync(ct);
            // The device id is sent as 32 hex digits without hyphens, so the server can target
            // flags per device.
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId.ToString("N"));
            // The bearer token is attached only when present, so the same call serves anonymous
            // and signed-in clients.
            if (HasAccessToken) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            // Response headers and body are buffered here (default completion option) before
            // parsing.
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) return result;
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // A root that is not a JSON object makes EnumerateObject throw. The catch below
            // absorbs it and the dictionary comes back empty.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Only true or false values are kept. Numbers, strings and nulls are skipped
                // silently.
                if (prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    result[prop.Name] = prop.Value.GetBoolean();
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Red, JSON o base URL malos: se usan los valores predeterminados del cliente.
        }
        // May be empty. Callers fall back to their defaults for any missing key.
        return result;
    }

    /// <summary>
    /// Sustituye en el servicio de feature flags los parches de <paramref name="scope"/>
    /// por lo que hay en <paramref name="flags"/>. Con
    /// <paramref name="clear"/> limpia ese alcance y vuelve a los valores heredados.
    /// Fallo de red → no-op silencioso.
    /// </summary>
    public async Task SetFeatureOverrideAsync(
        string scope,
        IReadOnlyDictionary<string, bool> flags,
        bool clear = false,
        CancellationToken ct = default)
    {
        // Without a base URL nothing is sent. The same anonymous-or-bearer request pattern as
        // GetFeatureFlagsAsync follows.
        if (!HasBaseUrl) return;
        try
        {
            // A direct request, so an expired token gets no refresh and retry here.
            var baseUrl = _store.Get(BaseUrlKey)!.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/features/override")
            {
                Content = JsonContent.Create(new { scope, flags, clear })
            };
            // The device id is resolved after the request is built. A failure here is absorbed by
            // the catch like a network error.
            var deviceId = await GetDeviceIdAsync(ct);
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId.ToString("N"));
            if (HasAccessToken)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            using var response = await _http.SendAsync(request, ct);
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Best-effort: si falla se conserva el valor anterior en el servicio.
        }
    }

    // ---------------------------------------------------------------------
    // Equipos deportivos favoritos (service-first compartido entre aparatos)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lee los equipos favoritos de la cuenta. Devuelve <c>null</c> si no hay token, hay un fallo de
    /// red o de parseo: el llamador interpreta el silencio como «backend indisponible» y usa la caché
    /// local. Una lista vacía del servidor sí es un dato válido (todos los equipos quitados).
    /// </summary>
    public async Task<List<FavoriteTeamInfo>?> GetSportsFavoritesAsync(CancellationToken ct = default)
    {
        if (!HasAccessToken) return null;
        try
        {
            // Profile-scoped through SportsFavoritesPath. A 401 still gets one refresh and retry
            // inside SendAsync.
            using var response = await SendAsync(HttpMethod.Get, SportsFavoritesPath, ct: ct);
            if (!response.IsSuccessStatusCode) return null;
            // A JSON null body is read as an empty list, meaning no favorites, not as a failure.
            return await response.Content.ReadFromJsonAsync<List<FavoriteTeamInfo>>(ct)
                   ?? new List<FavoriteTeamInfo>();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Sustituye la lista completa de equipos favoritos de la cuenta. Devuelve <c>true</c> si la
    /// escritura se confirmó en el servidor; cualquier fallo devuelve <c>false</c> y deja que el
    /// cliente decida cómo gestionar la cola offline.
    /// </summary>
    public async Task<bool> SetSportsFavoritesAsync(IReadOnlyList<FavoriteTeamInfo> teams, CancellationToken ct = default)
    {
        if (!HasAccessToken) return false;
        try
        {
            // The whole list is sent wrapped as {"teams": [...]} and replaces the server's list.
            using var response = await SendAsync(HttpMethod.Put, SportsFavoritesPath,
                new { teams }, ct: ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>Reporta una métrica del lado del cliente (p.ej. <c>healthActivation</c>) al servicio.</summary>
    public async Task<bool> ReportClientMetricAsync(string @event, string? detail, double value, string? path,
        string? deviceName, string? platform, CancellationToken ct = default)
    {
        // Metrics need a base URL and a non-blank event name. Otherwise nothing is sent and false
        // is returned.
        if (!HasBaseUrl || string.IsNullOrWhiteSpace(@event)) return false;
        try
        {
            var baseUrl = _store.Get(BaseUrlKey)!.TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/client-metrics")
            {
                Content = JsonContent.Create(new { @event, detail, value, path, deviceName, platform })
            };
            var deviceId = await GetDeviceIdAsync(ct);
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId.ToString("N"));
            if (HasAccessToken)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            // Caps the call at 5 seconds. That timeout is not the caller's cancellation, so the
            // filter below turns it into false.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await _http.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Central path for authenticated calls. It checks configuration, sends, and on a 401 refreshes
    /// the token once and resends.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body = null,
        CancellationToken ct = default,
        bool allowRefresh = true,
        string? ifNoneMatch = null)
    {
        // Fails fast without a base URL and token instead of sending an anonymous request.
        if (!IsConfigured)
            throw new InvalidOperationException("SyncApi no está configurada.");

        // The request is rebuilt by SendCoreAsync on every attempt, because an HttpRequestMessage
        // and its content cannot be sent twice.
        var response = await SendCoreAsync(method, path, body, ct, ifNoneMatch);
        // A refresh is attempted only for 401 when a refresh token is stored. Without one, the 401
        // reaches the caller unchanged.
        if (allowRefresh
            && response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            && !string.IsNullOrWhiteSpace(_store.Get(RefreshTokenKey)))
        {
            // The first response is disposed before retrying so its connection is released.
            response.Dispose();
            // Retries with the token now in the store, which may have been rotated by another
            // concurrent request's refresh.
            if (await TryRefreshOnceAsync(ct) && HasAccessToken)
                return await SendCoreAsync(method, path, body, ct, ifNoneMatch);
            // La renovación falló: se notifica al llamador como rechazo real.
            return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
        }
        // Ownership of the response passes to the caller, which disposes it with using.
        return response;
    }

    /// <summary>The path is appended to the stored base URL, so a base with a path segment keeps it.</summary>
    private static Uri Endpoint(Uri baseUri, string path) => new(baseUri.AbsoluteUri.TrimEnd('/') + path);

    /// <summary>
    /// Builds one request from the stored base URL and current token. The path must start with '/',
    /// because the base is stored without a trailing slash.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, CancellationToken ct, string? ifNoneMatch = null)
    {
        // The null-forgiving operator relies on SendAsync having checked IsConfigured first.
        var baseUrl = _store.Get(BaseUrlKey)!.TrimEnd('/');
        var request = new HttpRequestMessage(method, baseUrl + path);
        // The token is read at send time, so a retry after a refresh picks up the new value.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _store.Get(TokenKey));
        if (!string.IsNullOrWhiteSpace(ifNoneMatch))
            request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        // ResponseHeadersRead returns as soon as headers arrive. The body is streamed when the
        // caller reads it, before the response is disposed.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    /// <summary>
    /// Renueva el token de acceso como mucho una vez, aunque varias escrituras concurrentes
    /// reciban 401 a la vez (el servidor rota el de actualización y la segunda renovación
    /// usaría uno caducado). Devuelve si el token se ha renovado, para reintentar la petición.
    /// </summary>
    private async Task<bool> TryRefreshOnceAsync(CancellationToken ct)
    {
        // A zero timeout only tries to take the permit without waiting. The first request to see a
        // 401 performs the refresh.
        if (await _refreshGate.WaitAsync(0, ct))
        {
            try { return await RefreshAccessTokenAsync(ct) == TokenRefreshResult.Refreshed; }
            finally { _refreshGate.Release(); }
        }
        // Otra petición está renovando: se espera a que termine y se aprovecha su resultado.
        await _refreshGate.WaitAsync(ct);
        // The permit is released at once. This caller only needed to wait for the other refresh to
        // finish.
        _refreshGate.Release();
        // A waiting caller reports whether any access token is stored after the other refresh, not
        // whether that refresh succeeded.
        return HasAccessToken;
    }

    /// <summary>
    /// Derives a stable Guid from the platform's raw device id, so the same device always reports
    /// the same id to the service.
    /// </summary>
    public async Task<Guid> GetDeviceIdAsync(CancellationToken ct = default)
    {
        if (_cachedDeviceId is { } cached)
            return cached;
        // Only the first call reaches the identity provider. Later calls return the cached value.
        var raw = await _identity.GetRawDeviceIdAsync(ct);
        // SHA-256 of the UTF-8 raw id yields 32 bytes, so ids of any length and format map to a
        // fixed size.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // The first 16 of the 32 hash bytes become the Guid. The same raw id always gives the same
        // Guid.
        _cachedDeviceId = new Guid(hash[..16]);
        return _cachedDeviceId.Value;
    }

    /// <summary>
    /// Disposes the HttpClient, including one supplied by the caller. The refresh semaphore is not
    /// disposed here.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>Resultado tipificado de la renovación del token de acceso.</summary>
    public enum TokenRefreshResult
    {
        /// <summary>El servicio ha emitido un token de acceso nuevo.</summary>
        Refreshed,
        /// <summary>El servicio rechaza el token de actualización (cierre de sesión o revocación): hay que expulsar al usuario.</summary>
        Rejected,
        /// <summary>Caída transitoria de red: no se sabe si el token sigue siendo válido, no se cierra sesión.</summary>
        NetworkError
    }
}
