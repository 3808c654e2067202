// Stand-in for the sync/account server: the HTTP helpers its endpoints share (error bodies in the
// shape the client reads, bearer-token checks, JSON bodies, ids and time-zone labels).
using System.Globalization;
using System.Text.Json;

namespace SyncServer;

/// <summary>The account and device a valid access token belongs to.</summary>
public readonly record struct Caller(Account Account, Guid DeviceId);

public static class Api
{
    /// <summary>Error body as the client reads it: "error" (message) and "code", plus any extra fields.</summary>
    public static IResult Error(int status, string code, string message, IReadOnlyDictionary<string, object?>? extra = null)
    {
        var body = new Dictionary<string, object?> { ["error"] = message, ["code"] = code };
        if (extra is not null)
            foreach (var pair in extra) body[pair.Key] = pair.Value;
        return Results.Json(body, statusCode: status);
    }

    public static IResult Unauthorized()
        => Error(StatusCodes.Status401Unauthorized, "unauthorized", "La sesión de la cuenta no es válida. Vuelve a iniciar sesión.");

    public static IResult ProfileNotFound()
        => Error(StatusCodes.Status404NotFound, "profile_not_found", "El perfil no existe en esta cuenta.");

    /// <summary>
    /// Checks the bearer token; the caller must hold state.Gate. A valid token also marks its
    /// device as seen now.
    /// </summary>
    public static bool TryAuthenticate(HttpContext context, ServerState state, out Caller caller)
    {
        caller = default;
        state.Prune();
        var header = context.Request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var value = header[prefix.Length..].Trim();
        if (!state.AccessTokens.TryGetValue(value, out var token)) return false;
        if (!token.Account.Devices.TryGetValue(token.DeviceId, out var device) || device.RevokedAt is not null) return false;
        device.LastSeenAt = state.Now;
        caller = new Caller(token.Account, token.DeviceId);
        return true;
    }

    /// <summary>Reads a JSON body; a missing or malformed body gives null.</summary>
    public static async Task<T?> ReadBodyAsync<T>(HttpRequest request) where T : class
    {
        try
        {
            if (request.ContentLength == 0) return null;
            return await request.ReadFromJsonAsync<T>(DataFile.Options, request.HttpContext.RequestAborted);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or BadHttpRequestException)
        {
            return null;
        }
    }

    public static IResult BadBody() => Error(StatusCodes.Status400BadRequest, "invalid_request", "La petición no es válida.");

    /// <summary>Accepts a Guid in any of the usual forms ("N" with 32 digits, or with hyphens).</summary>
    public static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;

    /// <summary>
    /// The requester's UTC offset, from a label such as "UTC-6", "UTC2" or "UTC+5:30", or from
    /// minutes as JavaScript's getTimezoneOffset gives them (positive west of UTC). Anything else
    /// counts as UTC.
    /// </summary>
    public static TimeSpan ParseOffset(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.StartsWith("UTC", StringComparison.OrdinalIgnoreCase) || text.StartsWith("GMT", StringComparison.OrdinalIgnoreCase))
        {
            var rest = text[3..].Trim();
            if (rest.Length == 0) return TimeSpan.Zero;
            var sign = 1;
            if (rest[0] is '+' or '-') { sign = rest[0] == '-' ? -1 : 1; rest = rest[1..]; }
            var parts = rest.Split(':');
            if (int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours) && hours <= 14)
            {
                var minutes = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) && m < 60 ? m : 0;
                return sign * new TimeSpan(hours, minutes, 0);
            }
            return TimeSpan.Zero;
        }
        return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var west) && Math.Abs(west) <= 14 * 60
            ? TimeSpan.FromMinutes(-west)
            : TimeSpan.Zero;
    }

    /// <summary>An absolute URL as given; a path is resolved against the address the request came to.</summary>
    public static string? Absolute(HttpRequest request, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https") return url;
        return $"{request.Scheme}://{request.Host}{request.PathBase}/{url.TrimStart('/')}";
    }

    /// <summary>Dotted versions compared part by part ("1.10" is newer than "1.9"); unreadable parts count as 0.</summary>
    public static int CompareVersions(string? left, string? right)
    {
        static int[] Parts(string? version) => (version ?? string.Empty)
            .Split('.', '-', '+')
            .Select(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .ToArray();
        var a = Parts(left);
        var b = Parts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    public static string FormatDate(DateTimeOffset value)
        => value.UtcDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
