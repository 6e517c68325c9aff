/*
 * Encrypts a string with AES under a base64-encoded key and returns a fresh random IV followed by
 * the cipher text; Decrypt reverses this by reading the first 16 bytes back as the IV. Each call
 * builds its own AesManaged instance, so calls share no cryptographic state and the only field is
 * the disposal flag. Both methods check the key with CheckKey first. Decrypt wraps
 * CryptographicException in InvalidCipheredDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using BrariTo.Crypto.Exceptions;

namespace BrariTo.Crypto
{
    /// <summary>
    /// Provides a symmetric cipher that uses the Advanced Encryption Standard (AES)
    /// encryption algorithm.
    /// </summary>
    public sealed class AesCipher : ISymmetricCipher
    {
        private bool _disposed;

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Disposing twice can only happen if one of the stream constructors throws, in which case we already have a problem.")]
        public byte[] Encrypt(string plaintext, string key)
        {
            // An empty plaintext is accepted and still yields the IV plus one padded block.
            if (plaintext == null) { throw new ArgumentNullException("plaintext"); }

            CheckKey(key);

            using (AesManaged algorithm = new AesManaged())
            {
                // An invalid base64 key throws FormatException, and a decoded length other than
                // 16, 24 or 32 bytes is rejected by the Key setter; neither is caught here.
                algorithm.Key = Convert.FromBase64String(key);
                // A new IV on every call makes the same plaintext and key produce different
                // outputs, which is why the IV must travel with the result.
                algorithm.GenerateIV();

                ICryptoTransform enc = algorithm.CreateEncryptor();

                using (MemoryStream ciphertext = new MemoryStream())
                {
                    // It will try to dispose the enclosed cipher
                    using (CryptoStream cs = new CryptoStream(ciphertext, enc, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes it and closes the CryptoStream, which
                        // writes the final padded block; reading ciphertext before this block ends
                        // would lose that block. MemoryStream.ToArray still works after the stream
                        // is closed.
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(plaintext);
                        }

                        // The IV is stored in front of the cipher text.
                        return algorithm.IV.Concat(ciphertext.ToArray()).ToArray();
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Disposing twice can only happen if one of the stream constructors throws, in which case we already have a problem.")]
        public string Decrypt(byte[] cipherText, string key)
        {
            if (cipherText == null) { throw new ArgumentNullException("cipherText"); }
            // Input shorter than 16 bytes yields a short IV, which the IV setter rejects with a
            // CryptographicException that gets wrapped below.
            if (cipherText.Length == 0) { throw new ArgumentException("Cipher text cannot be empty", "cipherText"); }

            CheckKey(key);

            try
            {
                using (AesManaged algorithm = new AesManaged())
                {
                    algorithm.Key = Convert.FromBase64String(key);

                    // The first 16 bytes are the IV.
                    algorithm.IV = cipherText.Take(16).ToArray();

                    ICryptoTransform dec = algorithm.CreateDecryptor();

                    // A wrong key or altered bytes usually show up as a padding
                    // CryptographicException during ReadToEnd.
                    using (MemoryStream ciphertext = new MemoryStream(cipherText.Skip(16).ToArray()))
                    {
                        using (CryptoStream cs = new CryptoStream(ciphertext, dec, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cs))
                            {
                                // The reader's default UTF-8 decoding matches the writer's
                                // encoding in Encrypt.
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
			}
            catch (CryptographicException e)
			{
				// Only CryptographicException is wrapped, so a FormatException from a non-base64
				// key escapes unchanged.
				throw new InvalidCipheredDataException("Can't decrypt with provided data", e);
			}
		}

		/// <summary>
		/// Rejects only null and empty keys; length and base64 checks are left to key decoding.
		/// </summary>
		private static void CheckKey(string key)
		{
			if (key == null) { throw new ArgumentNullException("key"); }
			if (key.Length == 0) { throw new ArgumentException("Key cannot be empty", "key"); }
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// No resources are held, so both paths only set the flag.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// set disposed after cleaning
				_disposed = true;
			}
		}

		~AesCipher()
		{
			Dispose(false);
		}
		
        #endregion
    }
}
