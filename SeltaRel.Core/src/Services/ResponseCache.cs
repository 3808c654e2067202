/*
 * Keeps response bodies as files in the cache storage area under http-cache, each named by a hash
 * of the key. ReadAsync returns a fresh and a stale copy from a single read, while GetAsync checks
 * existence and age before reading. Freshness compares the file's last-write time with
 * DateTimeOffset.UtcNow. SetAsync writes the body and, no more than once per five-minute interval,
 * runs a cleanup that deletes the oldest files above the entry cap. IO and access errors are
 * logged at debug level and turned into null results or no-ops.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Caché JSON con nombres opacos. La clave del proveedor, que puede encadenar
/// título y página, nunca forma el nombre del archivo.
/// </summary>
public sealed class ResponseCache
{
    private const string Root = "http-cache";

    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(5);

    private readonly IFileStore _files;
    private readonly ILogger<ResponseCache> _logger;
    private readonly SemaphoreSlim _cleanupGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first successful SetAsync eligible to run a cleanup.
    /// </summary>
    private DateTimeOffset _lastCleanup = DateTimeOffset.MinValue;
    private int _maxEntries = 220;

    public ResponseCache(IFileStore files, ILogger<ResponseCache> logger)
    {
        _files = files;
        _logger = logger;
    }

    public void Configure(int maxEntries)
    {
        // Caps below 20, including zero or negative values, are raised to 20, so Configure(5)
        // keeps up to 20 files.
        _maxEntries = Math.Max(20, maxEntries);
    }

    /// <summary>
    /// Lee el cuerpo una sola vez. Es la forma correcta cuando el llamador debe
    /// comprobar además si el dato es fresco y, si no, caer a una copia antigua.
    /// </summary>
    public async Task<(string? Fresh, string? Stale)> ReadAsync(
        string key,
        TimeSpan? maxAge,
        CancellationToken cancellationToken)
    {
        try
        {
            var path = PathFor(key);
            var body = await _files.ReadTextAsync(StorageArea.Cache, path, cancellationToken);
            // A null or empty body counts as no entry, so neither slot is filled.
            if (string.IsNullOrEmpty(body))
            {
                return (null, null);
            }

            if (maxAge is null)
            {
                // Without maxAge any stored body counts as fresh, so both slots hold the same
                // text.
                return (body, body);
            }

            var written = await _files.GetLastWriteTimeAsync(StorageArea.Cache, path, cancellationToken);
            // An age equal to maxAge still counts as fresh. A missing write time makes the body
            // stale only: with maxAge 10 min and a write 12 min ago, the result is (null, body).
            var fresh = written is not null && DateTimeOffset.UtcNow - written <= maxAge;
            return (fresh ? body : null, body);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "No se pudo leer la respuesta cacheada {Key}", ApiLogSanitizer.DescribeKey(key));
            return (null, null);
        }
    }

    public async Task<string?> GetAsync(string key, TimeSpan? maxAge, CancellationToken cancellationToken)
    {
        try
        {
            var path = PathFor(key);
            if (!await _files.ExistsAsync(StorageArea.Cache, path, cancellationToken))
            {
                return null;
            }

            if (maxAge is not null)
            {
                // Una caché ilegible no es un error de interfaz.
                var written = await _files.GetLastWriteTimeAsync(StorageArea.Cache, path, cancellationToken);
                // The age bound matches ReadAsync, where an equal age passes and a greater one
                // returns null.
                if (written is null || DateTimeOffset.UtcNow - written > maxAge)
                {
                    return null;
                }
            }

            return await _files.ReadTextAsync(StorageArea.Cache, path, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "No se pudo leer la respuesta cacheada {Key}", ApiLogSanitizer.DescribeKey(key));
            return null;
        }
    }

    public Task<string?> GetStaleAsync(string key, CancellationToken cancellationToken)
    {
        // A null maxAge skips the age check, so any stored body is returned however old it is.
        return GetAsync(key, null, cancellationToken);
    }

    public async Task SetAsync(string key, string body, CancellationToken cancellationToken)
    {
        // Blank bodies are never written, so they cannot overwrite an existing cached body.
        if (string.IsNullOrWhiteSpace(body))
        {
            return;
        }

        try
        {
            await _files.WriteTextAsync(StorageArea.Cache, PathFor(key), body, cancellationToken);
            if (DateTimeOffset.UtcNow - _lastCleanup <= CleanupInterval)
            {
                return;
            }

            // The timestamp is set before the gate is tried, so a call that finds a cleanup
            // already running still pushes the next attempt five minutes out.
            _lastCleanup = DateTimeOffset.UtcNow;
            // A zero timeout means this call returns at once instead of waiting while another
            // cleanup holds the gate.
            if (!await _cleanupGate.WaitAsync(0, cancellationToken))
            {
                return;
            }

            try
            {
                await CleanupAsync(cancellationToken);
            }
            finally
            {
                // The release sits in finally so that a failing cleanup does not block every later
                // one.
                _cleanupGate.Release();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "No se pudo guardar la respuesta cacheada {Key}", ApiLogSanitizer.DescribeKey(key));
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Removes every .json file under http-cache. An error partway through stops the loop
            // and leaves the remaining files in place.
            var files = await _files.ListFilesAsync(StorageArea.Cache, Root, "*.json", cancellationToken);
            foreach (var file in files)
            {
                await _files.DeleteAsync(StorageArea.Cache, file, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "No se pudo limpiar la cache HTTP");
        }
    }

    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            await _files.DeleteAsync(StorageArea.Cache, PathFor(key), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "No se pudo invalidar la cache {Key}", ApiLogSanitizer.DescribeKey(key));
        }
    }

    private async Task CleanupAsync(CancellationToken cancellationToken)
    {
        var files = await _files.ListFilesAsync(StorageArea.Cache, Root, "*.json", cancellationToken);
        // For example, with a cap of 220 and 230 files, the 10 oldest are deleted.
        if (files.Count <= _maxEntries)
        {
            return;
        }

        var dated = new List<(string Path, DateTimeOffset Modified)>();
        foreach (var file in files)
        {
            var modified = await _files.GetLastWriteTimeAsync(StorageArea.Cache, file, cancellationToken);
            // Files without a write time sort as MinValue and are deleted first.
            dated.Add((file, modified ?? DateTimeOffset.MinValue));
        }

        foreach (var entry in dated.OrderBy(entry => entry.Modified).Take(files.Count - _maxEntries))
        {
            await _files.DeleteAsync(StorageArea.Cache, entry.Path, cancellationToken);
        }
    }

    private static string PathFor(string key)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The hex string has 64 characters; the first 32 form the name, so the key text never
        // appears in the path.
        return $"http-cache/{Convert.ToHexString(bytes)[..32]}.json";
    }
}
