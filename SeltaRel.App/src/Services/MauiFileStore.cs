using SeltaRel.Core.Services;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IFileStore"/> over the app's own folders: <see cref="StorageArea.Data"/> in the app
/// data directory, <see cref="StorageArea.Cache"/> in the cache directory. The directory work is
/// Core's <see cref="DirectoryFileStore"/>.
/// </summary>
public sealed class MauiFileStore : DirectoryFileStore
{
	public MauiFileStore()
		: base(FileSystem.Current.AppDataDirectory, FileSystem.Current.CacheDirectory)
	{
	}
}
