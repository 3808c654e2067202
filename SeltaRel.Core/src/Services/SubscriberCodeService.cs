using Microsoft.Extensions.Logging;

namespace SeltaRel.Core.Services;

/// <summary>
/// Estado del código de suscriptor en el cliente. Un código puesto en pausa
/// (<see cref="SubscriberCodeStatus.Expired"/>) sigue conservado y se reutiliza
/// 	al reanudar sin pedir uno nuevo al administrador.
/// </summary>
public sealed record SubscriberCodeState(
	string? Code,
	DateTimeOffset? ExpiresAt,
	SubscriberCodeStatus Status)
{
	/// <summary>true cuando el código puede usarse para autorizar la sesión.</summary>
	public bool IsUsable => Status == SubscriberCodeStatus.Active;

	/// <summary>true cuando existe un código en pausa, listo para reanudar.</summary>
	public bool IsExpired => Status == SubscriberCodeStatus.Expired;
}

/// <summary>
/// Gestiona el código de suscriptor del dispositivo. El código guardado vive en
/// <see cref="IAppSettings"/>; además puede cargarse en memoria una clave de
/// proveedor transitoria (<see cref="SetTransient"/>) que tiene prioridad sobre
/// el valor persistido hasta que se limpia.
/// </summary>
public sealed class SubscriberCodeService
{
	private const int MinLength = 6;
	private const int MaxLength = 64;

	private readonly IAppSettings _settings;
	private readonly TimeProvider _time;
	private readonly ILogger<SubscriberCodeService> _logger;

	// Clave de proveedor transitoria recibida desde servidor. Es TRANSITORIA y se
	// limpia al terminar el flujo: nunca se persiste junto a la configuración del
	// usuario ni forma parte de logs.
	private string? _transientCode;
	private DateTimeOffset? _transientExpiresAt;
	private bool _transientRejected;

	public SubscriberCodeService(
		IAppSettings settings,
		TimeProvider time,
		ILogger<SubscriberCodeService> logger)
	{
		_settings = settings;
		_time = time;
		_logger = logger;
	}

	/// <summary>Calcula caducidad y estado sin tocar el almacenamiento.</summary>
	public SubscriberCodeState GetState()
	{
		// The in-memory key shadows the stored code completely, so settings are not read at all
		// while it is set.
		if (!string.IsNullOrEmpty(_transientCode))
		{
			// Rejection is checked before expiry, so a key that is both rejected and past its date
			// reports Rejected.
			if (_transientRejected)
				return new SubscriberCodeState(_transientCode, _transientExpiresAt, SubscriberCodeStatus.Rejected);
			// The check uses >=, so at exactly ExpiresAt the key already counts as Expired; a null
			// date never expires.
			if (_transientExpiresAt is { } te && _time.GetUtcNow() >= te)
				return new SubscriberCodeState(_transientCode, _transientExpiresAt, SubscriberCodeStatus.Expired);
			return new SubscriberCodeState(_transientCode, _transientExpiresAt, SubscriberCodeStatus.Active);
		}

		// The stored value is normalized first, so a value made only of punctuation or spaces
		// reports Missing.
		string? code = Normalize(_settings.SubscriberCode);
		DateTimeOffset? expiresAt = _settings.SubscriberExpiresAt;
		if (string.IsNullOrWhiteSpace(code))
			return new SubscriberCodeState(null, expiresAt, SubscriberCodeStatus.Missing);
		if (_settings.SubscriberCodeRejected)
			return new SubscriberCodeState(code, expiresAt, SubscriberCodeStatus.Rejected);
		if (expiresAt is { } at && _time.GetUtcNow() >= at)
			return new SubscriberCodeState(code, expiresAt, SubscriberCodeStatus.Expired);

		return new SubscriberCodeState(code, expiresAt, SubscriberCodeStatus.Active);
	}

