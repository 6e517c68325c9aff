/*
 * Cache exception whose message reports how many bytes a block read returned versus how many were
 * expected.
 */
using System;

namespace RaldaNia
{
    [Serializable]
    public class CacheBlockSizeException : CacheException
    {
        public CacheBlockSizeException(int bytesRead, int expected)
            : base(string.Format("Unexpected number of bytes read {0} expected {1}", bytesRead, expected))
        { }
    }
}
