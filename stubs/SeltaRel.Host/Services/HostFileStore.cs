// Stand-in for the MAUI BlazorWebView host: the Windows head's MauiFileStore roots the store at the
// MAUI app-data and cache folders; this host roots it under its own data folder.
using SeltaRel.Core.Services;

namespace SeltaRel.Host.Services;

/// <summary><see cref="IFileStore"/> with <c>{data}/appdata</c> and <c>{data}/cache</c> as its two roots.</summary>
public sealed class HostFileStore(string dataDirectory)
    : DirectoryFileStore(Path.Combine(dataDirectory, "appdata"), Path.Combine(dataDirectory, "cache"));
