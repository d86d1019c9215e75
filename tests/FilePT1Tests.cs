using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FilePT1Tests
    {
        // 0 delay | 1 number of positions | 2 loop position | 3 16 sample ptrs | 35 16 ornament ptrs (1-15 used)
        // | 67 pattern table ptr | 69 title (30 bytes) | 99 positions: pattern numbers
        // | pattern table: streams A, B, C per pattern
        // | sample 0: length, loop, 3-byte entries (b0: deviation bits 8-11 << 4 | volume;
        //   b1: 0x80 noise off, 0x40 tone off, 0x20 deviation up, else noise period; b2: deviation low byte)
        // | ornament 1: note offsets by sample position | streams
        static readonly byte[] Sample = { 3, 1, 0x0F, 0x80, 0x00, 0x0E, 0xA0, 0x04, 0x1D, 0x07, 0x02 };

        static byte[] Module(byte delay, byte loop, byte[] positions, byte[] orn1, params byte[][] streams)
        {
            int size = 99 + positions.Length + streams.Length * 2 + Sample.Length + orn1.Length;
            foreach (var s in streams)
            {
                size += s.Length;
            }
            var m = new byte[size];
            m[0] = delay;
            m[1] = (byte)positions.Length;
            m[2] = loop;
            string title = "  Little   tune";
            for (int i = 0; i < title.Length; i++)
            {
                m[69 + i] = (byte)title[i];
            }
            positions.CopyTo(m, 99);
            int table = 99 + positions.Length;
            Put(m, 67, table);
            int p = table + streams.Length * 2;
            p = Add(m, p, 3, Sample);
            p = Add(m, p, 37, orn1);
            for (int i = 0; i < streams.Length; i++)
            {
                p = Add(m, p, table + i * 2, streams[i]);
            }
            return m;
        }

        static int Add(byte[] m, int at, int pointer, byte[] part)
        {
            Put(m, pointer, at);
            part.CopyTo(m, at);
            return at + part.Length;
        }

        static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FilePT1().read, module, out output, out minfo);
        }

        [Fact]
        public void Read_MinimalModule_GivesFramesLoopAndTitle()
        {
            // Positions: pattern 0, pattern 1; loop to position 1; delay 2. Sample 0 (length 3, loop 1):
            // 15 noise off | 14 noise off, +4 | 13, noise 7, -0x102.
            // Pattern 0 A: sample 0, note 36 | empty | end. Pattern 1 A: note 48 | end. B, C: empty rows.
            var empty = new byte[] { 0x90, 0x90 };
            var m = Module(2, 1, new byte[] { 0, 1 }, new byte[] { 0 },
                new byte[] { 0x60, 0x24, 0x90, 0xFF }, empty, empty, new byte[] { 0x30, 0xFF }, empty, empty);

            Assert.True(Read(m, out var o, out var mi), mi.error_string);
            Assert.Equal(6, mi.frameCount);
            Assert.Equal(4, mi.loopFrame);
            Assert.Equal(50, mi.frate);
            Assert.Equal("Little tune", mi.Title);
            // note 36 = 0x1DF
            Assert.Equal(new byte[] { 0xDF, 1, 0, 0, 0, 0, 0, 8, 15, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            Assert.Equal(new byte[] { 0xE3, 1, 0, 0, 0, 0, 0, 8, 14, 0, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            Assert.Equal(new byte[] { 0xDD, 0, 0, 0, 0, 0, 7, 0, 13, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 2));
            // sample loops back to entry 1
            Assert.Equal(new byte[] { 0xE3, 1, 0, 0, 0, 0, 7, 8, 14, 0, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 3));
            // pattern 1: note 48 = 0xEF
            Assert.Equal(new byte[] { 0xEF, 0, 0, 0, 0, 0, 7, 8, 15, 0, 0, 0, 0, 0xFF, 1, 0 }, Frame(o, 4));
        }

        [Fact]
        public void Read_NotPT1_Fails()
        {
            var br = new BinaryReader(new MemoryStream(new byte[99]));
            byte[] o = null;
            var mi = new MusicInfo();

            Assert.False(new FilePT1().read(ref br, ref o, ref mi));
            Assert.Equal("Wrong PT1 file!", mi.error_string);

            // A pattern table, then a pattern stream, that points past the end of the file.
            var empty = new byte[] { 0x90, 0xFF };
            var m = Module(2, 0, new byte[] { 0 }, new byte[] { 0 }, empty, empty, empty);
            Put(m, 67, 0xFFF0);
            Assert.False(Read(m, out o, out mi));
            Assert.Equal("Wrong PT1 file!", mi.error_string);
            m = Module(2, 0, new byte[] { 0 }, new byte[] { 0 }, empty, empty, empty);
            Put(m, m[67] | m[68] << 8, 0xFFF0);
            Assert.False(Read(m, out o, out mi));
            Assert.Equal("Wrong PT1 file!", mi.error_string);
        }

        [Fact]
        public void Read_DelayZero_GivesRowsOf256Frames()
        {
            // Header delay 0: A sample 0, note 36 | end; B, C one empty row.
            var m = Module(0, 0, new byte[] { 0 }, new byte[] { 0 },
                new byte[] { 0x60, 0x24, 0xFF }, new byte[] { 0x90 }, new byte[] { 0x90 });
            MusicInfo mi = null;
            var read = Task.Run(() => Read(m, out _, out mi));

            Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "read does not end");
            Assert.True(read.Result, mi.error_string);
            Assert.Equal(256, mi.frameCount);
        }

        [Fact]
        public void Read_VolumeOrnamentEnvelopeDelaySkip_FollowRules()
        {
            // A: sample 0, ornament 1 (0, +12, -12), volume 8, delay 2, note 36 | note off | end.
            // B: sample 0, envelope 10 with period 0x1234, skip 1 row, note 48 | (skipped) note off.
            // Header delay 3; the delay command shortens rows to 2 frames from row 0 on.
            var m = Module(3, 0, new byte[] { 0 }, new byte[] { 0, 12, 0xF4 },
                new byte[] { 0x60, 0x71, 0xA9, 0x93, 0x24, 0x80, 0xFF },
                new byte[] { 0x60, 0x8B, 0x34, 0x12, 0xB2, 0x30, 0x80 }, new byte[] { 0x90, 0x90 });

            Assert.True(Read(m, out var o, out var mi), mi.error_string);
            Assert.Equal(4, mi.frameCount);
            Assert.Equal(0, mi.loopFrame);
            // A: 0x1DF at volume 15 * 8 / 15 = 8; ornament +12: 0xEF + 4 at 14 -> 7; then off
            Assert.Equal(new byte[] { 0xDF, 1, 0xEF, 0, 0, 0, 0, 24, 8, 0x1F, 0, 0x34, 0x12, 10 }, Frame(o, 0)[..14]);
            Assert.Equal(new byte[] { 0xF3, 0, 0xF3, 0, 0, 0, 0, 24, 7, 0x1E, 0, 0x34, 0x12, 0xFF }, Frame(o, 1)[..14]);
            // row 1: A off, B still playing with the envelope bit
            Assert.Equal(new byte[] { 0, 0x1D, 0 }, Frame(o, 2)[8..11]);
            Assert.Equal(0x1E, o[3 * 16 + 9]);
        }
    }
}
