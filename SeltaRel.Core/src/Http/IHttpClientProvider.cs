namespace SeltaRel.Core.Http;

/// <summary>Provides the preconfigured HTTP clients used by the app.</summary>
public interface IHttpClientProvider
{
    HttpClient Standard { get; }
    HttpClient Light { get; }
    HttpClient V3 { get; }
    /// <summary>
    /// ApiClientKind names only Standard, Light and V3, so these two clients are never picked
    /// through that enum.
    /// </summary>
    HttpClient Images { get; }
    HttpClient Downloads { get; }
}
