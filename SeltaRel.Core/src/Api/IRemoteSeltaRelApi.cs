namespace SeltaRel.Core.Api;

/// <summary>
/// An <see cref="ISeltaRelApi"/> backed by a real server (direct or through the sync server), as
/// opposed to the built-in demo catalogue. The router switches between the two.
/// </summary>
public interface IRemoteSeltaRelApi : ISeltaRelApi
{
}
