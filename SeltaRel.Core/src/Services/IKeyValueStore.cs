/*
 * Get's nullable return lets callers detect a key with no value.
 */
namespace SeltaRel.Core.Services;

/// <summary>Synchronous key/value settings store.</summary>
public interface IKeyValueStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}
