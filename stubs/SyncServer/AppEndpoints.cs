// Stand-in for the sync/account server: app-level endpoints. Notices, referrals and releases come
// from the data file and the caller's account; crash reports, client metrics and connection tests
// are accepted and kept in memory; the connection test also downloads a block of test bytes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyncServer;

public static class AppEndpoints
{
    /// <summary>The expiry notice shows from this many days before the account's expiry.</summary>
    private static readonly TimeSpan ExpiryWarning = TimeSpan.FromDays(7);
    private const int MaxReportBytes = 256 * 1024;
    private const int MaxTestBytes = 16 * 1024 * 1024;

    public static void Map(WebApplication app)
    {
        // The client reads only the status of this answer.
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));

        app.MapGet("/api/app/notices", (HttpContext context, ServerState state) =>
        {
            var platform = context.Request.Query["platform"].ToString().Trim();
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                var now = state.Now;
                var data = state.Data;
                var announcements = data.Announcements
                    .Where(item => (item.StartsAt is null || item.StartsAt <= now) && (item.EndsAt is null || item.EndsAt > now))
                    .Where(item => item.Platforms.Count == 0 || item.Platforms.Contains(platform, StringComparer.OrdinalIgnoreCase))
                    .Select(item => new
                    {
                        id = item.Id ?? ServerState.StableId("notice:" + item.Title + "\n" + item.Message).ToString("N"),
                        title = item.Title,
                        message = item.Message,
                        kind = item.Kind,
                        actionLabel = item.ActionLabel,
                        actionUrl = item.ActionUrl,
                        endsAt = item.EndsAt
                    })
                    .ToArray();
                return Results.Json(new { announcements, expiry = ExpiryNotice(data, caller.Account, now), support = data.Support });
            }
        });

        app.MapGet("/api/app/referrals", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                return Results.Json(Referrals(state.Data.ReferralProgram, caller.Account.Data.Referral, state.Now));
            }
        });

        // Asked without a token: the newest published release for the platform, or 404.
        app.MapGet("/api/app/releases/{platform}", (string platform, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (LatestRelease(state, platform) is not { } release)
                    return Api.Error(404, "release_not_found", "No hay versiones publicadas para esta plataforma.");
                return Results.Json(new
                {
                    platform = release.Platform,
                    version = release.Version,
                    downloadUrl = Api.Absolute(context.Request, release.DownloadUrl),
                    notes = release.Notes,
                    mandatory = release.Mandatory,
                    minimumVersion = release.MinimumVersion,
                    publishedAt = release.PublishedAt
                });
            }
        });

        app.MapGet("/api/app/download/{platform}", (string platform, HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
                if (LatestRelease(state, platform) is not { DownloadUrl: { Length: > 0 } url })
                    return Api.Error(404, "release_not_found", "No hay descarga publicada para esta plataforma.");
                return Results.Json(new { url = Api.Absolute(context.Request, url) });
            }
        });

        // A release's download path on this server: a small archive generated from the release.
        app.MapGet("/download/{**file}", (HttpContext context, ServerState state) =>
        {
            var requested = Api.Absolute(context.Request, context.Request.Path.Value);
            ReleaseData? release;
            lock (state.Gate)
                release = state.Data.Releases.FirstOrDefault(item => Api.Absolute(context.Request, item.DownloadUrl) == requested);
            if (release is null) return Api.Error(404, "download_not_found", "No hay ninguna descarga publicada en esta dirección.");
            using var archive = new MemoryStream();
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
            using (var writer = new StreamWriter(zip.CreateEntry("LEEME.txt").Open()))
                writer.Write($"Versión {release.Version} ({release.Platform}) del servidor stand-in.\n{release.Notes}\n");
            return Results.File(archive.ToArray(), "application/zip", Path.GetFileName(context.Request.Path.Value));
        });

        app.MapPost("/api/crash", async (HttpContext context, ServerState state) =>
        {
            var body = await ReadJsonObjectAsync(context.Request);
            if (body is null || !HasText(body.Value, "message"))
                return Api.Error(400, "invalid_report", "El informe de fallo no es válido.");
            lock (state.Gate)
                state.Keep(state.Crashes, new KeptReport(null, null, state.Now, body.Value.GetRawText()));
            return Results.NoContent();
        });

        // The token is optional here: metrics from a signed-out device are kept without an account.
        app.MapPost("/api/client-metrics", async (HttpContext context, ServerState state) =>
        {
            var body = await ReadJsonObjectAsync(context.Request);
            if (body is null || !HasText(body.Value, "event"))
                return Api.Error(400, "invalid_metric", "La métrica no es válida.");
            var deviceId = Api.ParseGuid(context.Request.Headers["X-Device-Id"]);
            lock (state.Gate)
            {
                var username = Api.TryAuthenticate(context, state, out var caller) ? caller.Account.Username : null;
                state.Keep(state.Metrics, new KeptReport(username, deviceId ?? (username is null ? null : caller.DeviceId), state.Now, body.Value.GetRawText()));
            }
            return Results.NoContent();
        });

        app.MapPost("/api/app/connection-test", async (HttpContext context, ServerState state) =>
        {
            var body = await ReadJsonObjectAsync(context.Request);
            if (body is null || !HasText(body.Value, "verdict"))
                return Api.Error(400, "invalid_report", "El resultado de la prueba no es válido.");
            lock (state.Gate)
            {
                if (!Api.TryAuthenticate(context, state, out var caller)) return Api.Unauthorized();
                state.Keep(state.ConnectionTests, new KeptReport(caller.Account.Username, caller.DeviceId, state.Now, body.Value.GetRawText()));
            }
            return Results.NoContent();
        });

        // The download half of the connection test: a block of the requested size, never cached.
        app.MapGet("/api/app/connection-test", (HttpContext context, ServerState state) =>
        {
            lock (state.Gate)
                if (!Api.TryAuthenticate(context, state, out _)) return Api.Unauthorized();
            var size = int.TryParse(context.Request.Query["bytes"], out var requested) ? Math.Clamp(requested, 1, MaxTestBytes) : 1024 * 1024;
            context.Response.Headers.CacheControl = "no-store";
            return Results.Bytes(RandomNumberGenerator.GetBytes(size), "application/octet-stream");
        });
    }

    private static ReleaseData? LatestRelease(ServerState state, string platform)
    {
        var now = state.Now;
        return state.Data.Releases
            .Where(release => release.Platform.Equals(platform.Trim(), StringComparison.OrdinalIgnoreCase)
                              && !string.IsNullOrWhiteSpace(release.Version)
                              && (release.PublishedAt is null || release.PublishedAt <= now))
            .OrderByDescending(release => release.Version, Comparer<string>.Create(Api.CompareVersions))
            .FirstOrDefault();
    }

    /// <summary>The account's expiry notice once it is within the warning window (or already past).</summary>
    private static object? ExpiryNotice(DataFile data, Account account, DateTimeOffset now)
    {
        if (account.Data.ExpiresAt is not { } expiresAt || expiresAt - now > ExpiryWarning) return null;
        var left = expiresAt - now;
        var expired = left <= TimeSpan.Zero;
        var days = expired ? 0 : (int)left.TotalDays;
        var date = Api.FormatDate(expiresAt);
        return new
        {
            expiresAt,
            daysLeft = days,
            hoursLeft = expired ? 0 : (int)left.TotalHours,
            expired,
            demo = false,
            title = expired ? "Tu cuenta venció" : days == 0 ? "Tu cuenta vence hoy" : $"Tu cuenta vence en {days} día(s)",
            message = expired
                ? $"La cuenta venció el {date}. Pide a tu distribuidor que la renueve."
                : $"La cuenta vence el {date}. Renueva para no perder el acceso.",
            actionLabel = string.IsNullOrWhiteSpace(data.RenewUrl) ? null : "Renovar",
            actionUrl = string.IsNullOrWhiteSpace(data.RenewUrl) ? null : data.RenewUrl
        };
    }

    /// <summary>
    /// Every Goal paid referrals earn one free month; at most MaxRewardsPerYear rewards count in
    /// any 365 days. Months already applied to the account are no longer due.
    /// </summary>
    private static object Referrals(ReferralProgramData program, ReferralData? referral, DateTimeOffset now)
    {
        var goal = Math.Max(1, program.Goal);
        var maxPerYear = Math.Max(0, program.MaxRewardsPerYear);
        if (referral is null || string.IsNullOrWhiteSpace(referral.Code))
        {
            return new
            {
                available = false, code = "", shareUrl = "", shareText = "", goal, maxRewardsPerYear = maxPerYear,
                inCycle = 0, toNext = goal, pending = 0, rewardsDue = 0, rewardsLastYear = 0, monthsEarned = 0,
                capReached = false, message = "Tu cuenta todavía no tiene un código para recomendar."
            };
        }

        var paid = referral.Referred
            .Where(item => item.Status.Equals("paid", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.At ?? now)
            .Order()
            .ToArray();
        var pending = referral.Referred.Count - paid.Length;
        var counted = new List<DateTimeOffset>();
        for (var completed = goal; completed <= paid.Length; completed += goal)
        {
            var at = paid[completed - 1];
            if (counted.Count(previous => at - previous < TimeSpan.FromDays(365)) < maxPerYear) counted.Add(at);
        }
        var lastYear = counted.Count(at => now - at < TimeSpan.FromDays(365));
        var inCycle = paid.Length % goal;
        var code = referral.Code.Trim();
        var shareUrl = program.ShareUrl?.Replace("{code}", Uri.EscapeDataString(code)) ?? string.Empty;
        var capReached = lastYear >= maxPerYear;
        return new
        {
            available = true,
            code,
            shareUrl,
            shareText = shareUrl.Length > 0 ? $"Pide tu demo gratis con mi código {code}: {shareUrl}" : $"Pide tu demo gratis con mi código {code}.",
            goal,
            maxRewardsPerYear = maxPerYear,
            inCycle,
            toNext = goal - inCycle,
            pending,
            rewardsDue = Math.Max(0, counted.Count - referral.MonthsApplied),
            rewardsLastYear = lastYear,
            monthsEarned = counted.Count,
            capReached,
            message = capReached
                ? "Alcanzaste el máximo de meses gratis de este año."
                : $"Te faltan {goal - inCycle} recomendación(es) pagada(s) para tu próximo mes gratis."
        };
    }

    private static async Task<JsonElement?> ReadJsonObjectAsync(HttpRequest request)
    {
        if (request.ContentLength > MaxReportBytes) return null;
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool HasText(JsonElement body, string name)
    {
        foreach (var property in body.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString());
        return false;
    }
}
