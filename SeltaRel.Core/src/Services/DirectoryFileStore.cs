using System.Text;

namespace SeltaRel.Core.Services;

/// <summary>
/// <see cref="IFileStore"/> over two plain directories, one per <see cref="StorageArea"/>.
/// Each head only chooses the two roots (the app-data and cache folders of the platform).
/// </summary>
/// <remarks>
/// Paths are '/'-separated and relative to the area's root. A missing file reads as empty, a
/// missing directory lists as empty and deleting a missing file does nothing. Writes create the
/// parent directories and go through a temporary file that is moved over the target, so an
/// interrupted write leaves the old file intact.
/// </remarks>
public class DirectoryFileStore : IFileStore
{
    private readonly string _dataRoot;
    private readonly string _cacheRoot;

    public DirectoryFileStore(string dataRoot, string cacheRoot)
    {
        _dataRoot = Path.GetFullPath(dataRoot);
        _cacheRoot = Path.GetFullPath(cacheRoot);
    }

    public async Task<byte[]> ReadBytesAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default)
    {
        try
        {
            return await File.ReadAllBytesAsync(Resolve(area, relativePath), cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
    }

    public async Task<string> ReadTextAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default)
    {
        try
        {
            return await File.ReadAllTextAsync(Resolve(area, relativePath), cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return string.Empty;
        }
    }

    public Task WriteBytesAsync(StorageArea area, string relativePath, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default) =>
        WriteAtomicAsync(area, relativePath,
            (stream, ct) => stream.WriteAsync(content, ct).AsTask(), cancellationToken);

    public Task WriteTextAsync(StorageArea area, string relativePath, string content, CancellationToken cancellationToken = default) =>
        WriteBytesAsync(area, relativePath, new UTF8Encoding(false).GetBytes(content ?? string.Empty), cancellationToken);

    public Task WriteStreamAsync(StorageArea area, string relativePath, Stream stream, CancellationToken cancellationToken = default) =>
        WriteAtomicAsync(area, relativePath, (target, ct) => stream.CopyToAsync(target, ct), cancellationToken);

    public Task DeleteAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // File.Delete is already a no-op for a missing file; only a missing directory throws.
        try
        {
            File.Delete(Resolve(area, relativePath));
        }
        catch (DirectoryNotFoundException)
        {
        }

        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(File.Exists(Resolve(area, relativePath)));
    }

    public Task<DateTimeOffset?> GetLastWriteTimeAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = Resolve(area, relativePath);
        DateTimeOffset? result = File.Exists(path)
            ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)
            : null;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Files directly inside <paramref name="relativeDirectory"/> that match the pattern, as
    /// area-relative '/'-paths that can be handed back to the other members.
    /// </summary>
    public Task<IReadOnlyList<string>> ListFilesAsync(StorageArea area, string relativeDirectory, string searchPattern, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = Resolve(area, relativeDirectory);
        if (!Directory.Exists(directory))
        {
            return Task.FromResult<IReadOnlyList<string>>([]);
        }

        var prefix = Normalize(relativeDirectory);
        var files = Directory
            .EnumerateFiles(directory, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern, SearchOption.TopDirectoryOnly)
            .Select(file => prefix.Length == 0 ? Path.GetFileName(file) : $"{prefix}/{Path.GetFileName(file)}")
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(files);
    }

    private async Task WriteAtomicAsync(StorageArea area, string relativePath, Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken)
    {
        var path = Resolve(area, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each write gets its own temporary name, so two writes of the same file do not collide.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await write(stream, cancellationToken);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private string Resolve(StorageArea area, string relativePath)
    {
        var root = area == StorageArea.Cache ? _cacheRoot : _dataRoot;
        var relative = Normalize(relativePath);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Path parts come from server ids too; nothing may resolve outside the area's root.
        var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!string.Equals(full, root, StringComparison.Ordinal)
            && !full.StartsWith(rootWithSeparator, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"La ruta '{relativePath}' sale del almacenamiento.");
        }

        return full;
    }

    private static string Normalize(string? relativePath) =>
        (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
}
