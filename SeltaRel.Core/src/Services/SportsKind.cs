namespace SeltaRel.Core.Services;

/// <summary>Sport category of an agenda event.</summary>
public enum SportsKind
{
    /// <summary>
    /// Generic is zero, so an unset sport reads as Generic.
    /// </summary>
    Generic,
    Soccer,
    Basketball,
    AmericanFootball,
    Baseball,
    Hockey,
    Tennis,
    Golf,
    Racing,
    Boxing
}
