// Stand-in for the MAUI BlazorWebView host: replaces the Windows head's MauiKeyValueStore
// (Preferences and SecureStorage) with one JSON file in the host's data folder.
using System.Text.Json;
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

/// <summary>
/// <see cref="IKeyValueStore"/> over a JSON object file. Every change is written through at once,
/// via a temporary file moved over the old one, so settings survive a restart of the host.
/// </summary>
public sealed class JsonFileKeyValueStore : IKeyValueStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values;

    public JsonFileKeyValueStore(string path)
    {
        _path = path;
        _values = Load(path);
    }

    public string? Get(string key)
    {
        lock (_gate)
        {
            // An empty stored string is reported as absent, as the Windows store does.
            return _values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
        }
    }

    /// <summary>A null value removes the key; Core passes null to clear a setting.</summary>
    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null)
            {
                if (!_values.Remove(key))
                    return;
            }
            else
            {
                if (_values.TryGetValue(key, out var current) && current == value)
                    return;
                _values[key] = value;
            }

            Save();
        }
    }

    public void Remove(string key) => Set(key, null);

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception)
        {
            // An unreadable file starts an empty store; the next write replaces it.
        }

        return new();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception)
        {
            // As on Windows, a failed write is swallowed; the value stays in memory.
        }
    }
}
