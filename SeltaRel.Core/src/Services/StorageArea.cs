namespace SeltaRel.Core.Services;

/// <summary>Storage location used by <see cref="IFileStore"/>.</summary>
public enum StorageArea
{
    /// <summary>
    /// Data is zero, so a default StorageArea routes to Data rather than Cache.
    /// </summary>
    Data,
    Cache
}
