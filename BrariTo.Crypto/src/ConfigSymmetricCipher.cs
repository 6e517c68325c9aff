using System;
using System.Linq;
using System.Text;
using BrariTo.Crypto.Exceptions;

namespace BrariTo.Crypto
{
    /// <summary>
    /// Provides a symmetric cipher that uses the Advanced Encryption Standard (AES)
    /// encryption algorithm. Encrypted data are marked with
    /// prefix and postfix. Includes methods to check if string is encrypted.
    /// </summary>
    public class ConfigSymmetricCipher : IConfigSymmetricCipher
    {
        private readonly ISymmetricCipher _symmetricCipher;
        private bool _disposed;

        /// <summary>
        /// A null cipher is not rejected here and fails on first use.
        /// </summary>
        public ConfigSymmetricCipher(ISymmetricCipher symmetricCipher)
        {
            _symmetricCipher = symmetricCipher;
        }

        private String Prefix
        {
            get { return "[enc:"; }
        }

        private String Postfix
        {
            get { return ":enc]"; }
        }

        /// <summary>
        /// ASCII gives 5 bytes for each tag, and each access builds a new array.
        /// </summary>
        private byte[] PrefixBytes
        {
            get { return Encoding.ASCII.GetBytes(Prefix); }
        }

        private byte[] PostfixBytes
        {
            get { return Encoding.ASCII.GetBytes(Postfix); }
        }

        public string Decrypt(string cipherText, string key)
        {
            // Non-Base64 input makes IsWellFormed throw InvalidCipheredDataException, so Decrypt
            // throws that rather than UntaggedCipherTextException.
            if (IsWellFormed(cipherText))
            {
                var rawCipherText = Convert.FromBase64String(cipherText);
                // For a 42-byte payload, 42 - 5 - 5 = 32, so bytes 5 to 36 form the IV and
                // ciphertext.
                int lastIndex = rawCipherText.Length - PrefixBytes.Length - PostfixBytes.Length;
                var cipherBytes = rawCipherText
                    .Skip(PrefixBytes.Length)
                    .Take(lastIndex)
                    .ToArray();

                return _symmetricCipher.Decrypt(cipherBytes, key);   
            }

            throw new UntaggedCipherTextException();
        }

        public string Encrypt(string plaintext, string key)
        {
            // Null plaintext throws ArgumentNullException from the Base64 check and is not caught.
            try
            {
                // Tagged values come back unchanged, so encrypting twice does not wrap them twice.
                if (!IsWellFormed(plaintext)) return GetEncryptedBase64String(plaintext, key);

                return plaintext;
            }
            catch (InvalidCipheredDataException)
            {
                // Ordinary text is usually not valid Base64, so this is the common path that
                // encrypts it.
                return GetEncryptedBase64String(plaintext, key);
            }
        }

        public bool IsWellFormed(string cipherText)
        {
            byte[] rawCipherText;

            // Regular exception messages for each error are preferred against returning booleans.
            try
            {
                rawCipherText = Convert.FromBase64String(cipherText);
            }
            catch (FormatException e)
            {
                throw new InvalidCipheredDataException("Invalid string for decipher", e);
            }

            /*
             * The decoded bytes must begin with the [enc: tag, which is 5 characters long,
             * and end with the :enc] tag, which is 5 characters long as well.
             */
            var firstChunk = rawCipherText.Take(PrefixBytes.Length).ToArray();
            // Input shorter than 5 bytes gives a negative index, Skip returns everything, and the
            // prefix check then fails.
            int lastIndex = rawCipherText.Length - PostfixBytes.Length;
            var lastChunk = rawCipherText.Skip(lastIndex).ToArray();

            return firstChunk.SequenceEqual(PrefixBytes)
                && lastChunk.SequenceEqual(PostfixBytes);
        }

        private string GetEncryptedBase64String(string plaintext, string key)
        {
            // Output is Base64 of the prefix, the IV and ciphertext, then the postfix.
            byte[] cipherTextBytes = _symmetricCipher.Encrypt(plaintext, key);
            return Convert.ToBase64String(
                                            PrefixBytes
                                            .Concat(cipherTextBytes)
                                            .Concat(PostfixBytes)
                                            .ToArray()
                );
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose of the application-specific managed resources.
            Dispose(true);

            // Suppress finalization by the garbage collector, because this
            // instance has already been cleaned-up.
            GC.SuppressFinalize(this);
        }

        // True if the instance is being disposed by a direct call to Dispose().
        // False if this instance is being disposed by the garbage collector.
        protected virtual void Dispose(bool disposing)
        {
            // The wrapped cipher is not disposed here; its owner must dispose it.
            if (!_disposed)
            {
                // We have nothing to dispose

                _disposed = true;
            }
        }
        #endregion

        ~ConfigSymmetricCipher()
        {
            Dispose(false);
        }
    }
}