	/// <summary>
	/// Aplica la clave del proveedor de plataforma en memoria, pisando cualquier
	/// valor persistido hasta limpiar. No escribe en <see cref="IAppSettings"/>.
	/// <see cref="ClearTransient"/> devuelve al estado normal.
	/// </summary>
	public void SetTransient(string code, DateTimeOffset? expiresAt)
	{
		var normalized = Normalize(code);
		// Only emptiness is checked here, so long provider keys are accepted.
		if (normalized.Length == 0)
			throw new ArgumentException("La clave del proveedor no es válida.", nameof(code));
		_transientCode = normalized;
		_transientExpiresAt = expiresAt;
		_transientRejected = false;
		// Only the expiry is logged, never the key itself.
		_logger.LogInformation(
			"Clave del proveedor cargada en memoria; vence {ExpiresAt}",
			expiresAt?.ToString("O") ?? "sin fecha");
	}

	/// <summary>Elimina la clave del proveedor que se cargó en memoria. Nunca se llamó
	/// a <see cref="SaveProviderKey"/>, así que no hay nada que limpiar en almacenamiento.</summary>
	public void ClearTransient()
	{
		_transientCode = null;
		_transientExpiresAt = null;
		_transientRejected = false;
	}

	/// <summary>Guarda un código nuevo y vigente en el almacenamiento seguro de settings.</summary>
	public void Save(string? code, DateTimeOffset? expiresAt)
	{
		var normalized = Normalize(code);
		// Only this path enforces the 6 to 64 length range; SaveProviderKey accepts any non-empty
		// normalized value.
		if (!IsPlausible(normalized))
			throw new ArgumentException("El código de suscriptor no es válido.", nameof(code));
		SaveProviderKey(normalized, expiresAt);
	}

	/// <summary>
	/// Guarda la clave del proveedor recibida desde servidor. Se aparta de
	/// <see cref="Save"/> porque la clave de proveedor larga queda fuera del
	/// patrón genérico del código de suscriptor.
	/// </summary>
	public void SaveProviderKey(string code, DateTimeOffset? expiresAt)
	{
		var normalized = Normalize(code);
		if (normalized.Length == 0)
			throw new ArgumentException("La clave del proveedor no es válida.", nameof(code));
		// Drops any in-memory key first; otherwise it would keep shadowing the value just saved.
		ClearTransient();
		_settings.SubscriberCode = normalized;
		_settings.SubscriberExpiresAt = expiresAt;
		// A new code starts unrejected even if the previous one was rejected.
		_settings.SubscriberCodeRejected = false;
		_logger.LogInformation(
			"Clave del proveedor actualizada; vence {ExpiresAt}",
			expiresAt?.ToString("O") ?? "sin fecha");
	}

	/// <summary>Actualiza caducidad cuando el servidor amplía la vigencia sin cambiar el código.</summary>
	public void UpdateExpiry(DateTimeOffset? expiresAt)
	{
		// Touches only the stored expiry, not the in-memory key's date.
		if (_settings.SubscriberExpiresAt == expiresAt)
			return;
		_settings.SubscriberExpiresAt = expiresAt;
	}

	/// <summary>Marca un código como rechazado sin borrarlo.</summary>
	public void Reject()
	{
		// La clave transitoria se marca solo en memoria; si además hay un código
		// guardado, también se marca como rechazado en settings.
		_transientRejected = true;
		// The stored flag is set only when a stored code exists; the in-memory flag above is set
		// regardless.
		if (string.IsNullOrWhiteSpace(_settings.SubscriberCode))
			return;
		_settings.SubscriberCodeRejected = true;
		_logger.LogWarning("El servidor rechazó el código de suscriptor guardado");
	}

	/// <summary>Elimina el código guardado y su caducidad.</summary>
	public void Clear()
	{
		ClearTransient();
		_settings.SubscriberCode = null;
		_settings.SubscriberExpiresAt = null;
		_settings.SubscriberCodeRejected = false;
		_logger.LogInformation("Código de suscriptor eliminado del dispositivo");
	}

	/// <summary>
	/// Keeps ASCII letters and digits only: "ab-12 cd" becomes "ab12cd", and null or blank input
	/// becomes empty.
	/// </summary>
	public static string Normalize(string? value)
		=> string.IsNullOrWhiteSpace(value)
			? string.Empty
			: new string(value.Where(char.IsAsciiLetterOrDigit).ToArray());

	/// <summary>Valida formato básico; no comprueba privilegios del código.</summary>
	public static bool IsPlausible(string? code)
	{
		var normalized = Normalize(code);
		// The length is measured after normalization: "ab-12-c" leaves 5 characters and fails.
		return normalized.Length is >= MinLength and <= MaxLength;
	}
}
