/*
 * Keeps an in-memory list of a directory's files, read once at construction and sorted by last
 * write time, oldest first. Size and count queries are answered from that list rather than from
 * disk. Removing a file deletes it on disk and drops it from the list by full path, so files added
 * later by other code are never seen. If the directory cannot be read during construction, the
 * failure is logged and the list starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace RaldaNia
{
    public sealed class CacheDirectory
    {
        readonly List<FileInfo> cachedFilesystemInfo;
        
        public CacheDirectory(DirectoryInfo directory)
        {
            Directory = directory;
            cachedFilesystemInfo = new List<FileInfo>(ReadFilesOldestFirst());
        }

        public static DirectoryInfo SystemCacheDirectory
        {
            get
            {
                // Resolves to a fixed subfolder of the user's roaming application data folder;
                // nothing is created here.
                var special = Environment.SpecialFolder.ApplicationData;
                string special_folder = Environment.GetFolderPath(special);
                string target_folder = Path.Combine(special_folder, "BraritoPritatroP25Cache");
                return new DirectoryInfo(target_folder);
            }
        }

        public DirectoryInfo Directory { get; private set; }
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public long TotalCachedBytes
        {
            get { return cachedFilesystemInfo.Sum(o => o.Length); }
        }

        public int TotalCachedFiles
        {
            get { return cachedFilesystemInfo.Count(); }
        }

        public IEnumerable<FileInfo> GetFilesOldestFirst()
        {
            // Returns a copy, so callers such as the garbage collector can remove files while
            // iterating over it.
            return new List<FileInfo>(cachedFilesystemInfo);
        }

        public void RemoveFile(FileInfo file)
        {
            Log.InfoFormat("Deleteing file \"{0}\"", file.FullName);
            file.Delete();
            cachedFilesystemInfo.RemoveAll(x => (x.FullName == file.FullName));
        }

        IEnumerable<FileInfo> ReadFilesOldestFirst()
        {
            try
            {
                return Directory.GetFiles().OrderBy(o => o.LastWriteTimeUtc);
            }
            catch (IOException e)
            {
                Log.WarnFormat("Unable to read cache directory \"{0}\": {1}", Directory.FullName, e.Message);
                return Enumerable.Empty<FileInfo>();
            }
        }
    }
}
