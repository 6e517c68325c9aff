/*
 * Signals data that cannot be handled as cipher text: AesCipher.Decrypt wraps cryptographic
 * failures in it, and ConfigSymmetricCipher raises it for input that is not valid base64.
 */
using System;
using System.Runtime.Serialization;

namespace BrariTo.Crypto.Exceptions
{
    [Serializable]
    public class InvalidCipheredDataException : Exception
    {
        public InvalidCipheredDataException() { }

        public InvalidCipheredDataException(string message) : base(message) { }

        public InvalidCipheredDataException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor required for the Serializable attribute to round-trip.
        /// </summary>
        protected InvalidCipheredDataException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
