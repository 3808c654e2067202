namespace SeltaRel.Core.Services;

/// <summary>
/// Perfil de usuario de la cuenta en el servidor.
/// </summary>
public sealed record SyncProfileDto(
	Guid ProfileId,
	string Name,
	string Avatar,
	string AccentColor,
	bool IsGuest,
	// El cliente solo ve si existe PIN, nunca el hash.
	bool HasPin = false,
	// Presencia: sesión de reproducción que ocupa este perfil en este preciso
	// instante, o null si nadie lo está viendo.
	Guid? InUseSessionId = null,
	Guid? InUseDeviceId = null,
	string? InUseDeviceName = null,
	DateTimeOffset? InUseLastSeenAt = null,
	// Cuenta infantil y edad máxima de clasificación permitida.
	bool IsKids = false,
	int? KidsMaxAge = null)
{
	/// <summary>true si ahora mismo hay otra sesión reproduciendo con este perfil.</summary>
	public bool InUse => InUseSessionId is not null;
}
