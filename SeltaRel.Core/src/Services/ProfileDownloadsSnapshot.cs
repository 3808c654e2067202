/*
 * Immutable records that hold a list of download entries, each with its source, local path, status
 * text, byte progress, optional error and last-update time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SeltaRel.Core.Services;

public sealed record ProfileDownloadsSnapshot(
    List<ProfileDownloadSnapshotItem> Items);

public sealed record ProfileDownloadSnapshotItem(
    string Id,
    string ContentId,
    string Title,
    string SourceUrl,
    string LocalPath,
    string Status,
    long BytesDownloaded,
    long? TotalBytes,
    string? ErrorMessage,
    DateTimeOffset UpdatedAt);
