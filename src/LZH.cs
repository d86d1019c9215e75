using System;
using System.IO;
using Hst.Compression.Lha;

namespace AYPlayer
{
    /// <summary>
    /// Unpacks the raw -lh5- stream that a VTX file holds after its header. The decoding is done by
    /// Hst.Compression.
    /// </summary>
    class LZH
    {
        /// <summary>
        /// Unpacks srcLen bytes of src from srcOffset into dst. Returns true when the stream gave at
        /// least dstLen bytes, false when it gave fewer or could not be decoded.
        /// </summary>
        public bool LzUnpack(ref byte[] src, int srcOffset, int srcLen, ref byte[] dst, int dstLen)
        {
            var header = new LzHeader { Method = "-lh5-", PackedSize = srcLen, OriginalSize = dstLen };
            var unpacked = new MemoryStream();
            try
            {
                int readSize;
                Extract.DecodeLzHuf(new MemoryStream(src, srcOffset, srcLen), unpacked, header, out readSize);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Copy(unpacked.GetBuffer(), dst, Math.Min(unpacked.Length, dstLen));
            return unpacked.Length >= dstLen;
        }
    }
}
