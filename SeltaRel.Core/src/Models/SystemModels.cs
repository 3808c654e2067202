/*
 * Immutable records for subscriber account details, dealer contacts, notices and license status;
 * SubscriberInfo works out its contact links and expiry from stored fields on every read.
 */
namespace SeltaRel.Core.Models;

public sealed record SystemNotice(string Message, string? Title = null, string? Severity = null);

public sealed record SubscriberInfo
{
    public string Usercode { get; init; } = string.Empty;
    public bool? IsValid { get; init; }
    public string? StatusText { get; init; }
    public string? PlanName { get; init; }
    public string? ExpiresText { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? DealerName { get; init; }
    public string? DealerPhone { get; init; }
    public string? DealerWhatsApp { get; init; }
    public string? DealerEmail { get; init; }
    public IReadOnlyList<SystemNotice> Notices { get; init; } = [];
    public string? RawJson { get; init; }

    public string? WhatsAppUrl
    {
        get
        {
            // Falls back to DealerPhone only when DealerWhatsApp is null, not when it is empty;
            // "+1 (555) 010" yields "1555010".
            var digits = OnlyDigits(DealerWhatsApp ?? DealerPhone);
            return string.IsNullOrEmpty(digits) ? null : $"https://wa.me/{digits}";
        }
    }

    public string? MailUrl => string.IsNullOrWhiteSpace(DealerEmail) ? null : $"mailto:{DealerEmail}";

    /// <summary>
    /// A null ExpiresAt counts as not expired, and the check uses the current UTC time on each
    /// read.
    /// </summary>
    public bool IsExpired => ExpiresAt is { } expiresAt && expiresAt < DateTimeOffset.UtcNow;

    /// <summary>
    /// char.IsDigit also keeps non-ASCII decimal digits.
    /// </summary>
    private static string OnlyDigits(string? value)
        => string.IsNullOrEmpty(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
}

public sealed record LicenseStatus(
    bool IsValid,
    string? Message = null,
    string? StatusText = null,
    DateTimeOffset? ExpiresAt = null);
