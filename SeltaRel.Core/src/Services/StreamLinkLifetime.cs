using System.Globalization;

namespace SeltaRel.Core.Services;

/// <summary>
/// Lee y interpreta la vida útil de un enlace HLS firmado a partir de su URL:
/// el parámetro <c>validminutes</c> o, en su defecto, una firma con
/// expiración. Sirve para programar la renovación preventiva del enlace.
/// </summary>
public static class StreamLinkLifetime
{
    /// <summary>
    /// Nombre del parámetro de vigencia (minutos, entero en <c>1..240</c>);
    /// tiene prioridad frente a los enlaces firmados.
    /// </summary>
    public const string ParameterName = "validminutes";

    /// <summary>
    /// Fracción de la vida útil tras la cual se programa la renovación.
    /// </summary>
    private const double RefreshFactor = 0.8;

    private const int MinMinutes = 1;
    private const int MaxMinutes = 240;

    /// <summary>
    /// Piso del término proporcional del delay programado.
    /// </summary>
    private static readonly TimeSpan MinimumDelay = TimeSpan.FromSeconds(30);

    // "e" (Expires) + "s" (Signature) juntos identifican un enlace firmado
    // con expiración.
    private const string ExpiresParameter = "e";
    private const string SignatureParameter = "s";

    /// <summary>
    /// Devuelve la vida útil anunciada por la URL del enlace, o <c>null</c> si
    /// no se puede inferir sin duda (URL vacía/no absoluta, sin parámetros de
    /// consulta, sin el parámetro <see cref="ParameterName"/> ni firmas
    /// reconocidas, o con un valor fuera de rango / mal formado). Nunca
    /// devuelve un valor por defecto silencioso: el llamador decide cómo
    /// degradar cuando no hay dato.
    /// </summary>
    public static TimeSpan? TryGetLifetime(string? url) => TryGetLifetimeAt(url, DateTimeOffset.UtcNow);

    private static TimeSpan? TryGetLifetimeAt(string? url, DateTimeOffset reference)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Query))
        {
            return null;
        }

        // The first validminutes pair decides. A malformed or out-of-range value returns null
        // without trying the signed form. Pairs with no '=' or an empty name are skipped.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var name = Uri.UnescapeDataString(pair[..separator]);
            if (!name.Equals(ParameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var raw = Uri.UnescapeDataString(pair[(separator + 1)..]);
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) &&
                minutes >= MinMinutes &&
                minutes <= MaxMinutes
                ? TimeSpan.FromMinutes(minutes)
                : null;
        }

        // The signed form is only consulted when no validminutes parameter is present.
        return TryGetSignedExpiry(uri, out var expiresAt)
            ? SignedExpiryLifetime(expiresAt, reference)
            : null;
    }

    /// <summary>
    /// Reconoce un enlace firmado por sus dos parámetros: <c>e</c> es el epoch
    /// de expiración (UTC) y <c>s</c> la firma.
    /// </summary>
    private static bool TryGetSignedExpiry(Uri uri, out DateTimeOffset expiresAt)
    {
        expiresAt = default;
        long? epoch = null;
        var hasSignature = false;

        // e and s match case-sensitively. The last parsable e wins, and an s with an empty value
        // still counts as a signature.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var name = Uri.UnescapeDataString(pair[..separator]);
            var value = Uri.UnescapeDataString(pair[(separator + 1)..]);
            if (name.Equals(ExpiresParameter, StringComparison.Ordinal))
            {
                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    epoch = parsed;
                }
            }
            else if (name.Equals(SignatureParameter, StringComparison.Ordinal))
            {
                hasSignature = true;
            }
        }

        if (!hasSignature || !epoch.HasValue)
        {
            return false;
        }

        expiresAt = DateTimeOffset.FromUnixTimeSeconds(epoch.Value);
        return true;
    }

    /// <summary>
    /// Convierte un vencimiento firmado absoluto en una vigencia relativa al
    /// instante de referencia: positiva mientras el enlace siga vigente,
    /// mínima (1 s) si ya caducó y <c>null</c> si supera las 24 h.
    /// </summary>
    private static TimeSpan? SignedExpiryLifetime(DateTimeOffset expiresAt, DateTimeOffset reference)
    {
        // This is measured against the given reference instant, so later reference instants on the
        // same link give shrinking values.
        var remaining = expiresAt - reference;
        if (remaining <= TimeSpan.Zero)
        {
            // An expired link yields a tiny lifetime rather than null, so the delay math still
            // schedules a near-immediate renewal.
            return TimeSpan.FromSeconds(1);
        }

        return remaining <= TimeSpan.FromHours(24)
            ? remaining
            : null;
    }

    /// <summary>
    /// Delay para programar el repreparado preventivo: el menor entre
    /// <c>RefreshFactor * vida</c> (recortado al piso de
    /// <see cref="MinimumDelay"/>) y <c>vida − min(30 s, 20 % de la vida)</c>.
    /// <c>null</c> cuando <see cref="TryGetLifetime"/> no puede determinar la
    /// vida útil o el límite no es positivo.
    /// </summary>
    public static TimeSpan? GetRefreshDelay(string? url) => GetRefreshDelayAt(url, DateTimeOffset.UtcNow);

    private static TimeSpan? GetRefreshDelayAt(string? url, DateTimeOffset reference)
    {
        if (TryGetLifetimeAt(url, reference) is not { } lifetime)
        {
            return null;
        }

        // For 60 minutes, 80% is 48 min and the hard limit is 59 min 30 s, so 48 min is used. For
        // 20 s, 80% is 16 s raised to 30 s and the hard limit is 16 s, so 16 s wins. The floor
        // applies only to the proportional term.
        var eightyPercent = TimeSpan.FromTicks((long)(lifetime.Ticks * RefreshFactor));
        if (eightyPercent < MinimumDelay)
        {
            eightyPercent = MinimumDelay;
        }

        // The margin is capped at 20% so a short lifetime is not used up entirely; a 1 s lifetime
        // keeps 0.8 s.
        var thirtySecondsEarly = TimeSpan.FromSeconds(Math.Min(30, lifetime.TotalSeconds * 0.2));
        var hardLimit = lifetime - thirtySecondsEarly;
        if (hardLimit <= TimeSpan.Zero)
        {
            return null;
        }

        return eightyPercent < hardLimit ? eightyPercent : hardLimit;
    }

    /// <summary>
    /// Tiempo restante hasta el hito de renovación, medido desde el instante
    /// de carga (<paramref name="loadedAt"/>); nunca negativo. <c>null</c> si
    /// el delay no se puede calcular.
    /// </summary>
    public static TimeSpan? GetRemainingDelay(string? url, DateTimeOffset loadedAt, DateTimeOffset? now = null)
    {
        if (GetRefreshDelayAt(url, loadedAt) is not { } delay)
        {
            return null;
        }

        // A loadedAt in the future lengthens the wait beyond the delay.
        var remaining = delay - ((now ?? DateTimeOffset.UtcNow) - loadedAt);
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>
    /// Sin dato de vigencia no se difiere nada y se pide renovar; de lo
    /// contrario, se renueva cuando el hito programado ya se alcanzó.
    /// </summary>
    public static bool ShouldRenew(string? url, DateTimeOffset loadedAt, DateTimeOffset? now = null)
    {
        // With no lifetime data the link is renewed now rather than waited on.
        if (GetRefreshDelayAt(url, loadedAt) is not { } refreshDelay)
        {
            return true;
        }

        return GetRemainingDelay(url, loadedAt, now) is { } remaining
            ? remaining <= TimeSpan.Zero
            : false;
    }
}
