/*
 * Serializable exception with only a parameterless constructor, so it carries no message.
 */
using System;

namespace RaldaNia
{
    [Serializable]
    class AudioTranscodingServiceMissingUrlException : Exception
    {
        public AudioTranscodingServiceMissingUrlException()
        {
        }
    }
}
