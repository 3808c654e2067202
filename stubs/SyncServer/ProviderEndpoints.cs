// Stand-in for the sync/account server in its role as the content provider's licence server. The
// licence and the subscription are always refused: no account, setting, date or file of this
// stand-in makes them valid. The catalogue and playback endpoints are not served, because the
// program reaches them only behind a valid licence (its demo mode has its own catalogue).
namespace SyncServer;

public static class ProviderEndpoints
{
    private const string RefusedMessage = "El proveedor no ha habilitado el contenido para esta cuenta. Contacta con tu distribuidor.";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/provider/license", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                return Results.Json(new { isValid = false, message = RefusedMessage, statusText = "invalid", expiresAt = (DateTimeOffset?)null });
            }
        });

        app.MapGet("/api/provider/subscriber", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                return Results.Json(new
                {
                    usercode = caller.Account.Username,
                    isValid = false,
                    statusText = "invalid",
                    planName = (string?)null,
                    expiresText = (string?)null,
                    expiresAt = (DateTimeOffset?)null,
                    notices = new[] { new { message = RefusedMessage, title = "Sin licencia", severity = "warning" } }
                });
            }
        });

        // The provider's published app version (beta=true also considers beta builds), or 404.
        app.MapGet("/api/provider/version", (HttpContext context, ServerState state) =>
        {
            var beta = bool.TryParse(context.Request.Query["beta"], out var value) && value;
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                var latest = state.Data.ProviderVersions
                    .Where(item => !string.IsNullOrWhiteSpace(item.Version) && (beta || !item.Beta))
                    .OrderByDescending(item => item.Version, Comparer<string>.Create(Api.CompareVersions))
                    .FirstOrDefault();
                if (latest is null) return Api.Error(404, "version_not_found", "El proveedor no ha publicado ninguna versión.");
                return Results.Json(new
                {
                    version = latest.Version,
                    downloadUrl = Api.Absolute(context.Request, latest.DownloadUrl),
                    message = latest.Message,
                    notes = latest.Notes,
                    mandatory = latest.Mandatory
                });
            }
        });
    }
}
