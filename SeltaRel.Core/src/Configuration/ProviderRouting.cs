namespace SeltaRel.Core.Configuration;

/// <summary>How provider requests are routed.</summary>
public enum ProviderRouting
{
    /// <summary>
    /// Direct is the zero member, so an unset ProviderRouting means Direct.
    /// </summary>
    Direct,
    Sync,
    /// <summary>The sync-server routing under the name the app head sets.</summary>
    BackendDistributed = Sync
}
