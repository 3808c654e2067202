// Stand-in for the MAUI BlazorWebView host: replaces the Windows head's MauiDeviceIdentity with a
// GUID made on first use and kept in the host's data folder.
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

/// <summary>
/// The raw id keys this device on the server (hashed by SyncApiClient), so it is made once and
/// read back on every later start.
/// </summary>
public sealed class HostDeviceIdentity : IDeviceIdentity
{
    private readonly string _path;
    private readonly Lazy<string> _rawId;

    public HostDeviceIdentity(string path)
    {
        _path = path;
        _rawId = new Lazy<string>(LoadOrCreate);
    }

    public string Platform => "windows";

    public Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_rawId.Value);

    private string LoadOrCreate()
    {
        if (File.Exists(_path) && Guid.TryParse(File.ReadAllText(_path).Trim(), out var stored))
            return stored.ToString("D");

        var created = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, created);
        return created;
    }
}
