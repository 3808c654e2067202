namespace SeltaRel.Core.Services;

/// <summary>Platform-specific raw device identifier for device-link provisioning.</summary>
public interface IDeviceIdentity
{
    string Platform { get; }

    Task<string> GetRawDeviceIdAsync(CancellationToken cancellationToken = default);
}
