/*
 * Deletes cached files oldest first until the directory's tracked total drops below the preferred
 * maximum, never deleting the last remaining file.
 */
using System.IO;

namespace RaldaNia
{
    public sealed class CacheGarbageCollector : ICacheGarbageCollector
    {
        readonly CacheDirectory cacheDirectory;
        readonly long preferredMaximumCacheBytes;

        public CacheGarbageCollector(CacheDirectory cacheDirectory, long preferredMaximumCacheBytes)
        {
            this.cacheDirectory = cacheDirectory;
            this.preferredMaximumCacheBytes = preferredMaximumCacheBytes;
        }

        public void RemoveAsNeeded()
        {
            foreach (FileInfo file in cacheDirectory.GetFilesOldestFirst())
            {
                if (StopForGarbageCollection) break;
                cacheDirectory.RemoveFile(file);
            }
        }

        bool StopForGarbageCollection
        {
            get
            {
                // Example: with a 1000-byte limit and files of 600 and 500 bytes, 1100 is not
                // below 1000, so the older file is removed, leaving 500, and the loop stops.
                return cacheDirectory.TotalCachedBytes < preferredMaximumCacheBytes || cacheDirectory.TotalCachedFiles == 1;
            }
        }
    }
}
