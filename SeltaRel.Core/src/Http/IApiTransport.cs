namespace SeltaRel.Core.Http;

/// <summary>Sends JSON API requests relative to the active backend base address.</summary>
public interface IApiTransport
{
    Uri ActiveBaseUri { get; }

    /// <summary>
    /// relativePath is taken relative to ActiveBaseUri. jsonBody is nullable, so a request may
    /// carry no body.
    /// </summary>
    Task<ApiResponse> SendAsync(
        HttpMethod method,
        string relativePath,
        string? jsonBody,
        ApiClientKind clientKind,
        CancellationToken cancellationToken);
}
