/*
 * Declares asynchronous file access in which every call names a StorageArea plus a path relative
 * to it. Together the methods cover whole-file byte and text reads and writes, streamed writes,
 * existence checks, timestamps, listing and deletion.
 */
namespace SeltaRel.Core.Services;

/// <summary>Binary/text storage with explicit <see cref="StorageArea"/> routing.</summary>
public interface IFileStore
{
    Task<byte[]> ReadBytesAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default);
    Task<string> ReadTextAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default);
    Task WriteBytesAsync(StorageArea area, string relativePath, ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default);
    Task WriteTextAsync(StorageArea area, string relativePath, string content, CancellationToken cancellationToken = default);
    Task DeleteAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lets callers test for a file first, since this contract does not say what the read methods
    /// do when it is missing.
    /// </summary>
    Task<bool> ExistsAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default);

    /// <summary>Last-write time of a file; null when it does not exist.</summary>
    Task<DateTimeOffset?> GetLastWriteTimeAsync(StorageArea area, string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// The contract does not fix whether the returned strings are relative paths or full paths.
    /// </summary>
    Task<IReadOnlyList<string>> ListFilesAsync(StorageArea area, string relativeDirectory, string searchPattern, CancellationToken cancellationToken = default);

    /// <summary>Streams bytes to a file (creates or overwrites).</summary>
    Task WriteStreamAsync(StorageArea area, string relativePath, Stream stream, CancellationToken cancellationToken = default);
}
