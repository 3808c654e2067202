/*
 * Keeps crash reports in one JSON array file inside a directory the caller supplies, then posts
 * them one by one to the server. Record appends a trimmed report and keeps only the newest
 * MaxPending entries. UploadPendingAsync takes a snapshot through Peek and posts the entries in
 * file order; Remove then drops as many entries from the front as were delivered. Every file
 * access holds the static Gate lock, which serializes callers within one process. File and parse
 * errors are swallowed rather than passed to the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SeltaRel.Core.Services;

/// <summary>
/// Archivo persistente de fallos pendientes de enviar al servidor (api/crash).
/// Es un archivo tipo «log.txt» (varios fallos seguidos), no uno por archivo, y solo
/// conserva los últimos para no llenar el disco.
/// </summary>
public static class CrashReportOutbox
{
    public const string FileName = "pending-crashes.json";

    public const int MaxPending = 5;
    public const int MaxMessageLength = 500;
    public const int MaxStackLength = 7_500;

    private static readonly object Gate = new();

    public sealed record PendingCrash(string Platform, string? Version, string Message, string Stack, DateTimeOffset At);

    public static void Record(string directory, string platform, string? version, Exception exception, string? context = null)
    {
        if (exception is null)
        {
            return;
        }

        // The summary is the exception type's short name followed by its message, for example
        // "IOException: disk full". The full ToString output becomes the stack, with the context
        // appended under a separator when one is given.
        var message = $"{exception.GetType().Name}: {exception.Message}";
        var stack = string.IsNullOrWhiteSpace(context)
            ? exception.ToString()
            : $"{exception}\n\n--- contexto ---\n{context}";
        Record(directory, new PendingCrash(platform, version, message, stack, DateTimeOffset.UtcNow));
    }

    public static void Record(string directory, PendingCrash crash)
    {
        try
        {
            // Reading, appending and rewriting happen under one lock, so two Record calls in this
            // process cannot both rewrite the file from the same old contents and lose a report.
            lock (Gate)
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, FileName);
                var pending = ReadAll(path);
                pending.Add(Trim(crash));
                if (pending.Count > MaxPending)
                {
                    pending.RemoveRange(0, pending.Count - MaxPending);
                }
                WriteAll(path, pending);
            }
        }
        catch
        {
            // El blindaje de fallos no puede fallar al registrar un fallo.
        }
    }

    public static IReadOnlyList<PendingCrash> Peek(string directory)
    {
        try
        {
            lock (Gate)
            {
                return ReadAll(Path.Combine(directory, FileName));
            }
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Envía los fallos pendientes al servidor y quita los enviados. Cualquier respuesta
    /// por debajo de 500 cuenta como entregada; ante un error del servidor o de red se
    /// detiene y conserva el resto.
    /// </summary>
    public static async Task<int> UploadPendingAsync(
        string directory,
        string baseUrl,
        HttpClient client,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return 0;
        }

        // Works on a snapshot, so reports recorded while the upload runs are not sent in this
        // pass.
        var pending = Peek(directory);
        if (pending.Count == 0)
        {
            return 0;
        }

        var endpoint = $"{baseUrl.TrimEnd('/')}/api/crash";
        var sent = 0;
        // Posting stops at the first failure, so the delivered reports always form a prefix of the
        // list, which is what Remove relies on. With three pending and a 503 on the second, sent
        // is 1 and only the first report is removed.
        foreach (var crash in pending)
        {
            try
            {
                using var content = new ByteArrayContent(Serialize(crash));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8"
                };

                using var response = await client.PostAsync(endpoint, content, ct).ConfigureAwait(false);
                if (response.StatusCode >= HttpStatusCode.InternalServerError)
                {
                    break; // servidor caído: se reintenta en el siguiente arranque
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                break;
            }

            sent++;
        }

        if (sent > 0)
        {
            Remove(directory, sent);
        }

        return sent;
    }

    /// <summary>
    /// Quita de la cola los primeros fallos, que son los ya enviados.
    /// </summary>
    private static void Remove(string directory, int count)
    {
        try
        {
            lock (Gate)
            {
                var path = Path.Combine(directory, FileName);
                var stillPending = ReadAll(path);
                // Math.Min guards against the file having shrunk since Peek. A queue that becomes
                // empty deletes the file instead of leaving an empty array.
                stillPending.RemoveRange(0, Math.Min(count, stillPending.Count));
                if (stillPending.Count == 0)
                {
                    File.Delete(path);
                }
                else
                {
                    WriteAll(path, stillPending);
                }
            }
        }
        catch
        {
            // El blindaje de fallos no puede fallar al reportar fallos.
        }
    }

    /// <summary>
    /// A blank platform becomes "desconocida", and platform and version are cut to 32 characters.
    /// Message and stack are cut to their limits, keeping the leading characters; only the stack is
    /// not trimmed of whitespace.
    /// </summary>
    private static PendingCrash Trim(PendingCrash crash) => crash with
    {
        Platform = Cut((string.IsNullOrWhiteSpace(crash.Platform) ? "desconocida" : crash.Platform).Trim(), 32),
        Version = crash.Version is null ? null : Cut(crash.Version.Trim(), 32),
        Message = Cut(crash.Message.Trim(), MaxMessageLength),
        Stack = Cut(crash.Stack, MaxStackLength)
    };

    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Builds the upload body, where a null Version is written as JSON null. The timestamp goes in
    /// front of the stack in round-trip "O" format, since the body has no separate time field.
    /// </summary>
    private static byte[] Serialize(PendingCrash crash)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("platform", crash.Platform);
            writer.WriteString("version", crash.Version);
            writer.WriteString("message", crash.Message);
            writer.WriteString("stack", $"[{crash.At:O}]\n{crash.Stack}");
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// A missing file, or a root that is not an array, gives an empty list. Any other error is
    /// swallowed and the entries read before it are returned, none if the JSON does not parse at
    /// all. Missing fields get defaults: "desconocida" for platform, empty message and stack, and
    /// the current time for an absent or unreadable "at".
    /// </summary>
    private static List<PendingCrash> ReadAll(string path)
    {
        var result = new List<PendingCrash>();
        if (!File.Exists(path))
        {
            return result;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var item in document.RootElement.EnumerateArray())
            {
                var platform = Text(item, "platform") ?? "desconocida";
                var message = Text(item, "message") ?? string.Empty;
                var stack = Text(item, "stack") ?? string.Empty;
                var at = item.TryGetProperty("at", out var value) && value.TryGetDateTimeOffset(out var parsed)
                    ? parsed
                    : DateTimeOffset.UtcNow;
                result.Add(new PendingCrash(platform, Text(item, "version"), message, stack, at));
            }
        }
        catch
        {
            // Archivo ilegible: se descarta y se parte de cero.
        }

        return result;
    }

    private static void WriteAll(string path, List<PendingCrash> pending)
    {
        // Writing to a ".tmp" file and then moving it over the real path means an interrupted
        // write leaves the previous file intact instead of a half-written one.
        var temp = path + ".tmp";
        using (var stream = File.Create(temp))
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var crash in pending)
            {
                writer.WriteStartObject();
                writer.WriteString("platform", crash.Platform);
                writer.WriteString("version", crash.Version);
                writer.WriteString("message", crash.Message);
                writer.WriteString("stack", crash.Stack);
                writer.WriteString("at", crash.At);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Only string-valued properties count: a number, null or missing property gives null, which
    /// the caller replaces with a default for every field except version.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
