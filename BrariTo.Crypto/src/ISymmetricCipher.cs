/*
 * Byte-level cipher contract that ConfigSymmetricCipher wraps with tags and base64.
 */
namespace BrariTo.Crypto
{
    /// <summary>
    /// Symmetric cipher.
    /// </summary>
    public interface ISymmetricCipher : System.IDisposable
    {
        byte[] Encrypt(string plaintext, string key);
        string Decrypt(byte[] cipherText, string key);
    }
}
