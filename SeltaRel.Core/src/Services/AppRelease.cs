/*
 * Records for a platform's published client release, with optional link, notes, mandatory flag,
 * minimum version and publish time, and the outcome of comparing it with the installed version.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SeltaRel.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

public sealed record AppRelease(
    string Platform,
    string Version,
    string? DownloadUrl = null,
    string? Notes = null,
    bool Mandatory = false,
    string? MinimumVersion = null,
    DateTimeOffset? PublishedAt = null);

public sealed record AppUpdateInfo(AppRelease? Release, bool HasUpdate, bool IsRequired);
