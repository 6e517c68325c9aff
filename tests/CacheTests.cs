/*
 * Exercises the block cache. CacheFileIo appends blocks through a LockableFile named by a
 * FileIdentifier, and a second CacheFileIo on an equal identifier reads them back from the same
 * file, in order and in whole requests. A trailing block shorter than the others makes the reader
 * throw CacheBlockSizeException. CacheGarbageCollector deletes the oldest files of a
 * CacheDirectory until the folder fits a byte limit, but never the newest file.
 */
using System;
using System.IO;
using System.Linq;
using RaldaNia;
using Xunit;

namespace BulkExport.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Fills a block with one byte value; 320 is the length these tests append as a normal
        /// block, while 100 is refused.
        /// </summary>
        static byte[] Block(byte value, int length = 320)
        {
            return Enumerable.Repeat(value, length).ToArray();
        }

        [Fact]
        public void BlocksComeBackInOrder()
        {
            var id = new FileIdentifier("recorder-a", 42);
            Assert.Equal(CacheDirectory.SystemCacheDirectory.FullName, id.File.DirectoryName);
            var writer = new CacheFileIo(new LockableFile(id));
            writer.AppendDataBlock(Block(1));
            writer.AppendDataBlock(Block(2));

            // A separate CacheFileIo, built from a new identifier with the same name and number,
            // reads what the writer appended, so the two share only the file.
            var reader = new CacheFileIo(new LockableFile(new FileIdentifier("recorder-a", 42)));
            // Two blocks of 320 come back joined as 640 bytes, in the order they were appended.
            Assert.Equal(Block(1).Concat(Block(2)), reader.GetNextData(2));
            Assert.Empty(reader.GetNextData(1));
            writer.AppendDataBlock(Block(3));
            // Only block 3 is present, so a request for two returns nothing; block 3 stays unread
            // and comes back with block 4 in the next request.
            Assert.Empty(reader.GetNextData(2));
            writer.AppendDataBlock(Block(4));
            Assert.Equal(Block(3).Concat(Block(4)), reader.GetNextData(2));
            // The same number under another recorder name finds no data, so both values identify
            // the file.
            Assert.Empty(new CacheFileIo(new LockableFile(new FileIdentifier("recorder-b", 42))).GetNextData(1));
        }

        [Fact]
        public void ShortLastBlockIsRefused()
        {
            var id = new FileIdentifier("recorder-a", 43);
            var writer = new CacheFileIo(new LockableFile(id));
            writer.AppendDataBlock(Block(1));
            writer.AppendDataBlock(Block(2, 100));

            var reader = new CacheFileIo(new LockableFile(id));
            Assert.Equal(Block(1), reader.GetNextData(1));
            // The first request returned the full block; the next one reaches the 100-byte block
            // and throws instead of returning it.
            Assert.Throws<CacheBlockSizeException>(() => reader.GetNextData(1));
        }

        [Fact]
        public void GarbageCollectionRemovesOldestFirstAndKeepsTheLast()
        {
            // A fresh folder per run keeps the byte totals below free of other files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N")));
            for (int i = 0; i < 3; i++)
            {
                string file = Path.Combine(folder.FullName, "f" + i);
                File.WriteAllBytes(file, new byte[100]);
                // f0 gets the base time plus 3 hours, f1 plus 2 and f2 plus 1, so f2 is oldest and
                // f0 newest.
                File.SetLastWriteTimeUtc(file, new DateTime(2026, 1, 1).AddHours(3 - i));
            }

            // There are 300 bytes against a limit of 150. Removing f2 leaves 200, still over;
            // removing f1 leaves 100, so only f0 stays.
            new CacheGarbageCollector(new CacheDirectory(folder), 150).RemoveAsNeeded();
            Assert.Equal(new[] { "f0" }, folder.GetFiles().Select(f => f.Name));

            File.WriteAllBytes(Path.Combine(folder.FullName, "f3"), new byte[100]);
            // f3 carries the current time and is newest. Removing f0 leaves 100 bytes, still above
            // 10, yet f3 is kept as the last file.
            new CacheGarbageCollector(new CacheDirectory(folder), 10).RemoveAsNeeded();
            Assert.Equal(new[] { "f3" }, folder.GetFiles().Select(f => f.Name));
        }
    }
}
