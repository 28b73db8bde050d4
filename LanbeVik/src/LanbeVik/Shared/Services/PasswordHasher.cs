/*
 * Creates and checks self-describing password hash strings. HashPassword packs the iteration
 * count, salt and hash into one string, and VerifyPassword parses those fields back out.
 * Verification therefore also works for stored hashes made with other iteration counts or hash
 * lengths.
 */
using LanbeVik.Shared.Services;

namespace LanbeVik.Shared.Services;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Simple hasher for login password. Uses PBKDF2-SHA256 with random salt per password.
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public static string HashPassword(string password)
    {
        LogTool.LogMethodEntry();
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);
        // Gives "PBKDF2$100000$" followed by a 24-character Base64 salt, "$", and a 44-character
        // Base64 hash.
        return $"PBKDF2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string password, string? storedHash)
    {
        LogTool.LogMethodEntry();
        if (string.IsNullOrEmpty(storedHash)) return false;
        // Malformed fields fail here, but invalid Base64 in the salt or hash below throws
        // FormatException instead of returning false.
        var parts = storedHash.Split('$', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || parts[0] != "PBKDF2") return false;
        if (!int.TryParse(parts[1], out var iterations)) return false;
        var salt = Convert.FromBase64String(parts[2]);
        var hash = Convert.FromBase64String(parts[3]);
        var computed = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            hash.Length);
        return CryptographicOperations.FixedTimeEquals(computed, hash);
    }
}
