/*
 * Reads values out of loosely shaped provider JSON. Unwrap peels status envelopes. Each Get*
 * reader hands a name list and a converter either to First, which checks one object, or to Deep,
 * which runs First on every object that BreadthFirst yields until one gives a value. The
 * converters (StringFrom, DoubleFrom, IntFrom, LongFrom, BoolFrom, DateFrom) return null for
 * anything they can't use, and that null is what makes First try the next name. FindArray,
 * FindArrays, FindObject and Objects locate containers for callers to read further; nothing here
 * keeps state between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace SeltaRel.Core.Json;

/// <summary>
/// Tolerant readers for provider JSON, whose field names, casing and value types vary. Property
/// names are matched exactly first and then ignoring case; the first name in the list that holds
/// a usable value wins. "Deep" readers also search nested objects and arrays, nearest level first.
/// </summary>
public static class ApiJson
{
    /// <summary>
    /// Depth limit shared by FindArrays and BreadthFirst. It bounds how far into nested containers
    /// a search goes.
    /// </summary>
    private const int MaxDepth = 8;
    private static readonly string[] EnvelopeNames = ["data", "result", "payload", "response"];
    private static readonly string[] StatusNames = ["success", "status", "ok", "code", "message", "msg", "error", "statusCode"];

    /// <summary>
    /// Peels response envelopes such as {"success":true,"data":{…}}: an object whose only
    /// structured property is data/result/payload/response gives that value, repeatedly. An array
    /// inside is taken only when the other properties are status fields, so paging numbers beside
    /// a list ({"data":[…],"total":50}) stay readable. Anything else comes back unchanged.
    /// </summary>
    public static JsonElement Unwrap(JsonElement element)
    {
        // At most four envelopes are peeled, and only while the current value is an object.
        for (var depth = 0; depth < 4 && element.ValueKind == JsonValueKind.Object; depth++)
        {
            JsonElement? inner = null;
            var structured = 0;
            var onlyStatus = true;
            foreach (var property in element.EnumerateObject())
            {
                // Scalars only feed the status check. A single scalar whose name is not in
                // StatusNames makes onlyStatus false.
                if (property.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                {
                    onlyStatus &= StatusNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                structured++;
                // Only the first envelope-named structured property is kept. A second one still
                // raises structured above 1, which stops the peeling.
                if (inner is null && EnvelopeNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) inner = property.Value;
            }
            // && binds tighter than ||, so the loop stops when there is no envelope, when there is
            // more than one structured value, or when the envelope is an array beside non-status
            // fields. With {"success":true,"data":{"items":[]}}, data is taken; on the next pass
            // items is not an envelope name, so the data object is returned. With
            // {"data":[…],"total":50}, total is not a status name, so the whole object is kept.
            if (inner is null || structured != 1 || inner.Value.ValueKind == JsonValueKind.Array && !onlyStatus) break;
            element = inner.Value;
        }
        return element;
    }

    public static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        // An exact, case-sensitive lookup is tried first. Only when it fails are all properties
        // scanned, and the first one in document order whose name matches ignoring case wins.
        if (element.TryGetProperty(name, out value)) return true;
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        // Reset so that a failed lookup returns default rather than whatever the first lookup left
        // in value.
        value = default;
        return false;
    }

    /// <summary>Strings (not blank), numbers and booleans as text; null otherwise.</summary>
    public static string? GetString(JsonElement element, params string[] names) =>
        First(element, names, StringFrom);

    public static string? GetStringDeep(JsonElement element, params string[] names) =>
        Deep(element, names, StringFrom);

    public static int? GetInt(JsonElement element, params string[] names) =>
        First(element, names, IntFrom);

    public static int? GetIntDeep(JsonElement element, params string[] names) =>
        Deep(element, names, IntFrom);

    public static long? GetLongDeep(JsonElement element, params string[] names) =>
        Deep(element, names, LongFrom);

    public static double? GetDouble(JsonElement element, params string[] names) =>
        First(element, names, DoubleFrom);

    public static bool? GetBool(JsonElement element, params string[] names) =>
        First(element, names, BoolFrom);

    public static bool? GetBoolDeep(JsonElement element, params string[] names) =>
        Deep(element, names, BoolFrom);

    /// <summary>
    /// Reads ISO dates, "dd/MM/yyyy HH:mm"-style text and Unix times (seconds or milliseconds).
    /// Text without an offset is taken as local time in timeZone.
    /// </summary>
    public static DateTimeOffset? GetDate(JsonElement element, TimeZoneInfo timeZone, params string[] names) =>
        First(element, names, value => DateFrom(value, timeZone));

    public static DateTimeOffset? GetDateDeep(JsonElement element, TimeZoneInfo timeZone, params string[] names) =>
        Deep(element, names, value => DateFrom(value, timeZone));

    /// <summary>The first named property holding an array, looking inside an envelope when the element has none.</summary>
    public static JsonElement? FindArray(JsonElement element, params string[] names)
    {
        // The element's own properties are searched first. Only when none of them holds an array
        // is the unwrapped envelope searched.
        var found = First(element, names, value => value.ValueKind == JsonValueKind.Array ? value : (JsonElement?)null);
        // SameElement tells whether Unwrap moved. If Unwrap returned the element itself, there is
        // nothing new to search. An envelope that is itself an array fails the Object pattern and
        // is not searched.
        if (found is null && Unwrap(element) is { ValueKind: JsonValueKind.Object } inner && !SameElement(inner, element))
            found = First(inner, names, value => value.ValueKind == JsonValueKind.Array ? value : (JsonElement?)null);
        return found;
    }

    /// <summary>Every array held by a property with one of the names, anywhere in the tree (matches are not searched further).</summary>
    public static IEnumerable<JsonElement> FindArrays(JsonElement element, params string[] names)
    {
        var results = new List<JsonElement>();
        Collect(element, 0);
        return results;

        void Collect(JsonElement node, int depth)
        {
            // Beyond MaxDepth levels, the branch is abandoned without error.
            if (depth > MaxDepth) return;
            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in node.EnumerateArray()) Collect(child, depth + 1);
                return;
            }
            if (node.ValueKind != JsonValueKind.Object) return;
            foreach (var property in node.EnumerateObject())
            {
                // A matching array is collected and not descended into, so same-named arrays
                // nested inside it are not returned separately. Any other object or array is
                // searched further.
                if (property.Value.ValueKind == JsonValueKind.Array && names.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                    results.Add(property.Value);
                else if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    Collect(property.Value, depth + 1);
            }
        }
    }

    public static JsonElement? FindObject(JsonElement element, params string[] names) =>
        First(element, names, value => value.ValueKind == JsonValueKind.Object ? value : (JsonElement?)null);

    public static JsonElement? FindObjectDeep(JsonElement element, params string[] names) =>
        Deep(element, names, value => value.ValueKind == JsonValueKind.Object ? value : (JsonElement?)null);

    /// <summary>The object elements of an array; nothing for null or a non-array.</summary>
    public static IEnumerable<JsonElement> Objects(JsonElement? array)
    {
        // The elements are copied into an array, so the result can be enumerated more than once.
        if (array is not { ValueKind: JsonValueKind.Array } value) return [];
        return value.EnumerateArray().Where(element => element.ValueKind == JsonValueKind.Object).ToArray();
    }

    /// <summary>
    /// true/false, numbers (0 is false) and text such as "true", "1", "si", "yes", "active" or
    /// "false", "0", "no", "inactive". Null for anything else.
    /// </summary>
    public static bool? BoolFrom(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            // Any non-zero number counts as true, negative or fractional ones included. 0 and 0.0
            // are false.
            case JsonValueKind.Number: return value.TryGetDouble(out var number) ? number != 0 : null;
            case JsonValueKind.String:
                // Trimming and invariant lower-casing let "YES " and "Sí" match the lists below.
                var text = value.GetString()?.Trim().ToLowerInvariant();
                return text switch
                {
                    "true" or "1" or "yes" or "y" or "si" or "sí" or "s" or "on" or "active" or "activo" or "activa" or "enabled" => true,
                    "false" or "0" or "no" or "n" or "off" or "inactive" or "inactivo" or "inactiva" or "disabled" => false,
                    _ => null
                };
            default: return null;
        }
    }

    /// <summary>
    /// Names are tried in order. A property that exists but gives null does not stop the search:
    /// with names "name" and "title" and {"name":"","title":"X"}, StringFrom yields null for
    /// "name", so "X" from "title" is returned.
    /// </summary>
    private static T? First<T>(JsonElement element, string[] names, Func<JsonElement, T?> read) where T : struct
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
        {
            if (TryGetProperty(element, name, out var value) && read(value) is { } result) return result;
        }
        return null;
    }

    /// <summary>
    /// Same search as the struct version. Nullable value types and nullable reference types can't
    /// share one generic signature, hence the separate string overload.
    /// </summary>
    private static string? First(JsonElement element, string[] names, Func<JsonElement, string?> read)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
        {
            if (TryGetProperty(element, name, out var value) && read(value) is { } result) return result;
        }
        return null;
    }

    /// <summary>Breadth-first: the element itself, then its children, then grandchildren…</summary>
    private static T? Deep<T>(JsonElement element, string[] names, Func<JsonElement, T?> read) where T : struct
    {
        // The first object on the shallowest level that has a usable value wins. Within a level,
        // objects come in document order.
        foreach (var node in BreadthFirst(element))
        {
            if (First(node, names, read) is { } result) return result;
        }
        return null;
    }

    /// <summary>
    /// Same breadth-first search as the struct version, for string results.
    /// </summary>
    private static string? Deep(JsonElement element, string[] names, Func<JsonElement, string?> read)
    {
        foreach (var node in BreadthFirst(element))
        {
            if (First(node, names, read) is { } result) return result;
        }
        return null;
    }

    private static IEnumerable<JsonElement> BreadthFirst(JsonElement root)
    {
        var level = new List<JsonElement> { root };
        // Levels 0 through MaxDepth are visited, nine in all. The walk ends early once a level
        // holds no containers.
        for (var depth = 0; depth <= MaxDepth && level.Count > 0; depth++)
        {
            var next = new List<JsonElement>();
            foreach (var node in level)
            {
                if (node.ValueKind == JsonValueKind.Object)
                {
                    // Only objects are yielded, since only objects have named properties. Arrays
                    // just pass their container elements on to the next level, so each array adds
                    // a level of depth.
                    yield return node;
                    foreach (var property in node.EnumerateObject())
                        if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) next.Add(property.Value);
                }
                else if (node.ValueKind == JsonValueKind.Array)
                {
                    foreach (var child in node.EnumerateArray())
                        if (child.ValueKind is JsonValueKind.Object or JsonValueKind.Array) next.Add(child);
                }
            }
            level = next;
        }
    }

    /// <summary>
    /// Numbers keep their JSON spelling through GetRawText, so 1.50 gives "1.50", not "1.5".
    /// Whitespace-only strings count as missing.
    /// </summary>
    private static string? StringFrom(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { } text && !string.IsNullOrWhiteSpace(text) ? text : null,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null
    };

    private static double? DoubleFrom(JsonElement value)
    {
        // A JSON number outside the double range gives null.
        if (value.ValueKind == JsonValueKind.Number) return value.TryGetDouble(out var number) ? number : null;
        if (value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // Only finite results are accepted, so text such as "NaN", "Infinity" or "1e400" is
        // rejected. The comma fallback applies only with exactly one comma and no dot: "7,5"
        // becomes 7.5, while "1,2,3" or "1.000,5" give null.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed)) return parsed;
        // "7,5" as written in Spanish.
        return text.Count(c => c == ',') == 1 && !text.Contains('.') &&
               double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && double.IsFinite(parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The double is range-checked before the cast, which truncates toward zero. For example, 7.9
    /// and "7,5" both give 7, while 3e10 gives null.
    /// </summary>
    private static int? IntFrom(JsonElement value) =>
        DoubleFrom(value) is { } number && number is >= int.MinValue and <= int.MaxValue ? (int)number : null;

    private static long? LongFrom(JsonElement value)
    {
        // JSON numbers with a fraction or exponent fail TryGetInt64 and fall back to the double,
        // truncated, so 12.5 gives 12.
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt64(out var whole) ? whole : value.TryGetDouble(out var number) && number is >= long.MinValue and <= long.MaxValue ? (long)number : null;
        // Text must be a plain integer. "12" gives 12, but "12.5" or "7,5" give null, unlike
        // IntFrom.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// These are tried as exact formats before the general parse, because the invariant culture's
    /// general parse reads slashed text month first. The day-first formats here therefore take
    /// precedence, and the general parse only handles the shapes left over.
    /// </summary>
    private static readonly string[] LocalFormats =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd",
        "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "d/M/yyyy H:mm", "d/M/yyyy",
        "yyyyMMddHHmmss", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd"
    ];

    private static DateTimeOffset? DateFrom(JsonElement value, TimeZoneInfo timeZone)
    {
        // Numbers are taken as Unix times. A fractional number fails TryGetInt64 and gives null.
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt64(out var unix) ? FromUnix(unix) : null;
        if (value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // Only 10 or 13 digits count as a Unix time in seconds or milliseconds. The 14-digit
        // yyyyMMddHHmmss form is left for the formats below.
        if (text.All(char.IsAsciiDigit) && text.Length is 10 or 13 && long.TryParse(text, out var digits)) return FromUnix(digits);

        // Text that states its own offset ("Z", "+02:00", "-0500") keeps it.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var withOffset) && HasOffset(text))
            return withOffset;
        // Text without its own offset falls through to here even when DateTimeOffset.TryParse
        // succeeded above. That parse would have applied the machine's local offset instead of
        // timeZone's.
        if (DateTime.TryParseExact(text, LocalFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var local) ||
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out local))
        {
            // Marking the value Unspecified makes GetUtcOffset read it as a clock time in
            // timeZone. It also keeps the DateTimeOffset constructor from throwing when a Local
            // value's offset differs from the one given.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            return new DateTimeOffset(local, timeZone.GetUtcOffset(local));
        }
        return null;
    }

    private static bool HasOffset(string text)
    {
        // A trailing Z marks UTC.
        if (text.EndsWith('Z') || text.EndsWith('z')) return true;
        // The time part starts after a 'T' past index 0 or, failing that, at the first space. Text
        // with neither is date-only and has no offset, so the date's own hyphens are never
        // mistaken for one.
        var time = text.IndexOf('T') is var t and > 0 ? t : text.IndexOf(' ');
        if (time < 0) return false;
        var tail = text[(time + 1)..];
        // In the tail, a '+' or a '-' past its first character marks an offset. For example, the
        // tail "10:00:00-05:00" has '-' at index 8 and counts, while "10:00:00" does not.
        return tail.Contains('+') || tail.LastIndexOf('-') > 0;
    }

    /// <summary>Values past the year 2286 in seconds are taken as milliseconds.</summary>
    private static DateTimeOffset? FromUnix(long value)
    {
        try
        {
            // A 10-digit value is at most 9,999,999,999 and is read as seconds. A 13-digit value
            // exceeds it and is read as milliseconds.
            return value > 9_999_999_999 ? DateTimeOffset.FromUnixTimeMilliseconds(value) : DateTimeOffset.FromUnixTimeSeconds(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Values outside DateTimeOffset's range give null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Compares raw JSON text. FindArray only needs to know whether Unwrap returned its input: a
    /// nested value's text is a strict part of the outer text, so it is never equal to it.
    /// </summary>
    private static bool SameElement(JsonElement a, JsonElement b) =>
        a.ValueKind == b.ValueKind && a.GetRawText() == b.GetRawText();
}
