using System;
using System.IO;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileSTCTests
    {
        // 0 delay | 1 position list ptr | 3 ornaments ptr | 5 patterns ptr | 7 comment (18 bytes)
        // | 27 sample number 1, 32 entries of 3 bytes, loop position, loop length
        //   (b0: volume | deviation bits 8-11 << 4; b1: 0x80 noise off, 0x40 tone off, 0x20 deviation up,
        //   else noise period; b2: deviation low byte)
        // | 126 position list: last position 0, pattern number 1, transposition
        // | 129 ornaments 0 and 1: number + 32 note offsets | 195 pattern 1: number, streams A, B, C
        // | 202 stream A | stream B (= C)
        static byte[] Module(byte delay, sbyte transposition, byte[] sample, byte loop, byte loopLength,
            byte[] ornament1, byte[] a, byte[] bc)
        {
            var m = new byte[202 + a.Length + bc.Length];
            m[0] = delay;
            Put(m, 1, 126);
            Put(m, 3, 129);
            Put(m, 5, 195);
            for (int i = 0; i < 18; i++)
            {
                m[7 + i] = (byte)"  Test   song     "[i];
            }
            m[27] = 1;
            sample.CopyTo(m, 28);
            m[124] = loop;
            m[125] = loopLength;
            m[127] = 1;
            m[128] = (byte)transposition;
            m[162] = 1;
            ornament1.CopyTo(m, 163);
            m[195] = 1;
            Put(m, 196, 202);
            Put(m, 198, 202 + a.Length);
            Put(m, 200, 202 + a.Length);
            a.CopyTo(m, 202);
            bc.CopyTo(m, 202 + a.Length);
            return m;
        }

        static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FileSTC().read, module, out output, out minfo);
        }

        [Fact]
        public void Read_MinimalModule_GivesFramesAndComment()
        {
            var sample = new byte[96];
            new byte[] { 0x0F, 0x80, 0x00, 0x1E, 0xA0, 0x02, 0x1D, 0x05, 0x03, 0x0C, 0xC0, 0x00 }.CopyTo(sample, 0);
            // A: sample 1, note 12 | empty row | note 24 | end; B, C: empty rows. Delay 2, transposition +2.
            var m = Module(2, 2, sample, 0, 0, new byte[32],
                new byte[] { 0x61, 0x0C, 0x81, 0x18, 0xFF }, new byte[] { 0x81, 0x81, 0x81 });

            Assert.True(Read(m, out var o, out var mi), mi.error_string);
            Assert.Equal(6, mi.frameCount);
            Assert.Equal(0, mi.loopFrame);
            Assert.Equal(50, mi.frate);
            Assert.Equal("Test song", mi.Comments);
            // note 14 = 1712 (0x6B0); volume 15, noise off on A
            Assert.Equal(new byte[] { 0xB0, 6, 0, 0, 0, 0, 0, 8, 15, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            // deviation +0x102, volume 14
            Assert.Equal(new byte[] { 0xB2, 7, 0, 0, 0, 0, 0, 8, 14, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            // row 1: deviation -0x103, noise 5 on, volume 13
            Assert.Equal(new byte[] { 0xAD, 5, 0, 0, 0, 0, 5, 0, 13, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 2));
            // tone and noise off
            Assert.Equal(new byte[] { 0xB0, 6, 0, 0, 0, 0, 5, 9, 12, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 3));
            // row 2: note 26 = 856 (0x358), sample restarts
            Assert.Equal(new byte[] { 0x58, 3, 0, 0, 0, 0, 5, 8, 15, 0, 0, 0, 0, 0xFF, 0, 2 }, Frame(o, 4));
        }

        [Fact]
        public void Read_BadPointers_Fails()
        {
            var m = Module(2, 0, new byte[96], 0, 0, new byte[32], new byte[] { 0xFF }, new byte[] { 0x81 });
            Put(m, 5, 100); // patterns before ornaments

            Assert.False(Read(m, out _, out var mi));
            Assert.Equal("Wrong STC file structure!", mi.error_string);
        }

        [Fact]
        public void Read_SampleLoopOrnamentEnvelopeSkip_FollowRules()
        {
            var sample = new byte[96];
            for (int i = 0; i < 32; i++)
            {
                sample[i * 3] = 15;
                sample[i * 3 + 1] = 0x80;
            }
            sample[6] = 5;
            sample[9] = 6;
            sample[90] = 7;
            sample[93] = 9;
            var ornament = new byte[32];
            ornament[1] = 12;
            ornament[2] = 0xFF;
            // A: ornament 1, sample 1, note 12 | note off | end.
            // B, C: skip 1 row, envelope 10 with period 0x20, sample 1, note 12 | (skipped) note off.
            // Sample loops from position 3 (entry 2) for 2 entries; delay 40.
            var m = Module(40, 0, sample, 3, 1, ornament,
                new byte[] { 0x71, 0x61, 0x0C, 0x80, 0xFF }, new byte[] { 0xA2, 0x8A, 0x20, 0x61, 0x0C, 0x80 });

            Assert.True(Read(m, out var o, out var mi), mi.error_string);
            Assert.Equal(80, mi.frameCount);
            // envelope written once, volume bit 4 set while on
            Assert.Equal(new byte[] { 0x20, 0, 10 }, Frame(o, 0)[11..14]);
            Assert.Equal(0xFF, o[16 + 13]);
            Assert.Equal(0x1F, o[16 + 9]);
            // ornament follows the sample position: 12 + 0, +12, -1 -> 1916, 958, 2016
            Assert.Equal(1916, o[0] | o[1] << 8);
            Assert.Equal(958, o[16] | o[17] << 8);
            Assert.Equal(2016, o[32] | o[33] << 8);
            // frames 30..34: entry 30, then loop entries 2, 3, 2, 3 (entry 31 is never reached)
            int[] volumes = { 7, 5, 6, 5, 6 };
            for (int f = 30; f < 35; f++)
            {
                Assert.Equal(volumes[f - 30], o[f * 16 + 8]);
            }
            Assert.Equal(2016, o[31 * 16] | o[31 * 16 + 1] << 8);
            Assert.Equal(56, o[34 * 16 + 7]);
            // row 1: A note off; B keeps playing (row skipped) with loop entry 3
            Assert.Equal(new byte[] { 48, 0, 0x16, 0x16 }, Frame(o, 40)[7..11]);
            Assert.Equal(0, o[79 * 16 + 8]);
        }
    }
}
