/*
 * Immutable, value-compared record describing one sports broadcast: channel, title, time window,
 * teams, scores, artwork and live state.
 */
namespace SeltaRel.Core.Models;

/// <summary>
/// Only the last three parameters are optional.
/// </summary>
public sealed record SportsEventInfo(
	string ChannelId,
	string ChannelName,
	string ChannelNumber,
	string? Category,
	string Title,
	string? Description,
	DateTimeOffset StartsAt,
	DateTimeOffset EndsAt,
	string? League,
	string? HomeTeam,
	string? AwayTeam,
	int? HomeScore,
	int? AwayScore,
	string? HomeTeamLogo,
	string? AwayTeamLogo,
	string? PosterUrl,
	string? BackdropUrl,
	bool IsLive,
	string? SportKind = null,
	string? Language = null,
	bool StartIsGuess = false);
