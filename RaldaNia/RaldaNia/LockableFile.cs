/*
 * Opens the cache file named by a FileIdentifier for exclusive reading or appending, with
 * FileShare.None. When another handle holds the file, the open is retried every 10 ms until it
 * succeeds. Other IO errors are wrapped in CacheFileIoException. Both open methods first create
 * the directory. Reading lets a missing file surface as FileNotFoundException, while appending
 * creates the file instead. A waiting caller proceeds only once the current holder disposes its
 * stream.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;

namespace RaldaNia
{
    public class LockableFile : ILockableFile
    {
        /// <summary>
        /// This HRESULT is compared with Marshal.GetHRForException to recognise a sharing
        /// violation, the only error that is retried.
        /// </summary>
        private const int ErrorSharingViolation = -2147024864;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LockableFile(FileIdentifier fileId)
        {
            FileIdentifier = fileId;
        }

        public FileIdentifier FileIdentifier { get; private set; }

        public Stream OpenStreamForReading()
        {
            CreateDirectory();

            // The loop has no retry limit, so it waits as long as another handle keeps the file
            // open.
            while (true)
                try
                {
                    return FileIdentifier.File.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                }
                catch (FileNotFoundException)
                {
                    // FileNotFoundException derives from IOException, so it is rethrown here
                    // before the IOException handler can wrap it.
                    throw;
                }
                catch (IOException e)
                {
                    if (Marshal.GetHRForException(e) != ErrorSharingViolation)
                        throw new CacheFileIoException(e);

                    Thread.Sleep(10);
                }
        }


        public Stream OpenStreamForAppending()
        {
            CreateDirectory();

            while (true)
            {
                try
                {
                    // FileMode.Append needs FileAccess.Write and places the stream at the end of
                    // the file.
                    return FileIdentifier.File.Open(FileMode.Append, FileAccess.Write, FileShare.None);
                }
                catch (FileNotFoundException)
                {
                    Log.InfoFormat("Creating cache file \"{0}\"", FileIdentifier.File.FullName);
                    // FileInfo.Create opens the new file read/write with no sharing; this call is
                    // outside the sharing-violation retry.
                    return FileIdentifier.File.Create();
                }
                catch (IOException e)
                {
                    if (Marshal.GetHRForException(e) != ErrorSharingViolation)
                        throw new CacheFileIoException(e);

                    Thread.Sleep(10);
                }
            }
        }

        public void UpdateFileModificationTime()
        {
            // SetLastWriteTimeUtc throws on a missing file, so an absent file is left alone.
            if (FileIdentifier.File.Exists)
                System.IO.File.SetLastWriteTimeUtc(FileIdentifier.File.FullName, DateTime.UtcNow);
        }

        public void DeleteFile()
        {
            // FileInfo.Delete does not throw when the file does not exist.
            FileIdentifier.File.Delete();
        }

        private void CreateDirectory()
        {
            // DirectoryName is null only for a root path; Directory.CreateDirectory does nothing
            // when the directory already exists.
            if (FileIdentifier.File.DirectoryName != null)
                Directory.CreateDirectory(FileIdentifier.File.DirectoryName);
            else
            {
                Log.WarnFormat("Directory not set for file: {0}", FileIdentifier.File);
            }
        }
    }
}
