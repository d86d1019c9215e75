using System;
using System.IO;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileSTPTests
    {
        // 0 delay | 1 position list ptr | 3 pattern table ptr | 5 ornament table ptr (= patterns + 6)
        // | 7 sample table ptr (= ornaments + 32) | 10 "KSA" marks a title at 38 (25 bytes)
        // | 63 position list: count, loop position, then (pattern table offset, transposition) pairs
        // | pattern 0: streams A, B, C | 16 ornament ptrs | 15 sample ptrs
        // | ornament 0 (loop 0, length 1, offset 0), ornament 1: loop, length, note offsets
        // | samples 0, 1: loop (negative = stop), length, 4-byte entries
        //   (b: 0x80 noise off, 0x10 tone off, volume; c: noise period << 1, bit 0 envelope; int16 deviation)
        // | stream A | stream B (= C)
        static byte[] Module(byte delay, byte[] positions, byte[] orn1, byte[] smp0, byte[] smp1, byte[] a, byte[] bc)
        {
            var m = new byte[63 + positions.Length + 71 + orn1.Length + smp0.Length + smp1.Length + a.Length + bc.Length];
            m[0] = delay;
            Text(m, 10, "KSA");
            Text(m, 38, "  Demo   tune");
            int p = 63;
            Put(m, 1, p);
            positions.CopyTo(m, p);
            p += positions.Length;
            int patterns = p;
            Put(m, 3, patterns);
            Put(m, 5, patterns + 6);
            Put(m, 7, patterns + 38);
            p += 68;
            Put(m, patterns + 6, p);
            m[p + 1] = 1;
            p += 3;
            p = Add(m, p, patterns + 8, orn1);
            p = Add(m, p, patterns + 38, smp0);
            p = Add(m, p, patterns + 40, smp1);
            p = Add(m, p, patterns, a);
            Put(m, patterns + 4, p);
            Add(m, p, patterns + 2, bc);
            return m;
        }

        static void Text(byte[] m, int at, string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                m[at + i] = (byte)text[i];
            }
        }

        static int Add(byte[] m, int at, int pointer, byte[] part)
        {
            Put(m, pointer, at);
            part.CopyTo(m, at);
            return at + part.Length;
        }

        static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FileSTP().read, module, out output, out minfo);
        }

        // Two positions of pattern 0 (transposition 0, +12), loop to position 1; delay 2.
        // Sample 0 (loop 1, length 3): 15 noise off | 14 noise off, +3 | 13 tone off, noise 5, -2.
        // A: note 24 | empty row | end; B, C: empty rows.
        static byte[] Basic()
        {
            return Module(2, new byte[] { 2, 1, 0, 0, 0, 12 }, new byte[] { 0, 1, 0 },
                new byte[] { 1, 3, 0x8F, 0, 0, 0, 0x8E, 0, 3, 0, 0x1D, 0x0A, 0xFE, 0xFF },
                new byte[] { 0, 1, 0, 0, 0, 0 }, new byte[] { 0x19, 0xE0, 0x00 }, new byte[] { 0xE0, 0xE0 });
        }

        [Fact]
        public void Read_MinimalModule_GivesFramesLoopAndTitle()
        {
            Assert.True(Read(Basic(), out var o, out var mi), mi.error_string);
            Assert.Equal(8, mi.frameCount);
            Assert.Equal(4, mi.loopFrame);
            Assert.Equal(50, mi.frate);
            Assert.Equal("Demo tune", mi.Title);
            // note 24 = 958 (0x3BE)
            Assert.Equal(new byte[] { 0xBE, 3, 0, 0, 0, 0, 0, 8, 15, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            Assert.Equal(new byte[] { 0xC1, 3, 0, 0, 0, 0, 0, 8, 14, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            Assert.Equal(new byte[] { 0xBC, 3, 0, 0, 0, 0, 5, 1, 13, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 2));
            // sample loops back to entry 1
            Assert.Equal(new byte[] { 0xC1, 3, 0, 0, 0, 0, 5, 8, 14, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 3));
            // position 1: note 36 = 479 (0x1DF)
            Assert.Equal(new byte[] { 0xDF, 1, 0, 0, 0, 0, 5, 8, 15, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 4));
        }

        [Fact]
        public void Read_BadSampleTablePointer_Fails()
        {
            var m = Basic();
            Put(m, 7, m[7] + (m[8] << 8) + 2); // sample table no longer 32 bytes after ornaments

            Assert.False(Read(m, out _, out var mi));
            Assert.Equal("Wrong STP file structure!", mi.error_string);
        }

        [Fact]
        public void Read_OrnamentGlissadeVolumeEnvelope_FollowRules()
        {
            // A: sample 1 (no loop, volumes 15 1 13 12), ornament 1 (+2, +12, -12, loop 1), volume -2,
            //    glissade +5, note 48 | end. B, C: ornament 1, envelope 4 period 0x30, note 48;
            //    sample 0 alternates volume 15 with envelope bit and 14 without. Delay 6.
            var m = Module(6, new byte[] { 1, 0, 0, 0 }, new byte[] { 1, 3, 2, 12, 0xF4 },
                new byte[] { 0, 2, 0x8F, 1, 0, 0, 0x8E, 0, 0, 0 },
                new byte[] { 0xFF, 4, 0x8F, 0, 0, 0, 0x81, 0, 0, 0, 0x8D, 0, 0, 0, 0x8C, 0, 0, 0 },
                new byte[] { 0x62, 0x71, 0xF3, 0xF0, 5, 0x31, 0x00 }, new byte[] { 0x71, 0xC4, 0x30, 0x31 });

            Assert.True(Read(m, out var o, out var mi), mi.error_string);
            Assert.Equal(6, mi.frameCount);
            // A tone: 214 + 5, 119 + 10, 479 + 15, 119 + 20; volume 13, 0 (clamped), 11, 10, then stopped
            int[] tones = { 219, 129, 494, 139, 139 };
            int[] volumes = { 13, 0, 11, 10, 0 };
            for (int f = 0; f < 5; f++)
            {
                Assert.Equal(tones[f], o[f * 16] | o[f * 16 + 1] << 8);
                Assert.Equal(volumes[f], o[f * 16 + 8]);
            }
            Assert.Equal(56, o[3 * 16 + 7]);
            Assert.Equal(48, o[4 * 16 + 7]);
            // B: envelope written once; no ornament while the envelope is on; bit 4 from the sample
            Assert.Equal(new byte[] { 0x30, 0, 4 }, Frame(o, 0)[11..14]);
            Assert.Equal(0xFF, o[16 + 13]);
            Assert.Equal(new byte[] { 239, 0, 239, 0 }, Frame(o, 2)[2..6]);
            Assert.Equal(new byte[] { 0x1F, 0x0E, 0x1F }, new[] { o[9], o[16 + 9], o[32 + 9] });
        }
    }
}
