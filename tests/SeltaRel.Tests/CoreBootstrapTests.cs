/*
 * Checks how BootstrapService decides the licence at boot, using real account, code, cache and API
 * services wired in the constructor. Only two edges are faked: FakeTransport answers the content
 * API by path, and AccountServer answers the account request. Each test stores the subscriber code
 * with a local expiry through StoreCode and sets the transport's Licence, Subscriber or Failure
 * delegate. It then runs BootAsync and asserts on the result, on the shared SessionState and on
 * stored settings. xUnit builds a new instance per test, so every test gets its own MemoryStore
 * and its own temp folder under _root, which Dispose removes.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SeltaRel.Core.Api;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using SeltaRel.Core.Models;
using SeltaRel.Core.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// The licence decision at boot, through the real BootstrapService, SeltaRelApiClient and
/// MediaMapper; only the two network edges (the account server and the content API) are fakes.
/// </summary>
public sealed class CoreBootstrapTests : IDisposable
{
    private const string Code = "ABCD123456";
    /// <summary>
    /// A Guid in the name keeps concurrent test instances from sharing data or cache files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "seltarel-tests-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryStore _store = new();
    private readonly FakeTransport _transport = new();
    private readonly AppSettings _settings;
    private readonly SubscriberCodeService _codes;
    private readonly SessionState _session = new();
    private readonly BootstrapService _boot;

    public CoreBootstrapTests()
    {
        // This sync URL is never dialled: the HttpClient built below sends through AccountServer,
        // which looks only at the method and the path.
        var options = new SeltaRelOptions { ProviderMode = ProviderRouting.Direct, SyncApiBaseUrl = "http://127.0.0.1:9/" };
        var time = TimeProvider.System;
        var device = new TestDevice();
        var files = new DirectoryFileStore(Path.Combine(_root, "data"), Path.Combine(_root, "cache"));
        _settings = new AppSettings(_store, options);
        // The access token is stored before any service is built, so the account client treats the
        // device as signed in and boot goes on to the licence.
        _store.Set("seltarel.syncApi.accessToken", "token");
        // The services are built in dependency order. The same _session goes to
        // AccountSessionService, SeltaRelApiClient and BootstrapService, so the test's asserts on
        // _session see what boot set.
        var sync = new SyncApiClient(_store, device, new HttpClient(new AccountServer()));
        var profiles = new UserProfileService(_store, time);
        var sessions = new ProfileSessionClient(_store, sync, profiles, device, device);
        var outbox = new SyncOutboxService(_store, sync, profiles, sessions, NullLogger<SyncOutboxService>.Instance);
        var cache = new ResponseCache(files, NullLogger<ResponseCache>.Instance);
        _codes = new SubscriberCodeService(_settings, time, NullLogger<SubscriberCodeService>.Instance);
        var accounts = new AccountSessionService(_settings, _store, files, sync, _codes, profiles, sessions, outbox, cache, device,
            options, time, NullLogger<AccountSessionService>.Instance, _session);
        var breaker = new ProviderCircuitBreaker(options, time, NullLogger<ProviderCircuitBreaker>.Instance);
        var api = new SeltaRelApiClient(_transport, options, _settings, cache, new TimezoneService(TimeZoneInfo.Utc), _session, _codes, breaker,
            NullLogger<SeltaRelApiClient>.Instance);
        _boot = new BootstrapService(api, _codes, accounts, _settings, device, options, _session, cache, time, NullLogger<BootstrapService>.Instance);
    }

    public void Dispose()
    {
        // An IOException, such as from a file still held open, is swallowed so that cleanup cannot
        // fail a test that passed.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// The local expiry saved here is the only licence date boot has when the provider cannot be
    /// reached.
    /// </summary>
    private void StoreCode(DateTimeOffset? expiresAt) => _codes.Save(Code, expiresAt);

    /// <summary>
    /// The round-trip "O" format keeps the offset and fractional seconds, so the fake's dates parse
    /// back exactly.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.ToString("O");

    [Fact]
    public async Task ValidLicenceEndsReadyWithSubscriberAndProviderExpiry()
    {
        var expiry = DateTimeOffset.UtcNow.AddDays(20);
        StoreCode(DateTimeOffset.UtcNow.AddDays(2));
        // The triple-dollar raw string interpolates only inside triple braces, so the JSON's own
        // double braces stay literal. The provider says 20 days while the stored code says 2, and
        // the assert on SubscriberExpiresAt shows that the provider's date replaces the local one.
        _transport.Licence = () => $$$"""{"data":{"isValid":true,"status":"activo","expiresAt":"{{{Iso(expiry)}}}"}}""";
        // planName and dealer.name in this payload are the values checked as PlanName and
        // DealerName.
        _transport.Subscriber = () => """{"usercode":"ABCD123456","planName":"Plan Total","dealer":{"name":"Tienda Sur","phone":"555"}}""";

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.Ready, result.Status);
        Assert.True(_session.IsActivated);
        Assert.Equal("Plan Total", result.Subscriber?.PlanName);
        Assert.Equal("Tienda Sur", result.Subscriber?.DealerName);
        // The dates are compared in whole Unix seconds, so precision lost below a second in
        // parsing or storage cannot fail the test.
        Assert.Equal(expiry.ToUnixTimeSeconds(), _settings.SubscriberExpiresAt?.ToUnixTimeSeconds());
        Assert.Equal(SubscriberCodeStatus.Active, _codes.GetState().Status);
    }

    [Theory]
    [InlineData("""{"isValid":false,"message":"Código no reconocido"}""", "Código no reconocido")]
    [InlineData("false", null)]
    public async Task RefusedLicenceMarksCodeRejectedAndSendsToActivation(string body, string? message)
    {
        StoreCode(DateTimeOffset.UtcNow.AddDays(10));
        _transport.Licence = () => body;

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.NeedsLogin, result.Status);
        Assert.Null(result.License);
        Assert.False(_session.IsActivated);
        Assert.Equal(SubscriberCodeStatus.Rejected, result.CodeStatus);
        Assert.True(_settings.SubscriberCodeRejected);
        if (message is not null) Assert.Equal(message, result.ErrorMessage);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));

        // A later boot no longer even asks the provider: the stored code is rejected.
        _transport.Licence = () => """{"isValid":true}""";
        // The provider now says valid, so NeedsLogin can only come from the stored rejection: boot
        // did not take the new answer.
        Assert.Equal(BootStatus.NeedsLogin, (await _boot.BootAsync()).Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ExpiredLicenceStoresExpiryAndSendsToActivation(bool flaggedValid)
    {
        // The local code is still good for five days while the provider's date is three days past,
        // so the expiry can only come from the provider.
        var past = DateTimeOffset.UtcNow.AddDays(-3);
        StoreCode(DateTimeOffset.UtcNow.AddDays(5));
        // With flaggedValid, the payload says isValid true but carries a past expiresAt, so the
        // date must win over the flag. Otherwise only the Spanish estado "Vencido" is given, with
        // no isValid at all.
        _transport.Licence = () => flaggedValid
            ? $$"""{"isValid":true,"expiresAt":"{{Iso(past)}}"}"""
            : """{"estado":"Vencido"}""";

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.NeedsLogin, result.Status);
        Assert.Null(result.License);
        Assert.Equal(SubscriberCodeStatus.Expired, result.CodeStatus);
        Assert.Equal(SubscriberCodeStatus.Expired, _codes.GetState().Status);
        // An expired code is not a rejected one, so the rejected flag stays false.
        Assert.False(_settings.SubscriberCodeRejected);
    }

    [Fact]
    public async Task InvalidSubscriberOverridesValidLicenceFlag()
    {
        StoreCode(DateTimeOffset.UtcNow.AddDays(5));
        _transport.Licence = () => """{"isValid":true}""";
        // The licence flag says valid, but the subscriber record marks the user inactive, and that
        // alone must keep boot from Ready.
        _transport.Subscriber = () => """{"usercode":"ABCD123456","active":false}""";

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.NeedsLogin, result.Status);
        Assert.False(_session.IsActivated);
    }

    [Fact]
    public async Task NetworkFailureWithUsableLocalExpiryStaysReady()
    {
        var expiry = DateTimeOffset.UtcNow.AddDays(4);
        StoreCode(expiry);
        // The network error makes every transport call throw, so boot has only the stored expiry
        // four days ahead. The asserts show that it builds a valid License from that exact date.
        _transport.Failure = () => SeltaRelApiException.Network(new Uri("http://127.0.0.1/isvrt"), new HttpRequestException("sin red"));

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.Ready, result.Status);
        Assert.True(result.License?.IsValid);
        Assert.Equal(expiry, result.License?.ExpiresAt);
    }

    [Fact]
    public async Task FailureWithoutUsableLocalExpiryIsAnErrorNeverReady()
    {
        // On a non-transient error a stored expiry may not stand in for the provider.
        StoreCode(DateTimeOffset.UtcNow.AddDays(4));
        // A 401 is an HTTP answer, not a network failure, so the stored expiry is not used and the
        // status is Error rather than Ready or NeedsLogin.
        _transport.Failure = () => new SeltaRelApiException("HTTP 401", 401);

        var result = await _boot.BootAsync();

        Assert.Equal(BootStatus.Error, result.Status);
        Assert.Null(result.License);
        Assert.False(_session.IsActivated);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    /// <summary>
    /// Picks the reply by the start of the relative path: "isvrt/" goes to Licence and "m_info"
    /// goes to Subscriber. Failure, when set, is thrown before any path is looked at. Any other
    /// path, or a delegate left null, throws a 404 SeltaRelApiException, so a test that sets no
    /// Subscriber sees the subscriber lookup fail.
    /// </summary>
    private sealed class FakeTransport : IApiTransport
    {
        public Func<string>? Licence { get; set; }
        public Func<string>? Subscriber { get; set; }
        public Func<SeltaRelApiException>? Failure { get; set; }

        /// <summary>
        /// The base is used only to build the Uri carried by the 404 exception.
        /// </summary>
        public Uri ActiveBaseUri { get; } = new("http://127.0.0.1/");

        public Task<ApiResponse> SendAsync(HttpMethod method, string relativePath, string? jsonBody, ApiClientKind clientKind, CancellationToken cancellationToken)
        {
            if (Failure is not null) throw Failure();
            var body = relativePath.StartsWith("isvrt/", StringComparison.Ordinal) ? Licence?.Invoke()
                : relativePath.StartsWith("m_info", StringComparison.Ordinal) ? Subscriber?.Invoke()
                : null;
            if (body is null) throw new SeltaRelApiException("HTTP 404", 404, new Uri(ActiveBaseUri, relativePath));
            return Task.FromResult(new ApiResponse(body));
        }
    }

    /// <summary>The account server: an active account that expires in a month.</summary>
    private sealed class AccountServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only GET /api/account is answered; every other request gets a 404 with no body.
            if (request.Method != HttpMethod.Get || request.RequestUri?.AbsolutePath != "/api/account")
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            // Each call returns a new account id with an expiry 30 days ahead, two connections and
            // no profiles, which is enough for the account to count as active.
            var json = $$"""{"accountId":"{{Guid.NewGuid()}}","username":"ana","displayName":"Ana","expiresAt":"{{DateTimeOffset.UtcNow.AddDays(30):O}}","maxConnections":2,"profiles":[]}""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }
}
