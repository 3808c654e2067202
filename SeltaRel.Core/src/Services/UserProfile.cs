using System.Text.Json;
using Microsoft.Extensions.Logging;
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

/// <summary>Un perfil del hogar con PIN opcional.</summary>
public sealed record UserProfile(
    string Id,
    string Name,
    string Avatar,
    string AccentColor,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastUsedAt,
    bool IsGuest = false,
    bool HasPin = false,
    bool IsKids = false,
    int? KidsMaxAge = null);
