using System.Security.Cryptography;
using System.Text;

namespace Silver.Security;

public static class SecurityUtils
{
    // The key for secrets of one owner (a solution id, a template id); the number tells keys of one owner apart.
    public static string GenerateKey(string owner, int keyNumber)
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(keyNumber + ":" + owner)));

    /// <summary>
    /// Guid.ToString() gives the lowercase, hyphenated form, so this gives the same key as passing
    /// that string.
    /// </summary>
    public static string GenerateKey(Guid owner, int keyNumber) => GenerateKey(owner.ToString(), keyNumber);

    // Unsalted SHA-256 of a password, as the market expects it and as older central stores hold it.
    public static string HashCode(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    // A password as the central store keeps it: a random 16-byte salt and its PBKDF2 (SHA-256, 600000 rounds) hash of
    // 32 bytes, in 64 base64 characters.
    public static string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // Salt comes first, then the 32-byte hash. VerifyPassword reads bytes 0–15 as the salt and
        // bytes 16–47 as the hash.
        return Convert.ToBase64String([.. salt, .. Rfc2898DeriveBytes.Pbkdf2(password, salt, 600000, HashAlgorithmName.SHA256, 32)]);
    }

    // True when the password matches a stored hash of HashPassword, or an older one of HashCode.
    public static bool VerifyPassword(string password, string storedHash)
    {
        // The unsalted format is checked first. The comparison ignores case because HashCode emits
        // uppercase hex.
        if (string.Equals(storedHash, HashCode(password), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A salted hash decodes to exactly 48 bytes: 16 of salt and 32 of hash. Any other length,
        // bad base64 or a null value returns false.
        byte[] stored = new byte[48];
        return Convert.TryFromBase64String(storedHash ?? "", stored, out int length) && length == 48 &&
            CryptographicOperations.FixedTimeEquals(stored.AsSpan(16),
                Rfc2898DeriveBytes.Pbkdf2(password, stored.AsSpan(0, 16), 600000, HashAlgorithmName.SHA256, 32));
    }
}
