// Stand-in for the sync/account server: the account's profiles (create, rename, delete, PIN check),
// profile sessions (open with the PIN and the account's connection limit, heartbeat, close, close
// the others) and playback presence.
namespace SyncServer;

public static class ProfileEndpoints
{
    private const int MaxNameLength = 40;

    private sealed record ProfileRequest(string? Name, string? Avatar, string? AccentColor, bool? IsGuest, bool? IsKids, int? KidsMaxAge);
    private sealed record PinRequest(string? Pin, Guid? DeviceId);
    private sealed record SessionRequest(string? DeviceName);
    private sealed record PresenceRequest(
        Guid? DeviceId, string? DeviceName, string? ContentId, string? Title, string? Kind, string? SeriesId,
        string? SeriesTitle, int? SeasonNumber, int? EpisodeNumber, string? PosterUrl,
        double PositionSeconds, double DurationSeconds, bool IsPlaying);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/profiles", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                return Results.Json(caller.Account.Profiles.Select(profile => state.ProfileDto(profile, caller.DeviceId)).ToArray());
            }
        });

        app.MapPost("/api/profiles", async (HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<ProfileRequest>(context.Request);
            if (body is null) return Api.BadBody();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var name = body.Name?.Trim() ?? string.Empty;
                if (InvalidName(name) is { } invalid) return invalid;
                if (NameTaken(caller.Account, name, null) is { } taken) return taken;
                var profile = new Profile
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    Avatar = string.IsNullOrWhiteSpace(body.Avatar) ? "user" : body.Avatar.Trim(),
                    AccentColor = string.IsNullOrWhiteSpace(body.AccentColor) ? "#6C63FF" : body.AccentColor.Trim(),
                    IsGuest = body.IsGuest ?? false,
                    IsKids = body.IsKids ?? false,
                    KidsMaxAge = body.IsKids == true ? body.KidsMaxAge : null
                };
                caller.Account.Profiles.Add(profile);
                return Results.Json(state.ProfileDto(profile, caller.DeviceId), statusCode: 201);
            }
        });

        app.MapMethods("/api/profiles/{profileId:guid}", ["PATCH"], async (Guid profileId, HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<ProfileRequest>(context.Request);
            if (body is null) return Api.BadBody();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Find(caller.Account, profileId) is not { } profile) return Api.ProfileNotFound();
                if (body.Name is not null)
                {
                    var name = body.Name.Trim();
                    if (InvalidName(name) is { } invalid) return invalid;
                    if (NameTaken(caller.Account, name, profile) is { } taken) return taken;
                    profile.Name = name;
                }
                if (!string.IsNullOrWhiteSpace(body.Avatar)) profile.Avatar = body.Avatar.Trim();
                if (!string.IsNullOrWhiteSpace(body.AccentColor)) profile.AccentColor = body.AccentColor.Trim();
                if (body.IsKids is { } kids)
                {
                    profile.IsKids = kids;
                    profile.KidsMaxAge = kids ? body.KidsMaxAge : null;
                }
                return Results.Json(state.ProfileDto(profile, caller.DeviceId));
            }
        });

        app.MapDelete("/api/profiles/{profileId:guid}", (Guid profileId, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Find(caller.Account, profileId) is not { } profile) return Api.ProfileNotFound();
                // Everything kept for the profile goes with it.
                caller.Account.Profiles.Remove(profile);
                caller.Account.SportsFavorites.Remove(profile.Id);
                foreach (var session in state.Sessions.Values.Where(item => item.ProfileId == profile.Id).ToArray())
                    state.Sessions.Remove(session.Id);
                foreach (var key in state.Presence.Keys.Where(key => key.ProfileId == profile.Id).ToArray())
                    state.Presence.Remove(key);
                foreach (var key in state.PinUnlocks.Keys.Where(key => key.ProfileId == profile.Id).ToArray())
                    state.PinUnlocks.Remove(key);
                state.Changes.RemoveAll(change => change.ProfileId == profile.Id);
                return Results.NoContent();
            }
        });

        app.MapPost("/api/profiles/{profileId:guid}/pin/verify", async (Guid profileId, HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<PinRequest>(context.Request);
            if (body is null) return Api.BadBody();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Find(caller.Account, profileId) is not { } profile) return Api.ProfileNotFound();
                if (!profile.HasPin) return Results.NoContent();
                if (!profile.CheckPin(body.Pin))
                    return Api.Error(403, "invalid_pin", "PIN incorrecto.");
                // The device that gave the right PIN may open the profile for a while.
                state.PinUnlocks[(profile.Id, caller.DeviceId)] = state.Now + ServerState.PinUnlockLifetime;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/profiles/{profileId:guid}/sessions", async (Guid profileId, HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<SessionRequest>(context.Request) ?? new SessionRequest(null);
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var account = caller.Account;
                if (Find(account, profileId) is not { } profile) return Api.ProfileNotFound();
                if (profile.HasPin && !state.PinUnlocks.ContainsKey((profile.Id, caller.DeviceId)))
                    return Api.Error(423, "profile_pin_required", "Este perfil tiene PIN. Escríbelo para entrar.");

                // A device holds one profile session at a time: opening one closes its others.
                foreach (var own in state.Sessions.Values.Where(item => item.Account == account && item.DeviceId == caller.DeviceId).ToArray())
                    state.Sessions.Remove(own.Id);

                var others = state.Sessions.Values.Where(item => item.Account == account).ToArray();
                if (others.FirstOrDefault(item => item.ProfileId == profile.Id) is { } holder)
                    return Api.Error(409, "profile_in_use",
                        $"El perfil «{profile.Name}» ya está abierto en «{holder.DeviceName}».",
                        new Dictionary<string, object?> { ["limit"] = account.Data.MaxConnections, ["active"] = others.Length });
                var activeDevices = others.Select(item => item.DeviceId).Distinct().Count();
                if (activeDevices >= account.Data.MaxConnections)
                    return Api.Error(409, "account_connection_limit",
                        $"La cuenta ya usa sus {account.Data.MaxConnections} conexión(es) simultánea(s).",
                        new Dictionary<string, object?> { ["limit"] = account.Data.MaxConnections, ["active"] = activeDevices });

                var device = account.Devices[caller.DeviceId];
                var session = new ProfileSession
                {
                    Id = Guid.NewGuid(),
                    Account = account,
                    ProfileId = profile.Id,
                    DeviceId = caller.DeviceId,
                    DeviceName = string.IsNullOrWhiteSpace(body.DeviceName) ? device.Name : body.DeviceName.Trim(),
                    LastSeenAt = state.Now
                };
                state.Sessions[session.Id] = session;
                return Results.Json(SessionDto(session));
            }
        });

        app.MapPost("/api/profiles/{profileId:guid}/sessions/close-others", (Guid profileId, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Find(caller.Account, profileId) is not { } profile) return Api.ProfileNotFound();
                // Without a device to keep, every session of the profile is closed.
                var keep = Api.ParseGuid(context.Request.Query["deviceId"]);
                var closing = state.Sessions.Values.Where(item => item.ProfileId == profile.Id && item.DeviceId != keep).ToArray();
                foreach (var session in closing) state.Sessions.Remove(session.Id);
                return Results.Json(new { closed = closing.Length });
            }
        });

        app.MapPost("/api/sessions/{sessionId:guid}/heartbeat", (Guid sessionId, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (!state.Sessions.TryGetValue(sessionId, out var session) || session.Account != caller.Account || session.DeviceId != caller.DeviceId)
                    return Api.Error(404, "session_lost", "La sesión del perfil se cerró o caducó.");
                session.LastSeenAt = state.Now;
                return Results.Json(SessionDto(session));
            }
        });

        app.MapDelete("/api/sessions/{sessionId:guid}", (Guid sessionId, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (!state.Sessions.TryGetValue(sessionId, out var session) || session.Account != caller.Account)
                    return Api.Error(404, "session_lost", "La sesión del perfil ya estaba cerrada.");
                state.Sessions.Remove(sessionId);
                return Results.NoContent();
            }
        });

        app.MapPut("/api/profiles/{profileId:guid}/presence", async (Guid profileId, HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<PresenceRequest>(context.Request);
            if (body is null) return Api.BadBody();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (Find(caller.Account, profileId) is not { } profile) return Api.ProfileNotFound();
                var key = (profile.Id, caller.DeviceId);
                // A report without content is the "stopped" report: the device no longer plays.
                if (string.IsNullOrWhiteSpace(body.ContentId))
                {
                    state.Presence.Remove(key);
                    return Results.NoContent();
                }
                state.Presence[key] = new Presence(caller.DeviceId, body.DeviceName, body.ContentId, body.Title, body.Kind,
                    body.SeriesId, body.SeriesTitle, body.SeasonNumber, body.EpisodeNumber, body.PosterUrl,
                    Math.Max(0, body.PositionSeconds), Math.Max(0, body.DurationSeconds), body.IsPlaying, state.Now);
                return Results.NoContent();
            }
        });
    }

    private static Profile? Find(Account account, Guid profileId) => account.Profiles.FirstOrDefault(profile => profile.Id == profileId);

    private static IResult? InvalidName(string name)
        => name.Length is 0 or > MaxNameLength
            ? Api.Error(400, "invalid_name", $"El nombre del perfil debe tener entre 1 y {MaxNameLength} caracteres.")
            : null;

    private static IResult? NameTaken(Account account, string name, Profile? self)
        => account.Profiles.Any(profile => profile != self && profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ? Api.Error(409, "profile_exists", $"Ya existe un perfil llamado «{name}».")
            : null;

    private static object SessionDto(ProfileSession session) => new
    {
        sessionId = session.Id,
        profileId = session.ProfileId,
        deviceId = session.DeviceId,
        lastSeenAt = session.LastSeenAt
    };
}
