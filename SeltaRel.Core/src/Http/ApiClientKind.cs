namespace SeltaRel.Core.Http;

/// <summary>Selects which configured HTTP client an API request goes through.</summary>
public enum ApiClientKind
{
    /// <summary>
    /// Each member matches a same-named client on IHttpClientProvider. Images and Downloads have no
    /// member here, so an API request cannot select them.
    /// </summary>
    Standard,
    Light,
    V3
}
