/*
 * Checks AesCipher and ConfigSymmetricCipher, which wraps it. AesCipher round-trips text and
 * rejects ciphertext under another key. ConfigSymmetricCipher tags its output, recognises tagged
 * values, decrypts them, and returns already tagged input unchanged from Encrypt. It rejects
 * untagged or non-base64 values with distinct exceptions.
 */
using System;
using BrariTo.Crypto;
using BrariTo.Crypto.Exceptions;
using Xunit;

namespace BulkExport.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Both keys are base64 strings passed as text to every Encrypt and Decrypt call.
        /// </summary>
        const string Key = "AAECAwQFBgcICQoLDA0ODw==";
        const string OtherKey = "EBESExQVFhcYGRobHB0eHw==";

        [Fact]
        public void AesCipherRoundTripsAndRefusesAnotherKey()
        {
            var cipher = new AesCipher();
            // Encrypt's result goes straight back into Decrypt under the same key and must give
            // the original text.
            Assert.Equal("secret text", cipher.Decrypt(cipher.Encrypt("secret text", Key), Key));

            // "secret" under Key with a fixed IV, so the wrong key's padding check fails every run.
            var fixedCipherText = Convert.FromBase64String("BwcHBwcHBwcHBwcHBwcHBx/AdIgpBDP2Lme8MhLmnpc=");
            Assert.Equal("secret", cipher.Decrypt(fixedCipherText, Key));
            Assert.Throws<InvalidCipheredDataException>(() => cipher.Decrypt(fixedCipherText, OtherKey));
        }

        [Fact]
        public void ConfigCipherTagsRecognisesAndDecrypts()
        {
            var cipher = new ConfigSymmetricCipher(new AesCipher());
            string tagged = cipher.Encrypt("password", Key);
            // IsWellFormed accepts Encrypt's output, which is how a tagged config value is
            // recognised.
            Assert.True(cipher.IsWellFormed(tagged));
            Assert.Equal("password", cipher.Decrypt(tagged, Key));
            // Encrypting a value that is already tagged returns it unchanged, so it is not
            // encrypted twice.
            Assert.Equal(tagged, cipher.Encrypt(tagged, Key));
        }

        [Fact]
        public void ConfigCipherRefusesUntaggedAndNonBase64Values()
        {
            var cipher = new ConfigSymmetricCipher(new AesCipher());
            // Valid base64 that lacks the tag raises UntaggedCipherTextException, while text that
            // is not base64 raises InvalidCipheredDataException.
            Assert.Throws<UntaggedCipherTextException>(() => cipher.Decrypt(Convert.ToBase64String(new byte[20]), Key));
            Assert.Throws<InvalidCipheredDataException>(() => cipher.Decrypt("not base64!", Key));
        }
    }
}
