namespace SeltaRel.Core.Models;

/// <summary>Error de perfil con código estructurado del server.</summary>
public class ProfileErrorException : InvalidOperationException
{
    /// <summary>
    /// Code is stored exactly as received. Describe trims and lowercases it before matching.
    /// </summary>
    public ProfileErrorException(string message, string code) : base(message) => Code = code;
    public string Code { get; }
}
