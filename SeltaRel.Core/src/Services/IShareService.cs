/*
 * Share contract where title and url are optional but text is required.
 */
namespace SeltaRel.Core.Services;

/// <summary>Native share sheet.</summary>
public interface IShareService
{
    bool IsSupported { get; }
    Task<bool> ShareAsync(string? title, string text, string? url, CancellationToken cancellationToken = default);
}
