/*
 * Issues and checks expiring download tokens tied to a platform name. Create writes
 * "platform|expiry" with the expiry in Unix seconds, signs it with HMAC-SHA256 keyed by the
 * secret, and joins the base64url payload and signature with a dot. TryValidate undoes each step
 * with the same secret and helpers.
 */
using System.Security.Cryptography;
using System.Text;

namespace SeltaRel.Core.Services;

public static class DownloadUrlSigner
{
    public static string Create(string platform, string secret, TimeSpan lifetime)
    {
        if (string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Falta la clave de firma de descargas.");

        // The expiry is kept in whole seconds, so a zero or negative lifetime yields a token that
        // is already expired.
        var expires = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
        var payload = $"{platform}|{expires}";
        var signature = Sign(payload, secret);
        return Base64Url(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url(signature);
    }

    public static bool TryValidate(string? token, string secret, out string platform, out DateTimeOffset expiresAt)
    {
        platform = string.Empty;
        expiresAt = default;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(secret))
            return false;

        // At most two parts, so any extra dot lands in the signature part, whose decoding then
        // fails and returns false.
        var parts = token.Split('.', 2);
        if (parts.Length != 2)
            return false;

        try
        {
            var payload = Encoding.UTF8.GetString(FromBase64Url(parts[0]));
            var separator = payload.IndexOf('|');
            // The first '|' splits the payload, so a separator at index 0, meaning an empty
            // platform, is rejected.
            if (separator <= 0 || !long.TryParse(payload[(separator + 1)..], out var unixExpires))
                return false;

            var expected = Sign(payload, secret);
            var actual = FromBase64Url(parts[1]);
            if (expected.Length != actual.Length || !CryptographicOperations.FixedTimeEquals(expected, actual))
                return false;

            expiresAt = DateTimeOffset.FromUnixTimeSeconds(unixExpires);
            if (expiresAt < DateTimeOffset.UtcNow)
                return false;

            platform = payload[..separator];
            // A correctly signed, unexpired token still fails unless it names one of these three
            // platforms.
            return platform is "android" or "android-tv" or "windows";
        }
        catch
        {
            return false;
        }
    }

    private static byte[] Sign(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // A remainder of 2 gets "==" and 3 gets "="; a remainder of 1 is left as is, so decoding
        // throws and TryValidate returns false.
        padded = (padded.Length % 4) switch { 2 => padded + "==", 3 => padded + "=", _ => padded };
        return Convert.FromBase64String(padded);
    }
}
