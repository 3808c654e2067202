/*
 * Each test gets its own temporary folder, _root, which Dispose deletes; xUnit builds a new class
 * instance per test. The file-store test uses a DirectoryFileStore with data and cache roots under
 * that folder. The crash tests record reports through CrashReportOutbox into _root, then read them
 * back or upload them. Uploads go through CrashServer as the HttpClient's handler, so no request
 * leaves the process.
 */
using System.Net;
using System.Text.Json;
using SeltaRel.Core.Services;
using Xunit;

namespace SeltaRel.Tests;

/// <summary>
/// The rules the Windows head carries that run on any OS: its file store (MauiFileStore only picks
/// the two roots of Core's DirectoryFileStore) and its crash reporting (AppCrashReporting over
/// CrashReportOutbox). MauiProgram.LoadConfiguration reads a MAUI package file and is not reachable
/// here.
/// </summary>
public sealed class WindowsHeadTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which keeps the folder name unique for
    /// each test instance.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "seltarel-head-" + Guid.NewGuid().ToString("N"));
    private readonly DirectoryFileStore _files;

    public WindowsHeadTests() =>
        _files = new DirectoryFileStore(Path.Combine(_root, "data"), Path.Combine(_root, "cache"));

    public void Dispose()
    {
        // The existence check lets Dispose succeed even when a test wrote nothing to the folder.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task PlatformServices_FileStoreKeepsEachAreaUnderItsRootAndCreatesFolders()
    {
        // The same relative path is written to both areas, and the two copies must stay separate.
        await _files.WriteTextAsync(StorageArea.Data, "profiles/p1/state/favorites.json", "datos");
        await _files.WriteTextAsync(StorageArea.Cache, "profiles/p1/state/favorites.json", "caché");

        Assert.Equal("datos", await _files.ReadTextAsync(StorageArea.Data, "profiles/p1/state/favorites.json"));
        Assert.Equal("caché", await _files.ReadTextAsync(StorageArea.Cache, "profiles/p1/state/favorites.json"));
        // The write creates the missing subfolders, one for each segment of the path, under the
        // data root.
        Assert.True(File.Exists(Path.Combine(_root, "data", "profiles", "p1", "state", "favorites.json")));
        Assert.NotNull(await _files.GetLastWriteTimeAsync(StorageArea.Data, "profiles/p1/state/favorites.json"));
        // A path that climbs out of the data root with ".." is refused, even though it would land
        // inside the cache root. GetResult makes the exception throw synchronously so
        // Assert.Throws can catch it.
        Assert.Throws<UnauthorizedAccessException>(() =>
            _files.ExistsAsync(StorageArea.Data, "../cache/profiles/p1/state/favorites.json").GetAwaiter().GetResult());
        // A cache empties through the paths the listing gives (Settings' "Vaciar caché").
        foreach (var path in await _files.ListFilesAsync(StorageArea.Cache, "profiles/p1/state", "*.json"))
            await _files.DeleteAsync(StorageArea.Cache, path);
        Assert.False(await _files.ExistsAsync(StorageArea.Cache, "profiles/p1/state/favorites.json"));
    }

    [Fact]
    public void CrashOutbox_KeepsTheLastFive_WithContext()
    {
        // Seven reports against a cap of five: the two oldest are dropped, and Peek returns
        // reports 3 through 7, oldest first.
        for (var i = 1; i <= 7; i++)
        {
            CrashReportOutbox.Record(_root, "windows", "1.2.44", new InvalidOperationException($"fallo {i}"), "WinUI.UnhandledException");
        }

        var pending = CrashReportOutbox.Peek(_root);

        Assert.Equal(5, pending.Count);
        Assert.Equal("InvalidOperationException: fallo 3", pending[0].Message);
        Assert.Equal("InvalidOperationException: fallo 7", pending[^1].Message);
        Assert.All(pending, crash => Assert.Equal("windows", crash.Platform));
        // The context string passed to Record is appended to the stack text after the "---
        // contexto ---" line.
        Assert.Contains("--- contexto ---\nWinUI.UnhandledException", pending[^1].Stack);
    }

    [Fact]
    public async Task CrashReporting_UploadSendsInOrderAndKeepsWhatTheServerDidNotTake()
    {
        for (var i = 1; i <= 3; i++)
        {
            CrashReportOutbox.Record(_root, "windows", "1.2.44", new InvalidOperationException($"fallo {i}"), null);
        }
        var server = new CrashServer(acceptFirst: 2);

        // A base URL of only whitespace sends nothing and returns 0.
        Assert.Equal(0, await CrashReportOutbox.UploadPendingAsync(_root, "  ", new HttpClient(server)));
        Assert.Empty(server.Received);

        // All three reports are posted in order to base + "api/crash". The first two get 200 and
        // the third gets 503, so 2 is returned and only report 3 stays pending.
        var sent = await CrashReportOutbox.UploadPendingAsync(_root, "http://127.0.0.1:9/", new HttpClient(server));

        Assert.Equal(2, sent);
        Assert.Equal("http://127.0.0.1:9/api/crash", server.Urls[0]);
        Assert.Equal(["InvalidOperationException: fallo 1", "InvalidOperationException: fallo 2", "InvalidOperationException: fallo 3"],
            server.Received.Select(body => body.GetProperty("message").GetString()));
        Assert.Equal("windows", server.Received[0].GetProperty("platform").GetString());
        var left = Assert.Single(CrashReportOutbox.Peek(_root));
        Assert.Equal("InvalidOperationException: fallo 3", left.Message);
    }

    /// <summary>Answers 200 to the first requests and 503 after them.</summary>
    private sealed class CrashServer(int acceptFirst) : HttpMessageHandler
    {
        public List<JsonElement> Received { get; } = [];
        public List<string> Urls { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Urls.Add(request.RequestUri!.ToString());
            // Clone gives a JsonElement that remains usable apart from the parsed document.
            Received.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone());
            // The count includes the request just added. With acceptFirst 2, requests 1 and 2 get
            // OK and request 3 gets ServiceUnavailable.
            return new HttpResponseMessage(Received.Count <= acceptFirst ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable);
        }
    }
}
