/*
 * Declares a string-to-string contract with Encrypt and Decrypt operations.
 */
namespace LandeLor.Interfaces
{
    public interface IEncryptKeysService
    {
        string Encrypt(string plainText);
        string Decrypt(string cipherText);
    }
}
