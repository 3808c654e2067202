/*
 * Immutable records for sync data: recorded changes, changes to submit, account details with
 * profiles and optional tokens, and token refresh results. The records hold data only and compare
 * by value.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Unlike SyncChangeInput, this carries ChangeId, OccurredAt and an optional RowVersion, and has no
/// SessionId.
/// </summary>
public sealed record SyncChangeDto(
    long ChangeId,
    Guid ProfileId,
    Guid DeviceId,
    string EntityType,
    string EntityId,
    string Operation,
    string PayloadJson,
    DateTimeOffset UpdatedAt,
    DateTimeOffset OccurredAt,
    byte[]? RowVersion = null);

public sealed record SyncChangeInput(
    Guid ProfileId,
    Guid DeviceId,
    Guid SessionId,
    string EntityType,
    string EntityId,
    string Operation,
    string PayloadJson,
    DateTimeOffset UpdatedAt);

/// <summary>
/// The trailing token and PIN fields default to null and false, so callers may omit them.
/// </summary>
public sealed record SyncAccountDto(
    Guid AccountId,
    string Username,
    string? DisplayName,
    DateTimeOffset? ExpiresAt,
    int MaxConnections,
    IReadOnlyList<SyncProfileDto> Profiles,
    string? AccessToken = null,
    string? RefreshToken = null,
    bool HasParentalPin = false);

/// <summary>
/// Every field is nullable, so callers must check each one.
/// </summary>
public sealed record SyncRefreshResponse(string? AccessToken, string? RefreshToken, DateTimeOffset? ExpiresAt);
