/*
 * Splits the Base64 input into the 16-byte IV in front and the cipher text after it. It decrypts
 * with the AES key that Encryptor.DeriveKey makes from the same key text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Silver.Security;

// Reverses Encryptor with the same key.
public class Decryptor : IDecryptor
{
    private const int IvLength = 16;
    private readonly byte[] key;

    public Decryptor(string key)
    {
        this.key = Encryptor.DeriveKey(key);
    }

    public string Decrypt(string cipherText)
    {
        // Null or empty input comes back unchanged, just as Encryptor returns it.
        if (string.IsNullOrEmpty(cipherText))
        {
            return cipherText;
        }

        var data = Convert.FromBase64String(cipherText);
        // 16 bytes or fewer hold at most the IV and no cipher block.
        if (data.Length <= IvLength)
        {
            throw new CryptographicException("The text is not encrypted with Encryptor.");
        }

        using var aes = Aes.Create();
        aes.Key = key;
        var plain = aes.DecryptCbc(data.AsSpan(IvLength), data.AsSpan(0, IvLength));
        return Encoding.UTF8.GetString(plain);
    }
}
