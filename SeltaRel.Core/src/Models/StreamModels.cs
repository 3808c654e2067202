/*
 * Immutable records for a resolved stream link and an expiring playback ticket.
 */
namespace SeltaRel.Core.Models;

public sealed record StreamLink(
    string? Url,
    string? Format = null,
    int? StatusCode = null,
    string? Message = null,
    string? MimeType = null,
    IReadOnlyDictionary<string, string>? Headers = null)
{
    /// <summary>
    /// Needs Url to parse as an absolute URI; relative or blank values fail.
    /// </summary>
    public bool IsPlayable => !string.IsNullOrWhiteSpace(Url) && Uri.TryCreate(Url, UriKind.Absolute, out _);
}

public sealed record PlaybackTicket(string Kind, string Id, string Url, string Format, DateTimeOffset ExpiresAt);
