/*
 * Base exception for cache failures; the wrapping constructor leaves the message empty and keeps
 * the cause as the inner exception.
 */
using System;

namespace RaldaNia
{
    [Serializable]
    public class CacheException : Exception
    {
        public CacheException(Exception inner)
            : base(string.Empty, inner)
        { }

        public CacheException(string message)
            : base(message)
        { }
    }
}
