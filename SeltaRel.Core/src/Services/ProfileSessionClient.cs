/*
 * Keeps one server-side sync session open for the locally active profile, stores it in the
 * key-value store, and confirms it on a five-minute timer. SwitchToProfileAsync closes the current
 * session, activates the target profile and opens a new session. If the server asks for a PIN or
 * reports a conflict, it restores the previous profile. Start and stop run one at a time through a
 * single semaphore. The timer-driven heartbeat does not take that semaphore, yet it shares
 * Current, _activeLocalProfileId, _lastConfirmedAt and _heartbeat with them and can clear the
 * session and raise SessionLost. Server error bodies become Error, LastError and typed exceptions,
 * and ProfileStateLock provides per-key async locks whose keys ignore case.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SeltaRel.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace SeltaRel.Core.Services;

public sealed class ProfileSessionClient : IAsyncDisposable
{
    /// <summary>
    /// Constructor chosen by dependency injection; it supplies its own HttpClient with a 15-second
    /// timeout, which DisposeAsync disposes.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ProfileSessionClient(
        IKeyValueStore store,
        SyncApiClient api,
        UserProfileService profiles,
        IDeviceIdentity identity,
        IDeviceEnvironment environment)
        : this(store, api, profiles, identity, environment,
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
    {
    }

    /// <summary>
    /// Prefix for store keys that hold the serialized session of each local profile id; see Key.
    /// </summary>
    private const string SessionPrefix = "seltarel.syncApi.session.";
    /// <summary>
    /// Period of the heartbeat timer; the first tick also waits one full interval rather than
    /// firing at start.
    /// </summary>
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

    private readonly IKeyValueStore _store;
    private readonly SyncApiClient _api;
    private readonly UserProfileService _profiles;
    private readonly IDeviceIdentity _identity;
    private readonly IDeviceEnvironment _environment;
    private readonly HttpClient _http;
    /// <summary>
    /// One-slot gate for StartForActiveProfileAsync and StopAsync; StopCoreAsync assumes its caller
    /// already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _heartbeat;
    /// <summary>
    /// Local profile id that Current belongs to; it is compared with ActiveProfile.Id to decide
    /// whether the session can be reused.
    /// </summary>
    private string? _activeLocalProfileId;
    /// <summary>
    /// MinValue means never confirmed, which makes RecentlyConfirmed false.
    /// </summary>
    private DateTimeOffset _lastConfirmedAt = DateTimeOffset.MinValue;

    public ProfileSessionClient(
        IKeyValueStore store,
        SyncApiClient api,
        UserProfileService profiles,
        IDeviceIdentity identity,
        IDeviceEnvironment environment,
        HttpClient http)
    {
        _store = store;
        _api = api;
        _profiles = profiles;
        _identity = identity;
        _environment = environment;
        _http = http;
    }

    /// <summary>
    /// Returns false only for an unknown id or a failed Activate. For a profile without a PIN it
    /// returns true even if no session could be opened, leaving the reason in Error.
    /// </summary>
    public async Task<bool> SwitchToProfileAsync(string profileId, CancellationToken ct = default)
    {
        var previousId = _profiles.ActiveProfile.Id;
        if (previousId == profileId)
        {
            if (!_api.IsConfigured) return true;
            await StartForActiveProfileAsync(ct);
            return true;
        }
        // Checked before StopAsync so that an unknown id leaves the current session untouched.
        if (!_profiles.Profiles.Any(profile => profile.Id == profileId)) return false;
        // Stopping before Activate makes the DELETE and the store cleanup use the previous
        // profile's session and key.
        await StopAsync(ct);
        if (!_profiles.Activate(profileId)) return false;
        try
        {
            if (_api.IsConfigured) await StartForActiveProfileAsync(ct);
            return true;
        }
        catch (ProfilePinRequiredException)
        {
            // Reverts to the previous profile and tries to reopen its session; a failure of that
            // reopen is swallowed so the caller still sees the PIN exception.
            _profiles.Activate(previousId);
            if (_api.IsConfigured)
            {
                try { await StartForActiveProfileAsync(ct); } catch { }
            }
            throw;
        }
        catch (ProfileSessionInUseException)
        {
            // Same rollback for a conflict or rate limit, rethrowing the original exception.
            _profiles.Activate(previousId);
            if (_api.IsConfigured)
            {
                try { await StartForActiveProfileAsync(ct); } catch { }
            }
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // For other failures, such as a network error, a PIN profile cannot be checked
            // offline, so it reverts and throws with Guid.Empty as the remote id. A profile
            // without a PIN stays active without a session. Cancellation skips this catch and
            // leaves the new profile active.
            if (_profiles.ActiveProfile.HasPin)
            {
                _profiles.Activate(previousId);
                Error = "Este perfil tiene PIN y no hay conexión para comprobarlo.";
                throw new ProfilePinRequiredException(Error, Guid.Empty);
            }
            Error = ex.Message;
            return true;
        }
    }

    public event Action? Changed;
    /// <summary>
    /// Raised only by the heartbeat after the server rejects the session with 401, 404 or 409.
    /// </summary>
    public event Action<ClientErrorInfo>? SessionLost;
    public ProfileSessionState? Current { get; private set; }
    public bool IsActive => Current is not null;
    public Guid? SessionId => Current?.SessionId;
    public string? Error { get; private set; }
    public ClientErrorInfo? LastError { get; private set; }

    /// <summary>True cuando la sesion de la cuenta caduco (401) y el usuario
    /// debe volver a iniciar sesion. No confundir con conflicto de perfil.</summary>
    public bool AuthRequired { get; private set; }

    /// <summary>
    /// Under the gate, it reuses Current when it belongs to the same profile and was confirmed
    /// within 30 seconds or passes a heartbeat. Otherwise it resolves the remote profile, posts a
    /// new session, turns failure statuses into exceptions and, on success, stores the state and
    /// starts the heartbeat.
    /// </summary>
    public async Task<ProfileSessionState> StartForActiveProfileAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var local = _profiles.ActiveProfile;
            if (!_api.IsConfigured) throw new InvalidOperationException("SyncApi no está configurada.");

            // Ya tenemos una sesión válida para este perfil: sólo se confirma.
            // Si hay sesión activa y reciente, no consultamos /api/profiles.
            // El latido la confirma o la cede si ya no es nuestra.
            if (_activeLocalProfileId == local.Id && Current is not null)
            {
                if (RecentlyConfirmed) return Current;
                if (await HeartbeatAsync()) return Current;
            }

            // A different profile (compared ignoring case) gets a full stop that deletes the
            // remote session. For the same profile only the timer is dropped, since a new session
            // is about to replace the stale one.
            if (!string.Equals(_activeLocalProfileId, local.Id, StringComparison.OrdinalIgnoreCase))
                await StopCoreAsync(ct);
            else
            {
                _heartbeat?.Dispose();
                _heartbeat = null;
            }

            // Remote lookup first uses the stored local-to-remote id map. If no entry exists or
            // the mapped id is no longer listed, it falls back to a name match that must be
            // unique. For example, remote profiles "Casa" and "casa" both match local "CASA", so
            // the switch yields null and it throws.
            var profiles = await _api.GetProfilesAsync(ct);
            var map = ProfileRemoteMap.Load(_store);
            var remote = map.TryGetValue(local.Id, out var mappedId)
                ? profiles.FirstOrDefault(x => x.ProfileId == mappedId)
                : null;
            remote ??= profiles.Where(x => x.Name.Equals(local.Name, StringComparison.OrdinalIgnoreCase)).ToArray() switch
            {
                [var only] => only,
                _ => null
            };
            if (remote is null) throw new InvalidOperationException($"No existe el perfil remoto «{local.Name}».");
            // The id found is persisted, so the next start matches by id even if the names later
            // differ.
            map[local.Id] = remote.ProfileId;
            ProfileRemoteMap.Save(_store, map);

            var deviceId = await _api.GetDeviceIdAsync(ct);
            using var response = await _api.SendAuthorizedAsync(
                HttpMethod.Post,
                $"/api/profiles/{remote.ProfileId}/sessions",
                new
                {
                    deviceId,
                    deviceName = _environment.DeviceName,
                    platform = _environment.PlatformName
                },
                ct);

            // Conflicto = otro dispositivo ya abrió este perfil o se ha cruzado un
            // límite de la cuenta. Se devuelve feedback accionable.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // The message is the server text or a default, with a hint appended for the codes
                // profile_in_use and account_connection_limit.
                var conflict = await ReadConflictAsync(response, ct);
                Error = conflict?.Error
                        ?? "Este perfil ya está siendo utilizado por otro dispositivo o se ha alcanzado el límite de la cuenta.";
                if (string.Equals(conflict?.Code, "profile_in_use", StringComparison.OrdinalIgnoreCase))
                    Error += " Cierra esa sesión desde Ajustes → Dispositivos.";
                else if (string.Equals(conflict?.Code, "account_connection_limit", StringComparison.OrdinalIgnoreCase))
                    Error += " Cierra una sesión o espera a que caduque.";
                AuthRequired = false;
                LastError = ClientErrorInfo.Describe(conflict?.Code, Error, conflict?.TraceId, conflict?.RetryAfter);
                throw new ProfileSessionInUseException(Error, conflict?.Code, conflict?.Active, conflict?.Limit);
            }

            // Perfil con PIN: la API no abre sesión sin validarlo. La UI debe pedir el PIN.
            if (response.StatusCode == HttpStatusCode.Locked)
            {
                // 423 Locked carries the remote profile id so the UI can ask for the PIN of that
                // profile.
                var needsPin = await ReadConflictAsync(response, ct);
                Error = needsPin?.Error ?? "Este perfil tiene PIN. Escríbelo para entrar.";
                AuthRequired = false;
                LastError = ClientErrorInfo.Describe("profile_pin_required", Error, needsPin?.TraceId);
                throw new ProfilePinRequiredException(Error, remote.ProfileId);
            }

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Only this branch sets AuthRequired and raises Changed before throwing; Current
                // is left as it was.
                Error = "La sesión de la cuenta ha caducado. Vuelve a iniciar sesión para sincronizar.";
                AuthRequired = true;
                LastError = ClientErrorInfo.Describe("auth_required", Error);
                Changed?.Invoke();
                throw new ProfileSessionAuthException(Error);
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var limit = await ReadConflictAsync(response, ct);
                // A Retry-After delta is rounded up to whole seconds, with a minimum of 1: 0.2 s
                // gives 1 and 2.1 s gives 3. A header that is missing or given as a date gives
                // null.
                TimeSpan? delta = response.Headers.RetryAfter?.Delta;
                int? seconds = delta.HasValue ? Math.Max(1, (int)Math.Ceiling(delta.Value.TotalSeconds)) : null;
                Error = limit?.Error ?? "El servidor recibió demasiadas solicitudes. Espera unos segundos.";
                LastError = ClientErrorInfo.Describe("rate_limited", Error, limit?.TraceId, seconds);
                throw new ProfileSessionInUseException(Error, "rate_limited");
            }

            // Any other non-success status throws HttpRequestException, which SwitchToProfileAsync
            // handles in its generic catch.
            response.EnsureSuccessStatusCode();

            var state = await response.Content.ReadFromJsonAsync<ProfileSessionState>(ct)
                        ?? throw new InvalidOperationException("SyncApi devolvió una sesión vacía.");
            // The state is stored before Changed is raised, so handlers see the new session and
            // ActiveRemoteProfileId.
            Current = state;
            _activeLocalProfileId = local.Id;
            _api.ActiveRemoteProfileId = state.ProfileId;
            Save(state, local.Id);
            Error = null;
            AuthRequired = false;
            // A fresh timestamp lets calls within the next 30 seconds skip the heartbeat.
            _lastConfirmedAt = DateTimeOffset.UtcNow;
            // Both branches above disposed any earlier timer, so only one timer exists after this.
            StartHeartbeat();
            Changed?.Invoke();
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await StopCoreAsync(ct); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs without the gate. It restarts when there is no session or the active profile changed.
    /// Otherwise it sends a heartbeat only when the last confirmation is older than 30 seconds, and
    /// restarts when that heartbeat fails for any reason, transient ones included.
    /// </summary>
    public async Task EnsureValidAsync(CancellationToken ct = default)
    {
        var local = _profiles.ActiveProfile;
        if (Current is null || !string.Equals(_activeLocalProfileId, local.Id, StringComparison.OrdinalIgnoreCase))
        {
            await StartForActiveProfileAsync(ct);
            return;
        }
        // Periodically confirm the session with the server so a profile that a
        // newer device took over does not remain locally active.
        if (!RecentlyConfirmed && !await HeartbeatAsync())
        {
            await StartForActiveProfileAsync(ct);
        }
    }

    private async Task StopCoreAsync(CancellationToken ct)
    {
        // The timer is disposed first so no new ticks start while the session is torn down.
        _heartbeat?.Dispose();
        _heartbeat = null;
        var state = Current;
        if (state is not null && _api.IsConfigured)
        {
            // The response status is not checked. Errors are swallowed unless cancellation was
            // requested, in which case the exception propagates and the local state below is not
            // cleared.
            try
            {
                using var resp = await _api.SendAuthorizedAsync(HttpMethod.Delete,
                    $"/api/sessions/{state.SessionId}", ct: ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Remote cleanup is best-effort. Local logout must never be blocked by a close race.
            }
        }
        // Removes the persisted session stored under the profile that owned it.
        if (_activeLocalProfileId is not null) _store.Remove(Key(_activeLocalProfileId));
        Current = null;
        _activeLocalProfileId = null;
        _api.ActiveRemoteProfileId = null;
        _lastConfirmedAt = DateTimeOffset.MinValue;
        Changed?.Invoke();
    }

    /// <summary>
    /// The callback discards the task, so the timer thread does not wait for the request.
    /// </summary>
    private void StartHeartbeat()
        => _heartbeat = new Timer(
            _ => _ = HeartbeatAsync(),
            null,
            HeartbeatInterval,
            HeartbeatInterval);

    /// <summary>
    /// Returns true only on a success status. It returns false with no session, on a non-rejecting
    /// error status, on HttpRequestException, or after a rejection. It uses CancellationToken.None
    /// so a tick cannot be cancelled.
    /// </summary>
    internal async Task<bool> HeartbeatAsync()
    {
        var state = Current;
        if (state is null) return false;
        try
        {
            using var response = await _api.SendAuthorizedAsync(HttpMethod.Post,
                $"/api/sessions/{state.SessionId}/heartbeat", ct: CancellationToken.None);
            // Sólo se descarta la sesión cuando el servidor la rechaza de forma fiable
            // (caducada / revocada / invalidada por otro dispositivo). NO se descarta
            // por otros fallos (timeout, 5xx…): esos transitorios serían falsos positivos.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound
                or HttpStatusCode.Conflict)
            {
                // A session replaced meanwhile is not the one the server rejected.
                if (!ReferenceEquals(Current, state)) return false;
                // The ReferenceEquals checks before and after reading the body keep a session that
                // a concurrent start installed from being wiped.
                _lastConfirmedAt = DateTimeOffset.MinValue;
                _heartbeat?.Dispose();
                _heartbeat = null;
                var localProfileId = _activeLocalProfileId;
                var conflict = await ReadConflictAsync(response, CancellationToken.None);
                if (!ReferenceEquals(Current, state)) return false;
                Current = null;
                _activeLocalProfileId = null;
                if (localProfileId is not null) _store.Remove(Key(localProfileId));
                Error = !string.IsNullOrWhiteSpace(conflict?.Error)
                    ? conflict.Error
                    : "La sesión del perfil ha caducado o fue revocada. Otro dispositivo puede haber tomado el hueco o se alcanzó el límite de conexiones de la cuenta.";
                // Without a server code, 401 maps to auth_required and 404 or 409 to session_lost;
                // AuthRequired itself is not set here.
                var code = conflict?.Code;
                if (string.IsNullOrWhiteSpace(code))
                    code = response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "session_lost";
                LastError = ClientErrorInfo.Describe(code, Error, conflict?.TraceId, conflict?.RetryAfter);
                Changed?.Invoke();
                // La UI debe distinguir "sesión perdida" de "no accede a internet".
                SessionLost?.Invoke(LastError);
                return false;
            }
            if (response.IsSuccessStatusCode)
            {
                _lastConfirmedAt = DateTimeOffset.UtcNow;
                return true;
            }
            return false;
        }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>
    /// A 30-second window; while _lastConfirmedAt is MinValue it is always false.
    /// </summary>
    private bool RecentlyConfirmed
        => Current is not null && DateTimeOffset.UtcNow - _lastConfirmedAt < TimeSpan.FromSeconds(30);

    // Cuerpo de error del servidor: error + código + límites + traza.
    private sealed record SessionConflict(
        string? Error, string? Code, int? Limit, int? Active,
        string? TraceId = null, int? RetryAfter = null);

    /// <summary>
    /// Never returns null: a missing, null or unreadable body yields a record holding only the
    /// trace id. The X-Trace-Id header takes precedence over a TraceId in the body. Exceptions of
    /// other types propagate.
    /// </summary>
    private static async Task<SessionConflict?> ReadConflictAsync(HttpResponseMessage response, CancellationToken ct)
    {
        SessionConflict? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<SessionConflict>(ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException)
        {
            // El status code y la cabecera de trazabilidad siguen identificando el fallo.
        }
        var trace = response.Headers.TryGetValues("X-Trace-Id", out var values)
            ? values.FirstOrDefault()
            : null;
        return body is null
            ? new SessionConflict(null, null, null, null, trace)
            : body with { TraceId = trace ?? body.TraceId };
    }

    /// <summary>
    /// For example, profile "abc" maps to "seltarel.syncApi.session.abc".
    /// </summary>
    private string Key(string profileId) => SessionPrefix + profileId;
    /// <summary>
    /// Overwrites any earlier session stored for the same profile.
    /// </summary>
    private void Save(ProfileSessionState state, string profileId) => _store.Set(Key(profileId), JsonSerializer.Serialize(state));

    /// <summary>
    /// Stops the session, which includes the remote DELETE, before disposing the client and the
    /// gate; only cancellation from StopAsync is ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(); } catch (OperationCanceledException) { }
        _http.Dispose();
        _gate.Dispose();
    }
}

/// <summary>
/// Code, Active and Limit come from the 409 body, or Code is "rate_limited" for a 429.
/// </summary>
public sealed class ProfileSessionInUseException(
    string message, string? code = null, int? active = null, int? limit = null)
    : InvalidOperationException(message)
{
    public string? Code { get; } = code;
    public int? Active { get; } = active;
    public int? Limit { get; } = limit;
}

/// <summary>
/// RemoteProfileId is Guid.Empty when SwitchToProfileAsync raises this offline, since no remote
/// profile was resolved.
/// </summary>
public sealed class ProfilePinRequiredException(string message, Guid remoteProfileId)
    : InvalidOperationException(message)
{
    public Guid RemoteProfileId { get; } = remoteProfileId;
}

/// <summary>La sesion de la cuenta caduco. No es un conflicto de perfil: el
/// usuario debe volver a iniciar sesion.</summary>
public sealed class ProfileSessionAuthException(string message) : InvalidOperationException(message)
{
    /// <summary>Codigo de error local que permite a la UI detectar, por tipo,
    /// una caducidad de sesion sin comparar mensajes.</summary>
    public string Code => "auth_required";
}

/// <summary>
/// Process-wide async mutex per key, with keys compared ignoring case; semaphores are created on
/// first use and never removed.
/// </summary>
public static class ProfileStateLock
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireAsync(string key, CancellationToken ct = default)
    {
        var gate = Gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Releaser(gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked makes repeated or concurrent Dispose calls release the semaphore only
            // once.
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
