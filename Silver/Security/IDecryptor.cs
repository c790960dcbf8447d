/*
 * Decryption contract; Decryptor implements it by reversing Encryptor's output.
 */
namespace Silver.Security;

public interface IDecryptor
{
    string Decrypt(string cipherText);
}
