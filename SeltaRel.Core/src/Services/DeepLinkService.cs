namespace SeltaRel.Core.Services;

/// <summary>Traduce URLs externas <c>raltatec://ruta?consulta</c> a rutas internas de navegación.</summary>
public sealed class DeepLinkService
{
    private readonly object _gate = new();
    private string? _pending;

    /// <summary>Se dispara cuando llega un enlace mientras la app está en ejecución.</summary>
    public event Action<string>? Received;

    /// <summary>Registra un enlace entrante y notifica a los suscriptores.</summary>
    public void Handle(string? url)
    {
        var route = Normalize(url);
        if (route is null) return;
        // A newer link overwrites one not yet taken, so TakePending only ever returns the latest.
        lock (_gate) _pending = route;
        Received?.Invoke(route);
    }

    /// <summary>Recoge el enlace que arrancó la app. Idempotente: cada uno se entrega una sola vez.</summary>
    public string? TakePending()
    {
        lock (_gate)
        {
            var route = _pending;
            _pending = null;
            return route;
        }
    }

    /// <summary>
    /// Only absolute URLs with the raltatec or seltarel scheme, in any case, produce a route.
    /// Anything else returns null, and Handle then neither stores it nor raises Received.
    /// </summary>
    private static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Scheme, "raltatec", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, "seltarel", StringComparison.OrdinalIgnoreCase)))
            return null;

        // "raltatec://watch/</path>" reparte el primer segmento entre host y ruta; reunirlo.
        var host = uri.Host;
        var path = uri.PathAndQuery;
        if (string.IsNullOrWhiteSpace(path) || path == "/")
            return string.IsNullOrWhiteSpace(host) || host.Equals("watch", StringComparison.OrdinalIgnoreCase) ? "/home" : "/" + host;
        var segment = string.IsNullOrWhiteSpace(host) ? string.Empty : host;
        return "/" + segment + path;
    }
}
