/*
 * Returns image bytes and a media type for a URL. Inline data URIs are parsed directly; http and
 * https URLs are looked up in an in-memory dictionary, then in a negative cache of recent
 * failures, then loaded through one shared task per URL that checks disk before downloading.
 * Successful downloads are saved to disk as a .bin and .meta file pair and kept in memory. Memory
 * is trimmed by evicting the least recently used quarter of entries when the byte total passes the
 * budget. Disk is trimmed to a file count in the background, started at most once per cleanup
 * interval.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using SeltaRel.Core.Configuration;
using SeltaRel.Core.Http;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed class ImageCacheService
{
    private const string Root = "images";
    /// <summary>
    /// Byte cap for one image, checked against the Content-Length header and again while streaming
    /// the body.
    /// </summary>
    private const int MaxDownloadBytes = 12 * 1024 * 1024;
    /// <summary>
    /// Bounds concurrent HTTP downloads across all URLs; disk hits never take this gate.
    /// </summary>
    private const int MaxParallelDownloads = 8;
    /// <summary>
    /// Floor for the memory budget; a smaller configured value is raised to it.
    /// </summary>
    private const int MinMemoryBytes = 16 * 1024 * 1024;
    private const int CopyBufferBytes = 80 * 1024;
    /// <summary>
    /// Disk limit counted in .bin files, not bytes.
    /// </summary>
    private const int MaxDiskEntries = 1200;
    private static readonly TimeSpan DiskCleanupInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan FailureRetryDelay = TimeSpan.FromMinutes(2);
    private readonly IFileStore _files;
    private readonly IHttpClientProvider _clients;
    private readonly ILogger<ImageCacheService> _logger;
    private readonly TimeProvider _time;
    private readonly long _maxMemoryBytes;
    /// <summary>
    /// Keyed by the SHA-256 hex of the URL, the same key used for the disk file names.
    /// </summary>
    private readonly ConcurrentDictionary<string, MemoryEntry> _memory = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the running load per key so concurrent requests for one URL share a single download.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<ImagePayload?>> _inflight = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a key to the time after which a new load may be tried.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _failures = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _downloadGate = new(MaxParallelDownloads, MaxParallelDownloads);
    private readonly SemaphoreSlim _diskCleanupGate = new(1, 1);
    /// <summary>
    /// Running byte total of memory entries, updated through Interlocked.
    /// </summary>
    private long _memoryBytes;
    /// <summary>
    /// MinValue makes the first disk write schedule a cleanup.
    /// </summary>
    private DateTimeOffset _lastDiskCleanup = DateTimeOffset.MinValue;
    public ImageCacheService(
        IFileStore files,
        IHttpClientProvider clients,
        SeltaRelOptions options,
        ILogger<ImageCacheService> logger,
        TimeProvider? time = null)
    {
        _files = files;
        _clients = clients;
        // For example, a configured 4 MiB becomes 16 MiB.
        _maxMemoryBytes = Math.Max(MinMemoryBytes, options.ImageCacheMaxBytes);
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    public async Task<ImagePayload?> GetAsync(
        string url,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Data URIs are decoded on every call and never cached.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return ParseDataUri(url);
        }

        // Only absolute http or https URLs are loaded; any other scheme returns null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return null;
        }

        var key = Hash(url);
        if (_memory.TryGetValue(key, out var cached))
        {
            // The record copy refreshes LastUsed, which is the order Evict uses.
            _memory[key] = cached with { LastUsed = _time.GetUtcNow() };
            return cached.Payload;
        }

        // An entry whose retry time has passed is removed and the load proceeds.
        if (_failures.TryGetValue(key, out var retryAfter))
        {
            if (retryAfter > _time.GetUtcNow())
            {
                return null;
            }
            _failures.TryRemove(key, out _);
        }

        var task = _inflight.GetOrAdd(key, _ => LoadAsync(key, url, uri));
        // The continuation removes only this exact key and task pair, so a newer task stored under
        // the same key is left in place.
        _ = task.ContinueWith(
            _ => _inflight.TryRemove(new KeyValuePair<string, Task<ImagePayload?>>(key, task)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // WaitAsync lets this caller stop waiting without cancelling the shared load that other
        // callers may still await.
        return await task.WaitAsync(cancellationToken);
    }

    private async Task<ImagePayload?> LoadAsync(string key, string url, Uri uri)
    {
        // Yielding first hands the task back to GetOrAdd before any disk or network work runs.
        await Task.Yield();

        // Re-checked because another load may have finished after the caller's memory check.
        if (_memory.TryGetValue(key, out var cached))
        {
            return cached.Payload;
        }

        var bytesPath = $"{Root}/{key}.bin";
        var metaPath = $"{Root}/{key}.meta";

        try
        {
            // Loads use CancellationToken.None so one caller's cancellation cannot fail a load
            // shared with others.
            if (await _files.ExistsAsync(StorageArea.Cache, bytesPath, CancellationToken.None))
            {
                var bytes = await _files.ReadBytesAsync(StorageArea.Cache, bytesPath, CancellationToken.None);
                // An empty file counts as a miss and falls through to a download.
                if (bytes is { Length: > 0 })
                {
                    // Media type comes from the .meta file, else from byte sniffing, else defaults
                    // to JPEG.
                    var mediaType = await _files.ReadTextAsync(
                        StorageArea.Cache, metaPath, CancellationToken.None) ?? DetectContentType(bytes) ?? "image/jpeg";
                    return Remember(key, new ImagePayload(bytes, mediaType));
                }
            }

            await _downloadGate.WaitAsync(CancellationToken.None);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // ResponseHeadersRead allows the Content-Length check before the body is read.
                using var response = await _clients.Images.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Imagen {Url} respondió {Status}", url, (int)response.StatusCode);
                    return MarkFailed(key);
                }

                var contentLength = response.Content.Headers.ContentLength;
                // A missing Content-Length compares false, leaving the limit to ReadLimitedAsync.
                if (contentLength > MaxDownloadBytes)
                {
                    _logger.LogDebug("Imagen {Url} demasiado grande ({Size} bytes)", url, contentLength);
                    return MarkFailed(key);
                }

                var body = await ReadLimitedAsync(response, CancellationToken.None);
                if (body is null || body.Length == 0)
                {
                    return MarkFailed(key);
                }

                // The server's declared type is preferred over sniffing.
                var mediaType = response.Content.Headers.ContentType?.MediaType
                                ?? DetectContentType(body)
                                ?? "image/jpeg";
                await _files.WriteBytesAsync(StorageArea.Cache, bytesPath, body, CancellationToken.None);
                await _files.WriteTextAsync(StorageArea.Cache, metaPath, mediaType, CancellationToken.None);
                // Cleanup is only considered after a new file has been written.
                ScheduleDiskCleanup();
                return Remember(key, new ImagePayload(body, mediaType));
            }
            finally
            {
                _downloadGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // The load never uses a caller token, so cancellation here is a client timeout; it is
            // recorded as a failure so later requests wait for the retry delay.
            return MarkFailed(key);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "No se pudo cachear la imagen {Url}", url);
            return MarkFailed(key);
        }
    }

    /// <summary>
    /// Copies in 80 KiB chunks and returns null as soon as the total would pass the cap; exactly 12
    /// MiB is kept, one byte more is rejected.
    /// </summary>
    private async Task<byte[]?> ReadLimitedAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[CopyBufferBytes];
        int read;
        while ((read = await source.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > MaxDownloadBytes)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Returns null so failing paths can return its result directly.
    /// </summary>
    private ImagePayload? MarkFailed(string key)
    {
        var now = _time.GetUtcNow();
        _failures[key] = now.Add(FailureRetryDelay);

        // Bound the negative cache.
        if (_failures.Count > 512)
        {
            // Only entries whose retry time has passed are dropped, so the map can stay above 512
            // while many failures are recent.
            foreach (var stale in _failures.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
            {
                _failures.TryRemove(stale, out _);
            }
        }
        return null;
    }

    private void ScheduleDiskCleanup()
    {
        // With six hours between cleanups, a write five hours after the last attempt returns here.
        if (_time.GetUtcNow() - _lastDiskCleanup < DiskCleanupInterval)
        {
            return;
        }

        // Record the attempt before scheduling so image-heavy pages do not queue
        // a cleanup task for every image written during the cooldown window.
        _lastDiskCleanup = _time.GetUtcNow();
        _ = Task.Run(TrimDiskAsync);
    }

    private async Task TrimDiskAsync()
    {
        // A zero timeout never waits: if a trim is already running, this one returns.
        if (!await _diskCleanupGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var files = await _files.ListFilesAsync(StorageArea.Cache, Root, "*.bin", CancellationToken.None);
            if (files.Count <= MaxDiskEntries)
            {
                return;
            }

            var dated = new List<(string File, DateTimeOffset Modified)>(files.Count);
            foreach (var file in files)
            {
                var modified = await _files.GetLastWriteTimeAsync(
                    StorageArea.Cache, file, CancellationToken.None);
                // Files without a write time get MinValue and so sort first for deletion.
                dated.Add((file, modified ?? DateTimeOffset.MinValue));
            }

            // Oldest written first.
            var removable = dated
                .OrderBy(entry => entry.Modified)
                .Take(dated.Count - MaxDiskEntries)
                .ToArray();
            foreach (var entry in removable)
            {
                await _files.DeleteAsync(StorageArea.Cache, entry.File, CancellationToken.None);
                // The matching .meta file is deleted along with its .bin file.
                await _files.DeleteAsync(StorageArea.Cache,
                    Path.ChangeExtension(entry.File, ".meta"), CancellationToken.None);
            }
            _logger.LogDebug("Caché de imágenes: {Count} archivos antiguos eliminados", removable.Length);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "No se pudo recortar la caché de imágenes en disco");
        }
        finally
        {
            _diskCleanupGate.Release();
        }
    }

    /// <summary>
    /// Empties the in-memory image layer and returns how many bytes were freed.
    ///
    /// Entries are reloaded from the disk cache on the next request.
    /// </summary>
    public long ReleaseMemory()
    {
        // Reads and zeroes the byte total in one atomic step so the freed count can be returned.
        var freed = Interlocked.Exchange(ref _memoryBytes, 0);
        _memory.Clear();
        return freed;
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _memory.Clear();
        _failures.Clear();
        Interlocked.Exchange(ref _memoryBytes, 0);
        try
        {
            // The "*" pattern removes .bin and .meta files alike; errors are logged and swallowed.
            foreach (var file in await _files.ListFilesAsync(
                StorageArea.Cache, Root, "*", cancellationToken))
            {
                await _files.DeleteAsync(StorageArea.Cache, file, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "No se pudo limpiar la cache de imágenes");
        }
    }

    /// <summary>
    /// Subtracts the size of any previous entry for the key, so the total counts each key once.
    /// </summary>
    private ImagePayload Remember(string key, ImagePayload payload)
    {
        var entry = new MemoryEntry(payload, _time.GetUtcNow(), payload.Bytes.Length);
        if (_memory.TryGetValue(key, out var previous))
        {
            Interlocked.Add(ref _memoryBytes, -previous.Bytes);
        }
        _memory[key] = entry;
        // Interlocked.Add returns the new total, which decides whether to evict.
        if (Interlocked.Add(ref _memoryBytes, payload.Bytes.LongLength) > _maxMemoryBytes)
        {
            Evict();
        }
        return payload;
    }

    private void Evict()
    {
        // Approximate LRU eviction.
        foreach (var victim in _memory.OrderBy(pair => pair.Value.LastUsed).Take(Math.Max(1, _memory.Count / 4)))
        {
            if (_memory.TryRemove(victim.Key, out var removed))
            {
                Interlocked.Add(ref _memoryBytes, -removed.Bytes);
            }
        }
    }

    private static ImagePayload? ParseDataUri(string url)
    {
        var comma = url.IndexOf(',');
        if (comma < 0)
        {
            return null;
        }
        // Index 5 skips the "data:" prefix.
        var metadata = url[5..comma];
        var payload = url[(comma + 1)..];
        // For "data:image/svg+xml;base64,...", the type is "image/svg+xml" and the payload is
        // base64-decoded; without ";base64", the payload is percent-unescaped and encoded as
        // UTF-8.
        var isBase64 = metadata.Contains(";base64", StringComparison.OrdinalIgnoreCase);
        var mediaType = metadata.Split(';')[0];
        if (string.IsNullOrWhiteSpace(mediaType))
        {
            mediaType = "image/png";
        }

        try
        {
            var bytes = isBase64
                ? Convert.FromBase64String(payload)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
            return new ImagePayload(bytes, mediaType);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches leading signature bytes for four formats, with length checks guarding each index,
    /// and otherwise looks for SVG or XML text in the first 256 bytes after leading whitespace.
    /// </summary>
    private static string? DetectContentType(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            return "image/png";
        }
        if (bytes.Length >= 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F')
        {
            return "image/gif";
        }
        if (bytes.Length >= 12 && bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F'
            && bytes[8] == (byte)'W' && bytes[9] == (byte)'E' && bytes[10] == (byte)'B' && bytes[11] == (byte)'P')
        {
            return "image/webp";
        }
        var prefix = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 256)).TrimStart();
        return prefix.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
               || prefix.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
            ? "image/svg+xml"
            : null;
    }

    /// <summary>
    /// The 64-character hex digest serves as both dictionary key and file name.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Bytes stores the size counted on insert so removal subtracts the same amount.
    /// </summary>
    private sealed record MemoryEntry(ImagePayload Payload, DateTimeOffset LastUsed, long Bytes);
}
