using System.Security.Cryptography;
using System.Text;

namespace Silver.Security;

public static class SecurityUtils
{
    // The key for secrets of one owner (a solution id, a template id); the number tells keys of one owner apart.
    public static string GenerateKey(string owner, int keyNumber)
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(keyNumber + ":" + owner)));

    public static string GenerateKey(Guid owner, int keyNumber) => GenerateKey(owner.ToString(), keyNumber);

    // One-way hash of a password.
    public static string HashCode(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
