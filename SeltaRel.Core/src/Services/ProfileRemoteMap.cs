/*
 * Keeps a string-to-Guid map as JSON in a key-value store under one fixed key. Load accepts the
 * stored JSON in two shapes: keys mapped to Guids, or Guid keys mapped to strings, which it
 * inverts. Save always writes the first shape. A missing, blank or unparseable value loads as an
 * empty map.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SeltaRel.Core.Services;

public static class ProfileRemoteMap
{
    public const string StorageKey = "seltarel.syncApi.profileMap";

    public static Dictionary<string, Guid> Load(IKeyValueStore store)
    {
        var json = store.Get(StorageKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, Guid>();
        }

        try
        {
            // Throws if any value is not a Guid string, such as {"<guid>": "abc"}, which moves
            // control to the inverted-shape fallback below.
            var map = JsonSerializer.Deserialize<Dictionary<string, Guid>>(json);
            if (map is not null)
            {
                return map;
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var inverted = new Dictionary<string, Guid>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (Guid.TryParse(prop.Name, out var pid)
                    && prop.Value.ValueKind == JsonValueKind.String)
                {
                    // A pair whose value also parses as a Guid is skipped. When two entries share
                    // a value, the later one overwrites the earlier.
                    if (!Guid.TryParse(prop.Value.GetString(), out _))
                    {
                        inverted[prop.Value.GetString()!] = pid;
                    }
                }
            }

            return inverted;
        }
        catch (JsonException)
        {
            return new Dictionary<string, Guid>();
        }
    }

    public static void Save(IKeyValueStore store, Dictionary<string, Guid> map)
    {
        store.Set(StorageKey, JsonSerializer.Serialize(map));
    }
}
