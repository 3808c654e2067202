/*
 * Stores string values by routing three fixed keys (subscriber code, sync access token and refresh
 * token) to in-memory fields backed by SecureStorage, and all other keys to Preferences. Create
 * starts a load without awaiting it, so until that load completes, or if it fails, the secure keys
 * also go through Preferences. The load then moves any such Preferences values into SecureStorage
 * and removes them from Preferences. After that, reads come from the fields under _gate, and each
 * write updates a field and queues a SecureStorage write behind the previous one. Storage errors
 * are swallowed, and reads fall back to null.
 */
using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IKeyValueStore"/> 的 MAUI 实现：普通键存放在 Preferences，
/// 订阅码与同步令牌存放在 SecureStorage。
/// </summary>
public sealed class MauiKeyValueStore : IKeyValueStore
{
	private MauiKeyValueStore() { }

	public static MauiKeyValueStore Create()
	{
		var store = new MauiKeyValueStore();
		// The load is not awaited, so calls made right after Create may still use Preferences for
		// the secure keys.
		_ = store.LoadSecureValueAsync();
		return store;
	}

	private const string SecureSubscriberKey = "seltarel.subscriberCode";
	private const string SecureSyncTokenKey = "seltarel.syncApi.accessToken";
	private const string SecureRefreshTokenKey = "seltarel.syncApi.refreshToken";

	private string? _secureValue;
	private string? _secureSyncToken;
	private string? _secureRefreshToken;
	private bool _secureReady;
	private readonly object _gate = new();
	private Task _secureWrite = Task.CompletedTask;

	public string? Get(string key)
	{
		if (IsSecureKey(key) && _secureReady)
		{
			lock (_gate)
				return key switch
				{
					SecureSyncTokenKey => _secureSyncToken,
					SecureRefreshTokenKey => _secureRefreshToken,
					_ => _secureValue,
				};
		}

		try
		{
			if (!Preferences.Default.ContainsKey(key))
				return null;
			var value = Preferences.Default.Get<string?>(key, string.Empty);
			// An empty stored string is reported as null, the same as a missing key.
			return value?.Length == 0 ? null : value;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public void Set(string key, string? value)
	{
		if (IsSecureKey(key) && _secureReady)
		{
			WriteSecure(key, value);
			return;
		}

		try
		{
			if (value is null)
				Preferences.Default.Remove(key);
			else
				Preferences.Default.Set(key, value);
		}
		catch (Exception)
		{
		}
	}

	public void Remove(string key) => Set(key, null);

	private async Task LoadSecureValueAsync()
	{
		try
		{
			var stored = await SecureStorage.Default.GetAsync(SecureSubscriberKey);
			var syncToken = await SecureStorage.Default.GetAsync(SecureSyncTokenKey);
			var refreshToken = await SecureStorage.Default.GetAsync(SecureRefreshTokenKey);
			// The subscriber code is migrated only when no secure copy exists, whereas the tokens
			// below always take the Preferences value when one is present.
			if (string.IsNullOrEmpty(stored))
			{
				var legacy = ReadLegacyPreference(SecureSubscriberKey);
				if (legacy is not null)
				{
					await SecureStorage.Default.SetAsync(SecureSubscriberKey, legacy);
					Preferences.Default.Remove(SecureSubscriberKey);
					stored = legacy;
				}
			}
			// Tokens written through Preferences before the load are newer than the secure copies.
			syncToken = await MoveLegacyTokenAsync(SecureSyncTokenKey, syncToken);
			refreshToken = await MoveLegacyTokenAsync(SecureRefreshTokenKey, refreshToken);

			lock (_gate)
			{
				_secureValue = string.IsNullOrEmpty(stored) ? null : stored;
				_secureSyncToken = string.IsNullOrEmpty(syncToken) ? null : syncToken;
				_secureRefreshToken = string.IsNullOrEmpty(refreshToken) ? null : refreshToken;
				// This flag is set last, so Get and Set switch to the fields only after all three
				// have been filled.
				_secureReady = true;
			}
		}
		catch (Exception)
		{
			_secureReady = false;
		}
	}

	private static async Task<string?> MoveLegacyTokenAsync(string key, string? stored)
	{
		var legacy = ReadLegacyPreference(key);
		if (legacy is null)
			return stored;
		await SecureStorage.Default.SetAsync(key, legacy);
		Preferences.Default.Remove(key);
		return legacy;
	}

	private static string? ReadLegacyPreference(string key)
	{
		try
		{
			if (!Preferences.Default.ContainsKey(key))
				return null;

			var value = Preferences.Default.Get<string?>(key, string.Empty);
			return value?.Length == 0 ? null : value;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private void WriteSecure(string key, string? value)
	{
		lock (_gate)
		{
			switch (key)
			{
				case SecureSyncTokenKey:
					_secureSyncToken = string.IsNullOrEmpty(value) ? null : value;
					break;
				case SecureRefreshTokenKey:
					_secureRefreshToken = string.IsNullOrEmpty(value) ? null : value;
					break;
				default:
					_secureValue = string.IsNullOrEmpty(value) ? null : value;
					break;
			}
			// Chaining on the previous write keeps SecureStorage in call order, so setting a token
			// and then removing it ends with the key removed.
			_secureWrite = PersistSecureAsync(_secureWrite, key, value);
		}
	}

	/// <summary>
	/// Every exception is caught here, so the chain never faults and later writes still run.
	/// </summary>
	private static async Task PersistSecureAsync(Task previous, string key, string? value)
	{
		await previous;
		try
		{
			if (value is null)
				SecureStorage.Default.Remove(key);
			else
				await SecureStorage.Default.SetAsync(key, value);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// The match is exact and case-sensitive, so any other key always uses Preferences.
	/// </summary>
	private static bool IsSecureKey(string key) =>
		string.Equals(key, SecureSubscriberKey, StringComparison.Ordinal) ||
		string.Equals(key, SecureSyncTokenKey, StringComparison.Ordinal) ||
		string.Equals(key, SecureRefreshTokenKey, StringComparison.Ordinal);
}
