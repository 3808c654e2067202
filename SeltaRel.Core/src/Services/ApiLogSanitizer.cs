/*
 * Helpers that keep secrets and cache keys out of log text, by masking known values in a path and
 * by replacing a key with a short hash prefix.
 */
using System.Security.Cryptography;

namespace SeltaRel.Core.Services;

public static class ApiLogSanitizer
{
    public const string Placeholder = "***";

    public static string RedactPath(string path, params string?[] secrets)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var result = path;
        foreach (var secret in secrets)
        {
            // Blank secrets and secrets shorter than 3 characters are skipped.
            if (string.IsNullOrWhiteSpace(secret) || secret.Length < 3)
            {
                continue;
            }

            result = result.Replace(secret, Placeholder, StringComparison.OrdinalIgnoreCase);
            // The URL-escaped form is masked as well when it differs, for example "a b" becomes
            // "a%20b".
            var escaped = Uri.EscapeDataString(secret);
            if (!string.Equals(escaped, secret, StringComparison.Ordinal))
            {
                result = result.Replace(escaped, Placeholder, StringComparison.OrdinalIgnoreCase);
            }
        }

        return result;
    }

    /// <summary>Describe una clave sin exponer su contenido en logs: los
    /// primeros 8 caracteres hex de su SHA-256 permiten correlacionar entradas
    /// del mismo recurso.</summary>
    public static string DescribeKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return "cache:empty";
        }

        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // Convert.ToHexString produces uppercase hex, and 8 characters cover the first 4 hash
        // bytes. Null and empty keys both give cache:empty.
        return "cache:" + Convert.ToHexString(bytes)[..8];
    }
}
