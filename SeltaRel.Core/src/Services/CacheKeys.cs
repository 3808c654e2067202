/*
 * Builds the string keys for ResponseCache entries. Catalog keys embed the user, version and
 * paging, so different versions or pages never share an entry.
 */
namespace SeltaRel.Core.Services;

public static class CacheKeys
{
    public static string License(string usercode) => $"license:{usercode}";
    public static string Subscriber(string usercode) => $"subscriber:{usercode}";
    public static string LiveVersion => "live:version";
    public static string VodVersion => "vod:version";
    public static string LiveCatalog(string usercode, string timezone, long? version)
        => $"live:catalog:{usercode}:{timezone}:{version?.ToString() ?? "latest"}";
    public static string VodCatalog(string usercode, long version, int limit)
        => $"vod:catalog:{usercode}:{version}:{limit}";
    public static string VodCategory(string usercode, long version, string category, int page, int limit)
        => $"vod:category:{usercode}:{version}:{category}:{page}:{limit}";
}
