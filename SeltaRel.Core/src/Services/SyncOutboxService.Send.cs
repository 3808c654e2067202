using System.Net;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed partial class SyncOutboxService
{
    /// <summary>
    /// Sends one change. When the server refuses the profile session the change carries (403, 404,
    /// 409 or 410: revoked, lost or taken over), the session is confirmed or reopened once and the
    /// change is sent again with the new session id, provided that session still belongs to the
    /// change's remote profile. A 401 (the account token could not be renewed) is an auth failure.
    /// </summary>
    private async Task<SendResult> TrySendWithSessionRecoveryAsync(SyncChangeInput change, string pendingId, CancellationToken ct)
    {
        var first = await TrySendOnceAsync(change, ct);
        if (first.Result is not null) { return first.Result; }

        _logger.LogInformation("Cambio {PendingId} rechazado por sesión de perfil (HTTP {Status}); se intenta recuperar la sesión", pendingId, (int?)first.Status);
        try
        {
            await _sessions.EnsureValidAsync(ct);
        }
        catch (ProfileSessionAuthException exception) { return SendResult.AuthFailed(exception.Message); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return SendResult.Failed("No se pudo recuperar la sesión de perfil: " + exception.Message);
        }

        var session = _sessions.Current;
        if (session is null || session.ProfileId != change.ProfileId)
        {
            return SendResult.Failed("La sesión de perfil ya no corresponde a este cambio.");
        }
        if (session.SessionId == change.SessionId)
        {
            // The same session was confirmed again, so the refusal was not about the session.
            return first.Status == HttpStatusCode.Forbidden
                ? SendResult.AuthFailed("HTTP 403")
                : SendResult.Failed($"HTTP {(int?)first.Status}");
        }

        var retry = await TrySendOnceAsync(change with { SessionId = session.SessionId }, ct);
        return retry.Result ?? SendResult.Failed($"HTTP {(int?)retry.Status}");
    }

    /// <summary>
    /// A null Result means the server refused the session and recovery may help; Status is then
    /// the refusing status.
    /// </summary>
    private async Task<(SendResult? Result, HttpStatusCode? Status)> TrySendOnceAsync(SyncChangeInput change, CancellationToken ct)
    {
        try
        {
            await _sync.PushChangeAsync(change, ct);
            return (SendResult.Success, HttpStatusCode.OK);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized)
        {
            return (SendResult.AuthFailed("HTTP 401"), exception.StatusCode);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone)
        {
            return (null, exception.StatusCode);
        }
        catch (SyncApiException exception) when (exception.IsAuthenticationError)
        {
            return (SendResult.AuthFailed(exception.Message), exception.StatusCode);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (SendResult.Failed(exception.Message), (exception as HttpRequestException)?.StatusCode);
        }
    }
}
