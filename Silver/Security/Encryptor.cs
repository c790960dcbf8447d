using System.Security.Cryptography;
using System.Text;

namespace Silver.Security;

// AES-256-CBC with a key derived from the given key text. The result is Base64 of the random IV followed by the
// cipher text; Decryptor with the same key reverses it.
public class Encryptor
{
    private readonly byte[] key;

    public Encryptor(string key)
    {
        this.key = DeriveKey(key);
    }

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return plainText;
        }

        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    internal static byte[] DeriveKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key ?? string.Empty));
}
