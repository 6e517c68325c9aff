/*
 * Reads and appends a cache file in fixed 320-byte blocks through an ILockableFile, opening a
 * fresh stream for each block read and each append. Reads and appends share one cursor,
 * nextReadPosition. Reads advance it block by block, and appends advance it by the bytes written,
 * which keeps it past the appended data when reading had reached the end of the file. Failures
 * other than CacheException are wrapped in CacheFileIoException. A missing file reads as no data,
 * and a failed timestamp update is only logged.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace RaldaNia
{
    public sealed class CacheFileIo : ICacheFileIo
    {
        const int BlockSize = 320;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        long nextReadPosition;

        public CacheFileIo(ILockableFile file)
        {
            LockableFile = file;
        }

        public ILockableFile LockableFile { get; private set; }

        public byte[] GetNextData(int numberOfBlocks)
        {
            // All-or-nothing: asking for 3 blocks when only 2 remain reads 640 bytes and finds no
            // data on the third. The cursor then goes back to where this call started and an empty
            // array is returned, so those blocks are read again on the next call.
            var data = new byte[BlockSize*numberOfBlocks];
            long firstReadPosition = nextReadPosition;

            for (int i = 0; i < numberOfBlocks; i++)
            {
                var thisBlock = GetNextDataBlock();

                if (thisBlock.Length > 0)
                {
                    thisBlock.CopyTo(data, i*BlockSize);
                }
                else
                {
                    nextReadPosition = firstReadPosition;
                    return new byte[0];
                }
            }

            return data;
        }

        public void AppendDataBlock(byte[] decoded)
        {
            try
            {
                using (var targetStream = LockableFile.OpenStreamForAppending())
                {
                    targetStream.Write(decoded, 0, decoded.Length);
                    nextReadPosition += decoded.Length;
                }
            }
            catch (CacheException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CacheFileIoException(e);
            }
        }

        public void UpdateFileModificationTime()
        {
            try
            {
                LockableFile.UpdateFileModificationTime();
            }
            catch (FileNotFoundException e)
            {
                Log.InfoFormat("Unable to update file modification time of \"{0}\": {1}", LockableFile.FileIdentifier.File.FullName, e.Message);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Unable to update file modification time of \"{0}\": {1}", LockableFile.FileIdentifier.File.FullName, e);
            }
        }

        public void DeleteFile()
        {
            try
            {
                LockableFile.DeleteFile();
            }
            catch (Exception e)
            {
                throw new CacheFileIoException(e);
            }
        }

        byte[] GetNextDataBlock()
        {
            try
            {
                using (var stream = LockableFile.OpenStreamForReading())
                {
                    return ExtractNextDataBlockFromStream(stream);
                }
            }
            catch (CacheException) { throw; }
            catch (FileNotFoundException)
            {
                // A missing file is treated like an empty one, which makes GetNextData return an
                // empty array instead of failing.
                Log.InfoFormat("No cache file: {0}", LockableFile.FileIdentifier.File.FullName);
                return new byte[0];
            }
            catch (Exception e)
            {
                throw new CacheFileIoException(e);
            }
        }
        
        byte[] ExtractNextDataBlockFromStream(Stream stream)
        {
            stream.Seek(nextReadPosition, SeekOrigin.Begin);
            var thisBlock = new byte[BlockSize];
            var bytesRead = stream.Read(thisBlock, 0, BlockSize);

            if (bytesRead == 0)
            {
                return new byte[0];
            }

            // A short block, such as 100 of 320 bytes, is treated as an error rather than as end
            // of data, and the cursor does not move.
            if (bytesRead != BlockSize)
            {
                throw new CacheBlockSizeException(bytesRead, BlockSize);
            }

            nextReadPosition += BlockSize;

            return thisBlock;
        }
    }
}
