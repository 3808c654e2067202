/*
 * Turns exceptions and server error codes into Spanish user-facing error records holding a display
 * code, title, message, suggested action, retry flag, optional wait time and trace id.
 * FromException picks a lowercase code from the exception type, and for HTTP failures from the
 * status code, then hands it to Describe. Describe normalizes the code and builds the record from
 * a fixed table, keeping the caller's message only for some codes. The computed properties then
 * format the code and trace id for display and copying, and hide the code for entries found in
 * SelfExplanatoryCodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SeltaRel.Core.Services;

namespace SeltaRel.Core.Models;

/// <summary>
/// Code holds the uppercase display code chosen by Describe, not the raw input. Retryable defaults
/// to true, and only the table arms that pass false mark an error as final.
/// </summary>
public sealed record ClientErrorInfo(
    string Code,
    string Title,
    string Message,
    string Action = "",
    bool Retryable = true,
    int? RetryAfterSeconds = null,
    string? TraceId = null)
{
    /// <summary>
    /// Joins the trace id when present; for example, "NETWORK_ERROR" with trace "abc" gives
    /// "NETWORK_ERROR · abc", and a null or blank trace gives just "NETWORK_ERROR".
    /// </summary>
    public string CodeLine
        => string.IsNullOrWhiteSpace(TraceId)
        ? Code
        : $"{Code} · {TraceId}";

    /// <summary>
    /// The set compares ignoring case, so an uppercase code such as "PROFILE_IN_USE" matches its
    /// lowercase entry "profile_in_use" and is hidden. Codes without an entry, including "UNKNOWN",
    /// stay visible.
    /// </summary>
    public bool ShowCode
        => !SelfExplanatoryCodes.Contains(Code.Trim());

    /// <summary>
    /// Empty when the code is hidden; otherwise a leading space plus the parenthesized CodeLine,
    /// such as " (UNKNOWN · abc)", meant to be appended to other text.
    /// </summary>
    public string SupportSuffix
        => ShowCode
        ? $" ({CodeLine})"
        : string.Empty;

    /// <summary>
    /// Builds a plain-text block with newline separators that always includes the code and message,
    /// adding a "Trace:" line only when a trace id is present.
    /// </summary>
    public string CopyText
        => string.IsNullOrWhiteSpace(TraceId)
        ? $"Codigo: {Code}\n{Message}"
        : $"Codigo: {Code}\nTrace: {TraceId}\n{Message}";

    /// <summary>
    /// Arms are tested top to bottom and the first match wins. An HttpRequestException with status
    /// 401 or 429 is caught by its guarded arm before the general HTTP arm turns it into
    /// network_error. A TaskCanceledException is reported as a timeout with a fixed message, and
    /// anything else falls through to "unknown".
    /// </summary>
    public static ClientErrorInfo FromException(Exception exception, string? traceId = null)
        => exception switch
        {
            ProfileSessionInUseException inUse
                => Describe(inUse.Code, inUse.Message, traceId),

            ProfileSessionAuthException
                => Describe("auth_required", exception.Message, traceId),

            ProfilePinRequiredException
                => Describe("profile_pin_required", exception.Message, traceId),

            ProfileErrorException pin
                => Describe(pin.Code, pin.Message, traceId),

            HttpRequestException http when http.StatusCode == HttpStatusCode.Unauthorized
                => Describe("auth_required", "La sesión de la cuenta ha caducado.", traceId),

            HttpRequestException http when http.StatusCode == HttpStatusCode.TooManyRequests
                => Describe("rate_limited", exception.Message, traceId),

            HttpRequestException http
                => Describe("network_error", http.Message, traceId),

            TaskCanceledException
                => Describe("network_error", "La petición tardó demasiado.", traceId),

            _
                => Describe("unknown", exception.Message, traceId)
        };

    /// <summary>
    /// The message argument is used only by the provider, request, playback and fallback arms, and
    /// fixed texts replace it elsewhere. retryAfterSeconds is kept only by rate_limited,
    /// provider_rate_limited and the fallback. The trace id is copied into every result unchanged.
    /// </summary>
    public static ClientErrorInfo Describe(
        string? code,
        string? message = null,
        string? traceId = null,
        int? retryAfterSeconds = null)
    {
        // A null code becomes empty, and trimming plus lowercasing lets " Rate_Limited " match
        // "rate_limited". An empty or unmatched code reaches the UNKNOWN fallback.
        var normalized = (code ?? string.Empty).Trim().ToLowerInvariant();

        // Several inputs can share one result: the three session codes map to SESSION_LOST, and
        // "unauthorized" and "auth_required" both map to AUTH_REQUIRED. For rate_limited, a wait
        // of 30 inserts "Espera 30 segundos" into the message, while null or 0 fails the "> 0"
        // pattern and uses the generic wording.
        return normalized switch
        {
            "profile_in_use"
                => new(
                    "PROFILE_IN_USE",
                    "Perfil en uso",
                    "Este perfil se está reproduciendo en otro dispositivo. Ciérralo allí o elige otro perfil.",
                    Action: "Elegir otro perfil",
                    TraceId: traceId),

            "profile_pin_required"
                => new(
                    "PROFILE_PIN_REQUIRED",
                    "Perfil protegido",
                    "Este perfil tiene PIN. Elige el perfil y escribe su PIN para entrar.",
                    Action: "Elegir perfil",
                    TraceId: traceId),

            "profile_playing"
                => new(
                    "PROFILE_PLAYING",
                    "Perfil reproduciendo",
                    "Este perfil ya está reproduciendo en otro dispositivo. Ciérralo allí para continuar.",
                    Action: "Entendido",
                    TraceId: traceId),

            "account_connection_limit"
                => new(
                    "ACCOUNT_LIMIT",
                    "Límite de conexiones alcanzado",
                    "Tu cuenta ya usa todas sus conexiones simultáneas. Cierra la reproducción de otro dispositivo e inténtalo de nuevo.",
                    Action: "Ver dispositivos",
                    TraceId: traceId),

            "session_revoked" or "session_required" or "session_lost"
                => new(
                    "SESSION_LOST",
                    "Sesión cerrada",
                    "La sesión de este perfil se cerró porque se abrió en otro dispositivo, se alcanzó el límite de la cuenta o el servidor la revocó.",
                    Action: "Volver a entrar",
                    TraceId: traceId),

            "unauthorized" or "auth_required"
                => new(
                    "AUTH_REQUIRED",
                    "Sesión caducada",
                    "La sesión de la cuenta ya no es válida. Vuelve a iniciar sesión para continuar.",
                    Action: "Iniciar sesión",
                    Retryable: false,
                    TraceId: traceId),

            "account_inactive"
                => new(
                    "ACCOUNT_INACTIVE",
                    "Cuenta inactiva",
                    "La cuenta está inactiva o venció. Contacta con el administrador.",
                    Action: "Contactar soporte",
                    Retryable: false,
                    TraceId: traceId),

            "rate_limited"
                => new(
                    "RATE_LIMITED",
                    "Demasiadas solicitudes",
                    retryAfterSeconds is > 0
                        ? $"El servidor recibió demasiadas peticiones. Espera {retryAfterSeconds} segundos y vuelve a intentarlo."
                        : "El servidor recibió demasiadas peticiones. Espera unos segundos y vuelve a intentarlo.",
                    Action: "Reintentar",
                    RetryAfterSeconds: retryAfterSeconds,
                    TraceId: traceId),

            "provider_no_url"
                => new(
                    "PROVIDER_NO_URL",
                    "El proveedor no devolvió el contenido",
                    string.IsNullOrWhiteSpace(message)
                        ? "El proveedor no entregó un enlace de reproducción para este título. Puede estar caído o no tenerlo disponible."
                        : message!,
                    Action: "Reintentar",
                    TraceId: traceId),

            "provider_auth"
                => new(
                    "PROVIDER_AUTH",
                    "Licencia del proveedor no válida",
                    "El proveedor rechazó la licencia o la sesión. Contacta con el administrador.",
                    Action: "Contactar soporte",
                    Retryable: false,
                    TraceId: traceId),

            "provider_rejected"
                => new(
                    "PROVIDER_REJECTED",
                    "El proveedor rechazó la reproducción",
                    "Suele pasar cuando la línea tiene todas sus conexiones ocupadas. Cierra la app en otras pantallas, espera un minuto y vuelve a intentarlo.",
                    Action: "Reintentar",
                    TraceId: traceId),

            "provider_not_found"
                => new(
                    "PROVIDER_NOT_FOUND",
                    "Contenido no disponible",
                    "El proveedor ya no tiene este contenido disponible.",
                    Action: "Volver",
                    Retryable: false,
                    TraceId: traceId),

            "provider_error"
                => new(
                    "PROVIDER_ERROR",
                    "Proveedor no disponible",
                    string.IsNullOrWhiteSpace(message)
                        ? "El proveedor no está respondiendo en este momento."
                        : message!,
                    Action: "Reintentar",
                    TraceId: traceId),

            "invalid_request"
                => new(
                    "INVALID_REQUEST",
                    "Solicitud no válida",
                    string.IsNullOrWhiteSpace(message)
                        ? "Falta el contenido que se quiere reproducir."
                        : message!,
                    Action: "Volver",
                    Retryable: false,
                    TraceId: traceId),

            "provider_rate_limited"
                => new(
                    "PROVIDER_RATE_LIMITED",
                    "Proveedor ocupado",
                    string.IsNullOrWhiteSpace(message)
                        ? "El proveedor pidió esperar antes de entregar más contenido."
                        : message!,
                    Action: "Reintentar",
                    RetryAfterSeconds: retryAfterSeconds,
                    TraceId: traceId),

            "profile_missing"
                => new(
                    "PROFILE_MISSING",
                    "Perfil no encontrado",
                    "El perfil local no existe en el servidor. Sincroniza los perfiles o crea uno nuevo.",
                    Action: "Sincronizar perfiles",
                    TraceId: traceId),

            "network_error"
                => new(
                    "NETWORK_ERROR",
                    "Sin conexión",
                    "No se pudo contactar con el servidor. Revisa tu conexión e inténtalo de nuevo.",
                    Action: "Reintentar",
                    TraceId: traceId),

            "playback_error"
                => new(
                    "PLAYBACK_ERROR",
                    "No se pudo reproducir",
                    string.IsNullOrWhiteSpace(message)
                        ? "El reproductor no pudo abrir este contenido."
                        : message!,
                    Action: "Reintentar",
                    TraceId: traceId),

            _
                => new(
                    "UNKNOWN",
                    "Algo salió mal",
                    string.IsNullOrWhiteSpace(message)
                        ? "Ocurrió un error inesperado. Vuelve a intentarlo."
                        : message!,
                    Action: "Reintentar",
                    RetryAfterSeconds: retryAfterSeconds,
                    TraceId: traceId)
        };
    }

    /// <summary>
    /// Lists the input-style codes whose display code adds nothing for the user; ShowCode checks
    /// the final display code against it ignoring case.
    /// </summary>
    private static readonly HashSet<string> SelfExplanatoryCodes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "profile_in_use",
            "profile_playing",
            "account_connection_limit",
            "session_required",
            "session_lost",
            "session_revoked",
            "auth_required",
            "unauthorized",
            "account_inactive",
            "rate_limited",
            "network_error",
            "profile_pin_required"
        };

}
