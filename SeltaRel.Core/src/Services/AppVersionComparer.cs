namespace SeltaRel.Core.Services;

public static class AppVersionComparer
{
    /// <summary>
    /// True only when <paramref name="candidate"/> is a strictly newer dotted version than
    /// <paramref name="current"/>. Deliberately lenient: an unparseable or missing side resolves
    /// to "not newer", so a malformed version never tricks the updater into offering a downgrade.
    /// </summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        var candidateParts = Parse(candidate);
        var currentParts = Parse(current);
        if (candidateParts is null || currentParts is null) return false;

        // Missing components count as zero, so "1.2" and "1.2.0" are equal and neither is newer.
        var length = Math.Max(candidateParts.Length, currentParts.Length);
        for (var i = 0; i < length; i++)
        {
            var a = i < candidateParts.Length ? candidateParts[i] : 0;
            var b = i < currentParts.Length ? currentParts[i] : 0;
            if (a > b) return true;
            if (a < b) return false;
        }
        return false;
    }

    public static int[]? Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;

        var parts = new List<int>();
        var digits = string.Empty;
        // Any non-digit separates components and at most four are kept, so "v1.2.3-beta4" parses
        // as [1, 2, 3, 4].
        foreach (var ch in version.Trim())
        {
            if (char.IsDigit(ch))
            {
                digits += ch;
            }
            else if (digits.Length > 0)
            {
                if (!int.TryParse(digits, out var value)) return null;
                parts.Add(value);
                digits = string.Empty;
            }
            if (parts.Count >= 4) break;
        }
        if (digits.Length > 0 && parts.Count < 4)
        {
            if (!int.TryParse(digits, out var last)) return null;
            parts.Add(last);
        }

        return parts.Count == 0 ? null : [.. parts];
    }
}
