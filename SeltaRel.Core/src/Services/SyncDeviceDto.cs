namespace SeltaRel.Core.Services;

/// <summary>
/// Dispositivo autorizado en la cuenta de un suscriptor.
/// </summary>
public sealed record SyncDeviceDto(
	Guid DeviceId,
	string DeviceName,
	string Platform,
	DateTimeOffset LastSeenAt,
	bool IsActive,
	DateTimeOffset? RevokedAt = null,
	int ActiveSessions = 0,
	bool IsCurrent = false);
