using SeltaRel.Core.Models;

namespace SeltaRel.Core.Http;

/// <summary>
/// A failed call to the content/licence API. Message keeps the technical detail for logs;
/// <see cref="UserMessage"/> is the Spanish text the pages show.
/// </summary>
public sealed class SeltaRelApiException : Exception
{
    public SeltaRelApiException(
        string message,
        int? statusCode = null,
        Uri? endpoint = null,
        bool isNetworkError = false,
        Exception? innerException = null,
        bool isCircuitOpen = false,
        string? code = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Endpoint = endpoint;
        IsNetworkError = isNetworkError;
        IsCircuitOpen = isCircuitOpen;
        Code = code;
    }

    /// <summary>HTTP status of the answer; null when no answer arrived.</summary>
    public int? StatusCode { get; }

    public Uri? Endpoint { get; }

    /// <summary>True when the server could not be reached at all.</summary>
    public bool IsNetworkError { get; }

    /// <summary>True when the circuit breaker refused the call without sending it.</summary>
    public bool IsCircuitOpen { get; }

    /// <summary>Machine-readable error code from the body (e.g. "profile_playing"), if any.</summary>
    public string? Code { get; }

    /// <summary>How long the breaker keeps the circuit open, for <see cref="CircuitOpen"/> errors.</summary>
    public TimeSpan? RetryAfter { get; private init; }

    public string UserMessage
    {
        get
        {
            if (IsCircuitOpen)
            {
                var seconds = Math.Max(1, (int)Math.Ceiling(RetryAfter?.TotalSeconds ?? 0));
                return $"El servicio no responde. Se volverá a intentar en {seconds} s.";
            }
            if (IsNetworkError) return "No se pudo conectar con el servicio. Revisa tu conexión a internet.";
            // The account server's playback refusals read as everywhere else in the app.
            if (Code is "profile_playing" or "account_connection_limit") return ClientErrorInfo.Describe(Code).Message;
            return StatusCode switch
            {
                401 or 403 => "El servicio rechazó el acceso. Vuelve a iniciar sesión.",
                404 => "El contenido no está disponible.",
                408 => "El servicio tardó demasiado en responder.",
                429 => "Demasiadas solicitudes. Espera un momento e inténtalo de nuevo.",
                >= 500 => "El servicio no está disponible en este momento. Inténtalo más tarde.",
                _ when IsReadable(Message) => Message,
                _ => "El servicio devolvió un error inesperado."
            };
        }
    }

    public static SeltaRelApiException CircuitOpen(TimeSpan retryAfter) =>
        new("El circuito del proveedor está abierto.", isCircuitOpen: true) { RetryAfter = retryAfter };

    public static SeltaRelApiException Network(Uri? endpoint, Exception inner) =>
        new($"Error de red: {inner.Message}", null, endpoint, isNetworkError: true, innerException: inner);

    /// <summary>Raw bodies ("HTTP 400", JSON) are not shown to users; plain sentences are.</summary>
    private static bool IsReadable(string message) =>
        !string.IsNullOrWhiteSpace(message) &&
        !message.StartsWith("HTTP ", StringComparison.Ordinal) &&
        !message.TrimStart().StartsWith('{') &&
        !message.TrimStart().StartsWith('<');
}
