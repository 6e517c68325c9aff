/*
 * Cache exception that wraps an inner exception raised by cache file operations, with an empty
 * message.
 */
using System;

namespace RaldaNia
{
    [Serializable]
    public class CacheFileIoException : CacheException
    {
        public CacheFileIoException(Exception inner)
            : base(inner)
        { }
    }
}
