/*
 * Immutable version record: only Version is required, and the other fields default to null or
 * false.
 */
namespace SeltaRel.Core.Models;

public sealed record AppVersionInfo(
    string Version,
    string? DownloadUrl = null,
    string? Message = null,
    string? Notes = null,
    bool Mandatory = false);
