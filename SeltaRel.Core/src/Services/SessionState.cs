/*
 * Holds the shared session that boot results, errors and setters update under one lock, raising
 * Changed after each write once the lock is released. Callers read the properties directly, and
 * derived ones such as IsReady, IsActivated and StatusLabel are recomputed from Status and License
 * on each read.
 */
using SeltaRel.Core.Models;

namespace SeltaRel.Core.Services;

public sealed class SessionState
{
    /// <summary>
    /// Serializes writers so their field assignments do not interleave; property reads do not take
    /// it.
    /// </summary>
    private readonly object _sync = new();

    public event Action? Changed;

    public UserCodeInfo? UserCode { get; private set; }

    public string Usercode => UserCode?.Usercode ?? string.Empty;

    public BootStatus Status { get; private set; }

    public AppVersionInfo? Version { get; private set; }

    public LicenseStatus? License { get; private set; }

    public SubscriberInfo? Subscriber { get; private set; }

    public bool IsDemo { get; private set; }

    public string? ErrorMessage { get; private set; }

    public SubscriberCodeStatus? CodeStatus { get; private set; }

    public AccountState? Account { get; private set; }

    public string AccountUsername => Account?.Username ?? string.Empty;

    public DateTimeOffset? AccountExpiresAt => Account?.ExpiresAt;

    /// <summary>
    /// Defaults to one connection when no account is known.
    /// </summary>
    public int AccountMaxConnections => Account?.MaxConnections ?? 1;

    public DateTimeOffset? LastCompletedAt { get; private set; }

    public bool IsReady => Status == BootStatus.Ready;

    public bool IsActivated => License?.IsValid == true;

    public bool HasUpdate => Status == BootStatus.UpdateRequired;

    public string StatusLabel => Status switch
    {
        BootStatus.NotStarted => "Sin iniciar",
        BootStatus.Running => "Verificando",
        BootStatus.Ready => "Cuenta activa",
        BootStatus.NeedsLogin => "Inicio de sesión",
        BootStatus.UpdateRequired => "Actualización disponible",
        BootStatus.Error => "Error de conexión",
        _ => string.Empty,
    };

    public string? ReturnPath { get; set; }

    /// <summary>
    /// Clears the last error but keeps the data from the previous boot while the new one runs.
    /// </summary>
    internal void MarkRunning(bool isDemo)
    {
        lock (_sync)
        {
            Status = BootStatus.Running;
            IsDemo = isDemo;
            ErrorMessage = null;
        }

        Changed?.Invoke();
    }

    internal void Apply(BootResult result)
    {
        lock (_sync)
        {
            Status = result.Status;
            // A null here keeps the earlier user code, version or account, while license,
            // subscriber and code status below are overwritten even with null.
            UserCode = result.UserCode ?? UserCode;
            Version = result.Version ?? Version;
            License = result.License;
            Subscriber = result.Subscriber;
            IsDemo = result.IsDemo;
            ErrorMessage = result.ErrorMessage;
            CodeStatus = result.CodeStatus;
            Account = result.Account ?? Account;
            // Uses the current time when the result has no completion timestamp.
            LastCompletedAt = result.CompletedAt ?? DateTimeOffset.UtcNow;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Every other field keeps its last value, so previously loaded account data stays readable.
    /// </summary>
    internal void SetError(string message)
    {
        lock (_sync)
        {
            Status = BootStatus.Error;
            ErrorMessage = message;
            LastCompletedAt = DateTimeOffset.UtcNow;
        }

        Changed?.Invoke();
    }

    /// <summary>Holds a release found outside the boot (Settings' update check) for the update page.</summary>
    public void SetVersion(AppVersionInfo version)
    {
        lock (_sync) Version = version;
        Changed?.Invoke();
    }

    internal void SetDemo(bool isDemo)
    {
        lock (_sync)
        {
            IsDemo = isDemo;
        }

        Changed?.Invoke();
    }

    /// <summary>Actualiza la sesión después de validar un código con el backend.</summary>
    public void SetUsercode(string usercode)
    {
        lock (_sync)
        {
            // Replaces any boot-provided user code; RawId repeats the code, and Platform and
            // Source are fixed labels.
            UserCode = new UserCodeInfo
            {
                Usercode = usercode,
                RawId = usercode,
                Platform = "server",
                Source = "account",
            };
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Raises Changed for edits, such as setting ReturnPath, that notify nobody on their own.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();
}
