using System;
using System.IO;
using System.Security.Cryptography;

namespace AlderelCoop.Core
{
    public static class Hash
    {
        /// SHA-256 of a file as lowercase hex; progress, when given, gets the byte count of each block read.
        public static string Sha256File(string path, Action<int> progress = null)
        {
            using (var sha = SHA256.Create())
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    progress?.Invoke(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
