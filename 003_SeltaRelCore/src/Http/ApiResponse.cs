using System.Net;

namespace SeltaRel.Core.Http;

/// <summary>A completed API call: the HTTP status, the raw body and the address that answered.</summary>
public sealed record ApiResponse(HttpStatusCode StatusCode, string? Body, Uri? Endpoint = null)
{
    public bool IsSuccess => (int)StatusCode is >= 200 and < 300;
}
