/*
 * Builds the cache file location for one recorder identifier and call id. The identifier is
 * MD5-hashed to hex and joined with a version prefix and the call id into a .dat name in the
 * system cache directory. The path is computed once, in the constructor.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RaldaNia
{
    public class FileIdentifier {
        public FileInfo File { get; set; }
        /// <summary>
        /// This prefix is part of every file name, so changing it gives every identifier and call a
        /// different file.
        /// </summary>
        private const string CacheFileVersion = "01";
        private readonly string recorderIdentifier;
        private readonly int callId;
        public FileIdentifier(string identifier, int callId)
        {
            recorderIdentifier = identifier;
            this.callId = callId;
            File = CreateFromInputs();
        }
        private static string CalculateMD5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            // Encoding.ASCII turns any non-ASCII character into '?' before hashing.
            var inputBytes = Encoding.ASCII.GetBytes(input);
            var hash = md5.ComputeHash(inputBytes);
            var sb = new StringBuilder();
            foreach (var b in hash)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
        private FileInfo CreateFromInputs()
        {
            // For example, call id 42 gives "01-<32 hex digits>-42.dat".
            return new FileInfo(Path.Combine(CacheDirectory.SystemCacheDirectory.FullName,CacheFileVersion+"-"+CalculateMD5Hash(recorderIdentifier)+"-"+callId.ToString()+".dat"));
        }
    }
}
