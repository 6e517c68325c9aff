/*
 * Raised by ConfigSymmetricCipher.Decrypt when input decodes from base64 but lacks the [enc:
 * prefix or :enc] postfix.
 */
using System;
using System.Runtime.Serialization;

namespace BrariTo.Crypto.Exceptions
{
    [Serializable]
    public class UntaggedCipherTextException : Exception
    {
        public UntaggedCipherTextException() { }

        public UntaggedCipherTextException(string message) : base(message) { }

        public UntaggedCipherTextException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor required for the Serializable attribute to round-trip.
        /// </summary>
        protected UntaggedCipherTextException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
