using System;

namespace BrariTo.Crypto
{
	/// <summary>
	/// Provides a symmetric cypher that uses the Advanced Encryption Standard (AES)
	/// encryption algorithm. Encrypted data are marked with
	/// prefix and postfix. Includes methods to check if string is encrypted.
	/// </summary>
	public interface IConfigSymmetricCipher : IDisposable
	{
		/// <summary>
		/// Encrypts plaintext with a certain key.
		/// If plaintext is already encrypted it returns itself.
		/// </summary>
		/// <returns>Encrypted string if not encrypted already, itself otherwise.</returns>
		/// <param name="plaintext">String that you want to encrypt.</param>
		/// <param name="key">Key to encrypt.</param>
		string Encrypt(string plaintext, string key);

		/// <summary>
		/// Decrypts ciphered text with a certain key.
		/// </summary>
		/// <returns>Decrypted string.</returns>
		/// <param name="cipherText">String that you want to decrypt.</param>
		/// <param name="key">Key to decrypt. Must to be the same used for encryption.</param>
		string Decrypt(string cipherText, string key);

		/// <summary>
		/// Checks if an string is encrypted using this cipher.
		/// </summary>
		/// <returns><c>true</c> if text is encrypted; otherwise, <c>false</c>.</returns>
		/// <param name="cipherText">String to check if it's encrypted.</param>
		bool IsWellFormed(string cipherText);
	}
}
