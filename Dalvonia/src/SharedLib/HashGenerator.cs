using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Computes a hash (MD5 for the backup) either block by block as a file is copied
    /// (vComputeSubHash) or over a whole stream (byteArrComputeHash). ToString gives the finished
    /// hash as lower-case hex text.
    /// </summary>
    public class HashGenerator
    {
        private readonly HashAlgorithm oAlgorithm;
        private byte[] arrHash;

        public HashGenerator(HashAlgorithm oHashAlgorithm)
        {
            if (oHashAlgorithm == null)
            {
                throw new ArgumentNullException("oHashAlgorithm");
            }
            oAlgorithm = oHashAlgorithm;
        }

        /// <summary>
        /// Adds the first nCount bytes of arrBuffer; bIsFinalBlock finishes the hash (the final block
        /// may be empty).
        /// </summary>
        public void vComputeSubHash(byte[] arrBuffer, int nCount, bool bIsFinalBlock)
        {
            if (nCount < 0)
            {
                nCount = 0;
            }
            if (bIsFinalBlock)
            {
                oAlgorithm.TransformFinalBlock(arrBuffer ?? new byte[0], 0, nCount);
                arrHash = oAlgorithm.Hash;
            }
            else
            {
                oAlgorithm.TransformBlock(arrBuffer, 0, nCount, null, 0);
            }
        }

        /// <summary>
        /// Hashes the stream from its current position to its end.
        /// </summary>
        public byte[] byteArrComputeHash(Stream oStream)
        {
            arrHash = oAlgorithm.ComputeHash(oStream);
            return arrHash;
        }

        /// <summary>
        /// The hash as hex text; empty while it is not finished.
        /// </summary>
        public override string ToString()
        {
            if (arrHash == null)
            {
                return String.Empty;
            }
            StringBuilder sbHex = new StringBuilder(arrHash.Length * 2);
            foreach (byte bValue in arrHash)
            {
                sbHex.Append(bValue.ToString("x2"));
            }
            return sbHex.ToString();
        }

        /// <summary>
        /// A 64-bit hash of a path as the online catalog keys it: the first eight bytes of the MD5
        /// of its UTF-8 text. Mac machines keep the path's case; others hash it lower-cased, as
        /// Platform.ComputeHash does.
        /// </summary>
        public static ulong sComputeHashForString(string sText, bool bIsMac)
        {
            string sKey = sText ?? "";
            if (!bIsMac)
            {
                sKey = sKey.ToLowerInvariant();
            }
            using (MD5 oMd5 = MD5.Create())
            {
                return BitConverter.ToUInt64(oMd5.ComputeHash(Encoding.UTF8.GetBytes(sKey)), 0);
            }
        }
    }
}
