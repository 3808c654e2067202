// Stand-in for the sync/account server: sign-in, token renewal and sign-out, the account, its
// devices and its favourite sports teams.
using System.Security.Cryptography;
using System.Text;

namespace SyncServer;

public static class AccountEndpoints
{
    private sealed record LoginRequest(Guid? DeviceId, string? DeviceName, string? Platform, string? Username, string? Password);
    private sealed record RefreshRequest(string? RefreshToken, Guid? DeviceId);
    private sealed record FavoritesRequest(List<FavoriteTeam>? Teams);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/auth/login", async (HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<LoginRequest>(context.Request);
            if (body is null || string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrEmpty(body.Password))
                return Api.Error(400, "invalid_request", "Escribe tu usuario y tu contraseña.");
            if (body.DeviceId is not { } deviceId || deviceId == Guid.Empty)
                return Api.Error(400, "invalid_request", "Falta el identificador del dispositivo.");

            lock (state.Gate)
            {
                state.Prune();
                if (!state.Accounts.TryGetValue(body.Username.Trim(), out var account) || !PasswordMatches(account, body.Password))
                    return Api.Error(401, "invalid_credentials", "Usuario o contraseña incorrectos.");
                if (!account.Data.Active)
                    return Api.Error(403, "account_inactive", "La cuenta está desactivada. Contacta con tu distribuidor.");
                var now = state.Now;
                if (account.IsExpiredAt(now))
                    return Api.Error(403, "account_expired",
                        $"La cuenta venció el {Api.FormatDate(account.Data.ExpiresAt!.Value)}. Pide a tu distribuidor que la renueve.",
                        new Dictionary<string, object?> { ["expiresAt"] = account.Data.ExpiresAt });

                // The device is recorded (or signed in again after a revocation) with what it reports.
                if (!account.Devices.TryGetValue(deviceId, out var device))
                {
                    device = new Device { Id = deviceId, FirstSeenAt = now };
                    account.Devices[deviceId] = device;
                }
                device.Name = string.IsNullOrWhiteSpace(body.DeviceName) ? device.Name : body.DeviceName.Trim();
                device.Platform = string.IsNullOrWhiteSpace(body.Platform) ? device.Platform : body.Platform.Trim();
                device.LastSeenAt = now;
                device.RevokedAt = null;

                var (access, refresh) = state.IssueTokens(account, deviceId);
                return Results.Json(state.AccountDto(account, deviceId, access, refresh));
            }
        });

        app.MapPost("/api/auth/refresh", async (HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<RefreshRequest>(context.Request);
            if (body is null || string.IsNullOrWhiteSpace(body.RefreshToken))
                return Api.BadBody();
            lock (state.Gate)
            {
                state.Prune();
                // A refresh token is good once, only for the device it was issued to, and only
                // while that device has not been revoked.
                if (!state.RefreshTokens.TryGetValue(body.RefreshToken, out var old)
                    || body.DeviceId != old.DeviceId
                    || !old.Account.Devices.TryGetValue(old.DeviceId, out var device)
                    || device.RevokedAt is not null)
                    return Api.Error(401, "invalid_refresh_token", "La sesión ya no es válida. Vuelve a iniciar sesión.");
                state.RefreshTokens.Remove(old.Value);
                device.LastSeenAt = state.Now;
                var (access, refresh) = state.IssueTokens(old.Account, old.DeviceId);
                return Results.Json(new { accessToken = access.Value, refreshToken = refresh.Value, expiresAt = access.ExpiresAt });
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                // Only the device that holds the token can sign itself out this way.
                var named = Api.ParseGuid(context.Request.Query["deviceId"]);
                if (named is { } id && id != caller.DeviceId)
                    return Api.Error(403, "forbidden", "Solo puedes cerrar la sesión de este dispositivo.");
                state.SignOutDevice(caller.Account, caller.DeviceId);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/account", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                return Results.Json(state.AccountDto(caller.Account, caller.DeviceId));
            }
        });

        app.MapGet("/api/account/devices", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var account = caller.Account;
                var devices = account.Devices.Values
                    .OrderByDescending(device => device.LastSeenAt)
                    .Select(device => new
                    {
                        deviceId = device.Id,
                        deviceName = device.Name,
                        platform = device.Platform,
                        lastSeenAt = device.LastSeenAt,
                        isActive = device.RevokedAt is null && state.IsSignedIn(account, device.Id),
                        revokedAt = device.RevokedAt,
                        activeSessions = state.Sessions.Values.Count(session => session.Account == account && session.DeviceId == device.Id),
                        isCurrent = device.Id == caller.DeviceId
                    })
                    .ToArray();
                return Results.Json(devices);
            }
        });

        app.MapPost("/api/account/devices/revoke-others", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var current = Api.ParseGuid(context.Request.Query["currentDeviceId"]) ?? caller.DeviceId;
                var account = caller.Account;
                var revoked = 0;
                foreach (var device in account.Devices.Values.Where(device => device.Id != current && device.RevokedAt is null))
                {
                    Revoke(state, account, device);
                    revoked++;
                }
                var remaining = account.Devices.Values.Count(device => device.Id != current && device.RevokedAt is null && state.IsSignedIn(account, device.Id));
                return Results.Json(new { revoked, remaining });
            }
        });

        app.MapPost("/api/account/devices/{deviceId}/revoke", (string deviceId, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Api.ParseGuid(deviceId) is not { } id || !caller.Account.Devices.TryGetValue(id, out var device))
                    return Api.Error(404, "device_not_found", "El dispositivo no pertenece a esta cuenta.");
                Revoke(state, caller.Account, device);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/account/sports/favorites", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (!TryFavoritesKey(context, caller, out var key)) return Api.ProfileNotFound();
                return Results.Json(caller.Account.SportsFavorites.TryGetValue(key, out var teams) ? teams.ToArray() : []);
            }
        });

        app.MapPut("/api/account/sports/favorites", async (HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<FavoritesRequest>(context.Request);
            if (body?.Teams is null) return Api.BadBody();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (!TryFavoritesKey(context, caller, out var key)) return Api.ProfileNotFound();
                // The list replaces the stored one; unnamed teams are dropped and a team named twice
                // in the same league is kept once.
                var teams = body.Teams
                    .Where(team => !string.IsNullOrWhiteSpace(team.Name))
                    .Select(team => team with { Name = team.Name.Trim() })
                    .DistinctBy(team => (team.Name.ToLowerInvariant(), (team.League ?? string.Empty).ToLowerInvariant()))
                    .ToList();
                caller.Account.SportsFavorites[key] = teams;
                return Results.Json(teams);
            }
        });
    }

    private static bool PasswordMatches(Account account, string password)
        => CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(account.Data.Password)),
            SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>A revoked device loses its tokens and profile sessions until it signs in again.</summary>
    private static void Revoke(ServerState state, Account account, Device device)
    {
        device.RevokedAt = state.Now;
        state.SignOutDevice(account, device.Id);
    }

    /// <summary>The list is the named profile's when a profileId is given (it must be the account's), else the account's.</summary>
    private static bool TryFavoritesKey(HttpContext context, Caller caller, out Guid key)
    {
        key = Guid.Empty;
        var raw = context.Request.Query["profileId"].ToString();
        if (string.IsNullOrWhiteSpace(raw)) return true;
        if (Api.ParseGuid(raw) is not { } id || caller.Account.Profiles.All(profile => profile.Id != id)) return false;
        key = id;
        return true;
    }
}
