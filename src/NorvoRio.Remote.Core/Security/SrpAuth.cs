using System.Security.Cryptography;

namespace NorvoRio.Remote.Core.Security;

/// <summary>
/// GenerateTemporaryPassword picks 8 characters from 31 symbols, which gives 31^8 ≈ 8.5e11 possible
/// codes.
/// </summary>
public static class SrpAuth
{
    // pa shkronja që ngatërrohen (0/O, 1/I/L)
    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>Kodi i përkohshëm i ndihmës, i rastësishëm.</summary>
    public static string GenerateTemporaryPassword() => RandomNumberGenerator.GetString(Alphabet, 8);
}
