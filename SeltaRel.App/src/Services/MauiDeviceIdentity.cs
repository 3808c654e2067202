using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IDeviceIdentity"/> for Windows, which offers no device id to the app: a GUID made on
/// the first call and kept in Preferences (under the user's local app data, so it outlives a
/// re-extracted portable ZIP). The server knows the device by its hash, so it must not change.
/// </summary>
public sealed class MauiDeviceIdentity : IDeviceIdentity
{
	private const string RawIdKey = "seltarel.device.rawId";

	private readonly object _gate = new();
	private string? _rawId;

	public string Platform => "windows";

	public Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		lock (_gate)
		{
			if (_rawId is null)
			{
				var stored = Preferences.Default.Get<string?>(RawIdKey, null);
				if (string.IsNullOrWhiteSpace(stored))
				{
					stored = Guid.NewGuid().ToString("N");
					Preferences.Default.Set(RawIdKey, stored);
				}
				_rawId = stored;
			}
			return Task.FromResult(_rawId);
		}
	}
}
