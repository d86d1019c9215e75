using System;
using System.IO;

namespace AYPlayer.Tests
{
    /// <summary>
    /// What the reader tests share: a reader's call as the program makes it, a frame of its output,
    /// a channel's tone in it, and a little-endian word in a module.
    /// </summary>
    internal static class Modules
    {
        public delegate bool Reader(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo);

        public static bool Read(Reader read, byte[] module, out byte[] output, out MusicInfo minfo)
        {
            var br = new BinaryReader(new MemoryStream(module));
            output = null;
            minfo = new MusicInfo();
            return read(ref br, ref output, ref minfo);
        }

        public static byte[] Frame(byte[] output, int f)
        {
            return output.AsSpan(f * 16, 16).ToArray();
        }

        /// <summary>
        /// The tone period of channel ch (0 to 2) in a frame.
        /// </summary>
        public static int Tone(byte[] output, int f, int ch)
        {
            return output[f * 16 + ch * 2] | output[f * 16 + ch * 2 + 1] << 8;
        }

        public static void Put(byte[] m, int at, int value)
        {
            m[at] = (byte)value;
            m[at + 1] = (byte)(value >> 8);
        }
    }
}
