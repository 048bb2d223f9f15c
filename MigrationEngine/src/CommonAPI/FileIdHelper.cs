using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommonAPI
{
    /// <summary>A stable key for a source file: the SHA-256 (lower-case hex) of its full path.</summary>
    public class FileIdHelper
    {
        public string GetKey(string path)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path)));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
