/*
 * Describes device-link login data: the codes, verification URL, expiry and interval a start
 * returns, a wrapper pairing that start with an error, and stored code details.
 */
namespace SeltaRel.Core.Services;

public sealed record DeviceLinkLoginStart(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    DateTimeOffset ExpiresAt,
    int IntervalSeconds);

/// <summary>
/// MaskedCode keeps two leading and three trailing characters once Usercode exceeds four, so
/// "ABCDE" shows as "AB••••••CDE".
/// </summary>
public sealed class UserCodeInfo
{
    public required string Usercode { get; init; }
    public required string RawId { get; init; }
    public required string Platform { get; init; }
    public required string Source { get; init; }

    /// <summary>Masked middle for display: TG••••••ABC</summary>
    public string MaskedCode =>
        Usercode.Length > 4
            ? Usercode[..2] + "••••••" + Usercode[^3..]
            : Usercode;
}

public sealed record DeviceLinkLoginStartResult(
    DeviceLinkLoginStart? Start,
    string? Error = null);
