/*
 * Swaps the byte order of 32- and 16-bit values, reads zero-terminated strings from a BinaryReader
 * or a MemoryStream, and reads fixed runs of bytes at a given position.
 */
using System;
using System.IO;
using System.Text;

namespace AYPlayer
{
    /// <summary>
    /// Byte order swaps and reads that the readers share.
    /// </summary>
    static class StreamWriterExtensions
    {
        public static UInt32 SwapByteOrder(UInt32 valueToSwap)
        {
            uint value = valueToSwap;
            // Each byte moves to the mirrored place: 0x11223344 becomes 0x44332211.
            uint new_value = ((0x000000ff & (value >> 24)) |
                              (0x0000ff00 & (value >> 8)) |
                              (0x00ff0000 & (value << 8)) |
                              (0xff000000 & (value << 24)));
            return new_value;
        }

        public static UInt16 SwapByteOrder(UInt16 valueToSwap)
        {
            UInt16 value = valueToSwap;
            int new_value = ((0x00ff & (value >> 8)) |
                              (0xff00 & (value << 8)));
            return (UInt16)(new_value);
        }

        public static Int16 SwapByteOrder(Int16 valueToSwap)
        {
            // The casts keep the bits, so -2 (0xFFFE) becomes 0xFEFF, which is -257.
            return (Int16)SwapByteOrder((UInt16)valueToSwap);
        }

        public static String ReadNullTerminationString(this BinaryReader reader, Encoding encoding)
        {
            byte[] b = new byte[1];
            var builder = new StringBuilder();

            // The loop stops at a zero byte or once the byte just read was the stream's last; that
            // last byte is not appended even if non-zero. Each byte is decoded on its own.
            while (((b[0] = reader.ReadByte()) > 0) && (reader.BaseStream.Position < reader.BaseStream.Length))
            {
                builder.Append(encoding.GetString(b));
            }
            return builder.ToString();
        }
        public static String ReadNullTerminationString(this MemoryStream reader, Encoding encoding)
        {
            byte[] b = new byte[1];
            var builder = new StringBuilder();

            // MemoryStream.ReadByte gives -1 at the end, which the cast turns into 255, but the
            // length test has already stopped the loop by then.
            while (((b[0] = (Byte)reader.ReadByte()) > 0) && (reader.Position < reader.Length))
            {
                builder.Append(encoding.GetString(b));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reads count bytes from position on. Past the end of the stream the bytes stay 0.
        /// </summary>
        public static byte[] ReadBytes(this MemoryStream stream, long position, int count)
        {
            var bytes = new byte[count];
            stream.Position = position;
            stream.Read(bytes, 0, count);
            return bytes;
        }
    }
}
