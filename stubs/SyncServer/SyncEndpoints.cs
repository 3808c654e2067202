// Stand-in for the sync/account server: the account's change log. Devices push changes made under
// an open profile session and pull, in order, every change after their cursor.
using System.Buffers.Binary;
using System.Globalization;

namespace SyncServer;

public static class SyncEndpoints
{
    /// <summary>The client reads pages of this size and stops at a shorter one.</summary>
    public const int PageSize = 500;

    private sealed record ChangeRequest(
        Guid ProfileId, Guid DeviceId, Guid SessionId, string? EntityType, string? EntityId,
        string? Operation, string? PayloadJson, DateTimeOffset? UpdatedAt);

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/sync/changes", (HttpContext context, ServerState state) =>
        {
            var raw = context.Request.Query["after"].ToString();
            long after = 0;
            if (raw.Length > 0 && !long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out after))
                return Api.Error(400, "invalid_cursor", "El cursor de sincronización no es válido.");
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var page = state.Changes
                    .Where(change => change.Account == caller.Account && change.ChangeId > after)
                    .OrderBy(change => change.ChangeId)
                    .Take(PageSize)
                    .Select(Dto)
                    .ToArray();
                return Results.Json(page);
            }
        });

        app.MapPost("/api/sync/changes", async (HttpContext context, ServerState state) =>
        {
            var body = await Api.ReadBodyAsync<ChangeRequest>(context.Request);
            if (body is null || string.IsNullOrWhiteSpace(body.EntityType) || string.IsNullOrWhiteSpace(body.EntityId)
                || body.Operation?.Trim().ToLowerInvariant() is not ("upsert" or "delete"))
                return Api.Error(400, "invalid_change", "El cambio no es válido.");
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                if (caller.Account.Profiles.All(profile => profile.Id != body.ProfileId)) return Api.ProfileNotFound();
                // Changes are taken only under the profile session this device holds for the profile.
                if (!state.Sessions.TryGetValue(body.SessionId, out var session)
                    || session.ProfileId != body.ProfileId || session.DeviceId != caller.DeviceId)
                    return Api.Error(409, "session_lost", "No hay una sesión abierta de este perfil en este dispositivo.");
                session.LastSeenAt = state.Now;

                var change = new SyncChange(
                    state.NextChangeId(),
                    caller.Account,
                    body.ProfileId,
                    caller.DeviceId,
                    body.EntityType.Trim(),
                    body.EntityId.Trim(),
                    body.Operation!.Trim().ToLowerInvariant(),
                    body.PayloadJson ?? string.Empty,
                    body.UpdatedAt ?? state.Now,
                    state.Now);
                state.Changes.Add(change);
                return Results.Json(Dto(change));
            }
        });
    }

    private static object Dto(SyncChange change)
    {
        var rowVersion = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(rowVersion, change.ChangeId);
        return new
        {
            changeId = change.ChangeId,
            profileId = change.ProfileId,
            deviceId = change.DeviceId,
            entityType = change.EntityType,
            entityId = change.EntityId,
            operation = change.Operation,
            payloadJson = change.PayloadJson,
            updatedAt = change.UpdatedAt,
            occurredAt = change.OccurredAt,
            rowVersion
        };
    }
}
