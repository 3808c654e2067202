/*
 * Builds relative per-profile paths; State puts profile "default" (any case) under "state/", but
 * Workspace("default") gives "profiles/default/workspace.json".
 */
namespace SeltaRel.Core.Services;

public static class ProfileStoragePaths
{
    public static string State(string profileId, string fileName)
        => string.Equals(profileId, "default", StringComparison.OrdinalIgnoreCase)
            ? "state/" + fileName
            : "profiles/" + profileId + "/state/" + fileName;

    public static string Workspace(string profileId)
        => "profiles/" + profileId + "/workspace.json";
}
