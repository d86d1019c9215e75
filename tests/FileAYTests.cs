using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AYPlayer.Tests
{
    public class FileAYTests
    {
        // Z80 code loaded at 0x8000. WR (0x802A) selects register D through 0xFFFD and writes E
        // through 0xBFFD. Song A init (0x8000): R0=0x34, R1=0x12, R8=0x0F, R13=0x0E. Interrupt
        // (0x8019): counter at 0x8040 + 1, R0=counter while it is below 4, then R8=0.
        // Song B init (0x8034): R0=0x77, R9=0x0A.
        // Block compares (0x8041), searching 0x22 in 11 22 33 44 at 0x807F: CPIR from the start
        // with BC=4 writes R4=C, R0=L, R2=F; CPDR from the end with BC=4 writes R5=C, R11=L,
        // R12=F; then R8=0x0F.
        private static readonly byte[] Code =
        {
            0x11, 0x34, 0x00, 0xCD, 0x2A, 0x80, 0x11, 0x12, 0x01, 0xCD, 0x2A, 0x80,
            0x11, 0x0F, 0x08, 0xCD, 0x2A, 0x80, 0x11, 0x0E, 0x0D, 0xCD, 0x2A, 0x80, 0xC9,
            0x21, 0x40, 0x80, 0x34, 0x7E, 0xFE, 0x04, 0x30, 0x05, 0x5F, 0x16, 0x00, 0x18, 0x03,
            0x11, 0x00, 0x08,
            0x01, 0xFD, 0xFF, 0xED, 0x51, 0x06, 0xBF, 0xED, 0x59, 0xC9,
            0x11, 0x77, 0x00, 0xCD, 0x2A, 0x80, 0x11, 0x0A, 0x09, 0xC3, 0x2A, 0x80,
            0x00,
            0x21, 0x7F, 0x80, 0x01, 0x04, 0x00, 0x3E, 0x22, 0xED, 0xB1, 0xF5,
            0x59, 0x16, 0x04, 0xCD, 0x2A, 0x80, 0x5D, 0x16, 0x00, 0xCD, 0x2A, 0x80,
            0xD1, 0x16, 0x02, 0xCD, 0x2A, 0x80,
            0x21, 0x82, 0x80, 0x01, 0x04, 0x00, 0xED, 0xB9, 0xF5,
            0x59, 0x16, 0x05, 0xCD, 0x2A, 0x80, 0x5D, 0x16, 0x0B, 0xCD, 0x2A, 0x80,
            0xD1, 0x16, 0x0C, 0xCD, 0x2A, 0x80, 0x11, 0x0F, 0x08, 0xC3, 0x2A, 0x80,
            0x11, 0x22, 0x33, 0x44
        };

        private static void Word(byte[] b, int at, int value)
        {
            b[at] = (byte)(value >> 8);
            b[at + 1] = (byte)value;
        }

        // Pointers are big-endian and relative to the field that holds them.
        private static void Ptr(byte[] b, int at, int target)
        {
            Word(b, at, target - at);
        }

        internal static byte[] BuildAy()
        {
            var b = new byte[112 + Code.Length];
            System.Text.Encoding.ASCII.GetBytes("ZXAYEMUL").CopyTo(b, 0);
            Ptr(b, 12, 76);                 // author
            Ptr(b, 14, 83);                 // misc
            b[16] = 1;                      // two songs
            Ptr(b, 18, 20);                 // song structures
            Ptr(b, 20, 96);                 // song A name
            Ptr(b, 22, 28);                 // song A data
            Ptr(b, 24, 103);                // song B name
            Ptr(b, 26, 42);                 // song B data
            Word(b, 32, 100);               // song A length: 100 frames
            Ptr(b, 38, 56);                 // song A points
            Ptr(b, 40, 68);                 // blocks
            Word(b, 46, 0);                 // song B length 0: unknown
            Ptr(b, 52, 62);
            Ptr(b, 54, 68);
            Word(b, 56, 0xC000);            // song A stack, init, interrupt
            Word(b, 58, 0x8000);
            Word(b, 60, 0x8019);
            Word(b, 62, 0xC000);            // song B
            Word(b, 64, 0x8034);
            Word(b, 66, 0x8019);
            Word(b, 68, 0x8000);            // one block at 0x8000, list ends with address 0
            Word(b, 70, Code.Length);
            Ptr(b, 72, 112);
            System.Text.Encoding.ASCII.GetBytes("Tester\0Test comment\0Song A\0Song B\0").CopyTo(b, 76);
            Code.CopyTo(b, 112);
            return b;
        }

        private static bool Read(byte[] bytes, int song, out byte[] output, out MusicInfo minfo,
            out Dictionary<int, ushort> ayregs)
        {
            var br = new BinaryReader(new MemoryStream(bytes));
            output = null;
            minfo = new MusicInfo();
            ayregs = new Dictionary<int, ushort>();
            return new FileAY().read(ref br, ref minfo, ref output, song, ref ayregs);
        }

        [Fact]
        public void RunsSelectedSongAndRecordsRegisters()
        {
            byte[] ay = BuildAy();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, ay);
            try
            {
                Assert.Equal(2, new FileAY().count(path));
            }
            finally
            {
                File.Delete(path);
            }

            Assert.True(Read(ay, 0, out byte[] output, out MusicInfo minfo, out var ayregs));
            Assert.Equal("", minfo.error_string);
            Assert.Equal("Song A", minfo.Title);
            Assert.Equal("Tester", minfo.Artist);
            Assert.Equal("Test comment", minfo.Comments);
            Assert.Equal(2, minfo.songs);
            Assert.Equal(50, minfo.frate);
            Assert.Equal(1773450u, minfo.freq);
            // Frames 4 on have all volumes 0 and are trimmed. R1 keeps its low 4 bits; R13 is
            // 0xFF in frames that do not write it.
            Assert.Equal(4, minfo.frameCount);
            for (int f = 0; f < 4; f++)
            {
                var frame = new byte[16];
                frame[0] = (byte)(f == 0 ? 0x34 : f);
                frame[1] = 0x02;
                frame[8] = 0x0F;
                frame[13] = (byte)(f == 0 ? 0x0E : 0xFF);
                Assert.Equal(frame, output[(f * 16)..(f * 16 + 16)]);
            }
            // Key: T-states since the first chip data write; value: register | data << 8. The
            // init writes are 78 T-states apart; each later frame starts 70892 T-states after
            // the one before (the first at 70831) and its write comes 125 (117 for R8) T-states in.
            var expected = new Dictionary<int, ushort>
            {
                [0] = 0x3400, [78] = 0x0201, [156] = 0x0F08, [234] = 0x0E0D,
                [70956] = 0x0100, [141848] = 0x0200, [212740] = 0x0300, [283624] = 0x0008
            };
            Assert.Equal(expected, ayregs);

            // Song B: a stated length under 100 runs until 150 frames pass with no non-zero
            // volume write; R9 stays 0x0A, so nothing is trimmed.
            Assert.True(Read(ay, 1, out output, out minfo, out ayregs));
            Assert.Equal("Song B", minfo.Title);
            Assert.Equal(151, minfo.frameCount);
            Assert.Equal(new byte[] { 0x77, 0, 0, 0, 0, 0, 0, 0, 0, 0x0A, 0, 0, 0, 0xFF, 0, 0 }, output[..16]);
            Assert.Equal(3, output[150 * 16]);
            Assert.Equal((ushort)0x7700, ayregs[0]);
            Assert.Equal((ushort)0x0A09, ayregs[71]);   // JP WR, not CALL: 7 T-states less
        }

        [Fact]
        public void BlockComparesStopAtTheMatchWithZeroSet()
        {
            byte[] ay = BuildAy();
            Word(ay, 64, 0x8041);           // song B init: the block compares
            Assert.True(Read(ay, 1, out byte[] output, out MusicInfo minfo, out _));
            // CPIR stops past 0x22 with HL=0x8081, BC=2; CPDR stops past it with HL=0x807F,
            // BC=1. F after each: Z, P/V (BC not 0) and N.
            Assert.Equal(new byte[] { 0x81, 0, 0x46, 0, 2, 1, 0, 0, 0x0F, 0, 0, 0x7F, 0x46, 0xFF, 0, 0 }, output[..16]);
        }

        [Fact]
        public void RejectsWrongIdAndSongIndex()
        {
            byte[] ay = BuildAy();
            Assert.False(Read(ay, 2, out _, out MusicInfo minfo, out _));
            Assert.Equal("Wrong .AY file!", minfo.error_string);

            ay[0] = (byte)'X';
            Assert.False(Read(ay, 0, out byte[] output, out minfo, out _));
            Assert.Equal("Wrong .AY file!", minfo.error_string);
            Assert.Null(output);
        }
    }
}
