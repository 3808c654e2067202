/*
 * Sends API requests through one of several base endpoints while a semaphore caps how many are in
 * flight. SendAsync takes a gate slot and walks the endpoint list, starting at the endpoint that
 * last answered. SendOnceAsync performs one HTTP exchange and turns transport failures, timeouts
 * and non-success statuses into SeltaRelApiException. Only failures flagged as network errors move
 * on to the next endpoint. The index of whichever endpoint answers is stored in _active, which all
 * concurrent callers share, so later requests start there.
 */
using System.Net;
using System.Text;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;

namespace SeltaRel.Core.Http;

/// <summary>
/// Sends the direct API's JSON requests to the options' endpoints, at most MaxConcurrentRequests at
/// a time. When an endpoint cannot be reached the next one is tried and, if it answers, stays active.
/// Non-success answers and failures are thrown as <see cref="SeltaRelApiException"/>.
/// </summary>
public sealed class ApiTransport : IApiTransport
{
    private readonly IReadOnlyList<Uri> _endpoints;
    private readonly IHttpClientProvider _clients;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Index into _endpoints of the endpoint that last answered. It is read and written with
    /// Volatile because concurrent SendAsync calls share it.
    /// </summary>
    private int _active;

    public ApiTransport(SeltaRelOptions options, IHttpClientProvider clients)
    {
        _endpoints = [.. options.BaseEndpoints.Select(endpoint => SeltaRelOptions.ToBaseUri(endpoint.ToString()))];
        _clients = clients;
        // SemaphoreSlim rejects a maximum of zero, so a setting of 0 or less still allows one
        // request at a time.
        var limit = Math.Max(1, options.MaxConcurrentRequests);
        _gate = new SemaphoreSlim(limit, limit);
    }

    /// <summary>Null when no endpoint is configured; callers fall back on their own.</summary>
    public Uri ActiveBaseUri => _endpoints.Count == 0 ? null! : _endpoints[Volatile.Read(ref _active)];

    public async Task<ApiResponse> SendAsync(HttpMethod method, string relativePath, string? jsonBody, ApiClientKind clientKind, CancellationToken cancellationToken)
    {
        if (_endpoints.Count == 0)
            throw new SeltaRelApiException("No hay ningún servidor configurado.", isNetworkError: true);
        var client = clientKind switch
        {
            ApiClientKind.Light => _clients.Light,
            ApiClientKind.V3 => _clients.V3,
            _ => _clients.Standard
        };
        // The wait happens before the try. A cancelled wait therefore never reaches the Release in
        // finally, which would add a slot the call never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var first = Volatile.Read(ref _active);
            SeltaRelApiException? failure = null;
            for (var attempt = 0; attempt < _endpoints.Count; attempt++)
            {
                // The walk wraps around. With three endpoints and _active at 1, attempts go to 1,
                // then 2, then 0, so every endpoint is tried once.
                var index = (first + attempt) % _endpoints.Count;
                // Trimming the leading slash keeps Uri from resolving the path against the host
                // root, which would drop any path in the base endpoint.
                var endpoint = new Uri(_endpoints[index], relativePath.TrimStart('/'));
                try
                {
                    var response = await SendOnceAsync(client, method, endpoint, jsonBody, cancellationToken);
                    // Recording the index only after an answer means later calls skip endpoints
                    // that just failed to respond.
                    Volatile.Write(ref _active, index);
                    return response;
                }
                catch (SeltaRelApiException exception) when (exception.IsNetworkError)
                {
                    // No answer from this endpoint: the next one is tried.
                    failure = exception;
                }
            }
            // failure is always set here: the list is non-empty, and each attempt either returns,
            // records a network failure, or throws out of the loop. Any exception not flagged
            // IsNetworkError, such as the timeout built with false, leaves at once without trying
            // another endpoint.
            throw failure!;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<ApiResponse> SendOnceAsync(HttpClient client, HttpMethod method, Uri endpoint, string? jsonBody, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, endpoint);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw SeltaRelApiException.Network(endpoint, exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is still live comes from the
            // client's own timeout. It is reported as 408 and not as a network error, so SendAsync
            // does not try another endpoint. When the caller cancelled, the exception passes
            // through unchanged.
            throw new SeltaRelApiException("El servicio tardó demasiado en responder.", (int)HttpStatusCode.RequestTimeout, endpoint, false, exception);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
                return new ApiResponse(body);
            // Only the first 300 characters of an error body become the message. A blank body
            // gives "HTTP" plus the status code, e.g. "HTTP 503".
            var detail = body.Length > 300 ? body[..300] : body;
            throw new SeltaRelApiException(
                string.IsNullOrWhiteSpace(detail) ? $"HTTP {(int)response.StatusCode}" : detail,
                (int)response.StatusCode, endpoint, code: SyncProviderApiClient.ReadCode(body));
        }
    }
}
