/*
 * Immutable record tying a match's time window to one channel.
 */
namespace SeltaRel.Core.Models;

/// <summary>
/// The trailing three parameters default to null.
/// </summary>
public sealed record SportsMatchChannel(
	string ChannelId,
	string ChannelName,
	string ChannelNumber,
	string? Category,
	DateTimeOffset StartsAt,
	DateTimeOffset EndsAt,
	string? Language = null,
	string? Signal = null,
	string? Quality = null);
