/*
 * Holds the data for linking a device to a sync service: a start result with codes, a link, an
 * expiry and a polling interval, and a poll result with a status and an optional account. An
 * exception carries the HTTP status, an error code and optional limit, expiry and retry details.
 */
using System.Net;

namespace SeltaRel.Core.Services;

public sealed record SyncDeviceLinkStart(string DeviceCode, string UserCode, string VerificationUrl, DateTimeOffset ExpiresAt, int IntervalSeconds);

public sealed record SyncDeviceLinkPoll(string Status, SyncAccountDto? Account = null, string? Message = null, int IntervalSeconds = 2);

public sealed class SyncApiException(HttpStatusCode statusCode, string code, string message, int? limit = null, int? active = null, DateTimeOffset? expiresAt = null, int? retryAfterSeconds = null) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    public int? Limit { get; } = limit;
    public int? Active { get; } = active;
    public DateTimeOffset? ExpiresAt { get; } = expiresAt;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    /// <summary>
    /// True only for 401 Unauthorized and 403 Forbidden, so any other status, such as 429, reads as
    /// false.
    /// </summary>
    public bool IsAuthenticationError => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}
