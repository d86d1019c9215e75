using System;
using System.IO;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileGTRTests
    {
        // Load address: every pointer in the module is Load + file offset.
        private const int Load = 0x8000;

        // Header: 0 delay, 1 "GTR", 4 version, 5 load address, 7 title (32), 39 sample table (15 words),
        // 69 ornament table (16 words), 101 pattern table (32 x 3 words), 293 position count,
        // 294 loop position, 295 position list (pattern table offsets, 6 per pattern), then the data.
        // Sample: loop byte, length byte (both in bytes), 4-byte steps (amplitude, flags, tone offset).
        // Ornament: loop, length, signed note steps. channels[p * 3 + c] is channel c of pattern p.
        private static byte[] Build(byte delay, byte[] positions, byte loop, byte[][] samples,
            byte[][] ornaments, byte[][] channels)
        {
            var m = new byte[0x1000];
            int n = 295;
            m[0] = delay;
            "GTR"u8.ToArray().CopyTo(m, 1);
            m[4] = 0x20;
            m[5] = Load & 0xFF;
            m[6] = Load >> 8;
            "  Tiny   tune                   "u8.ToArray().CopyTo(m, 7);
            m[293] = (byte)positions.Length;
            m[294] = loop;
            positions.CopyTo(m, n);
            n += positions.Length;
            void Put(int table, byte[][] items)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] == null)
                    {
                        continue;
                    }
                    m[table + i * 2] = (byte)(Load + n);
                    m[table + i * 2 + 1] = (byte)((Load + n) >> 8);
                    items[i].CopyTo(m, n);
                    n += items[i].Length;
                }
            }
            Put(39, samples);
            Put(69, ornaments);
            Put(101, channels);
            Array.Resize(ref m, n);
            return m;
        }

        private static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FileGTR().read, module, out output, out minfo);
        }

        [Fact]
        public void ReadsMinimalModuleLoadedAt8000()
        {
            byte[] module = Build(3, new byte[] { 0, 6 }, 1,
                new[]
                {
                    null,
                    new byte[] { 0, 8, 0x0F, 0x40, 0, 0, 0x0C, 0x40, 1, 0 }, // 1: 15 then 12 (+1), noise off
                    new byte[] { 0, 4, 0x0A, 0x25, 0, 0 },                   // 2: 10, tone off, noise 5
                },
                new[]
                {
                    new byte[] { 0, 1, 0 },      // 0: flat
                    new byte[] { 0, 2, 0, 12 },  // 1: note, note + 12
                },
                new[]
                {
                    new byte[] { 0x81, 0x18, 0xFF },        // pattern 0 A: skip 1, note 24, end
                    new byte[] { 0x81, 0xEC, 0x71, 0x24 },  // B: skip 1, volume 3, ornament 1, note 36
                    new byte[] { 0x81, 0xD0 },              // C: skip 1, empty row (channel off)
                    new byte[] { 0x62, 0x0C, 0xFF },        // pattern 1 A: sample 2, note 12, end
                    new byte[] { 0xE0 },                    // B: channel off
                    new byte[] { 0x30 },                    // C: note 48
                });

            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(9, minfo.frameCount);
            Assert.Equal(6, minfo.loopFrame);
            Assert.Equal(50, minfo.frate);
            Assert.Equal("Tiny tune", minfo.Title);
            // A 0x3BE, B 0x1DF, tones A B on, C off, all noise off, volumes 15 15-3 0.
            Assert.Equal(new byte[] { 0xBE, 0x03, 0xDF, 0x01, 0, 0, 0, 0x3C, 15, 12, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            // Second sample step (+1) and B's ornament step (note 48: 0xEF + 1).
            Assert.Equal(new byte[] { 0xBF, 0x03, 0xF0, 0x00, 0, 0, 0, 0x3C, 12, 9, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            Assert.Equal(new byte[] { 0xBF, 0x03, 0xF0, 0x00, 0, 0, 0, 0x3C, 12, 9, 0, 0, 0, 0xFF, 0, 1 }, Frame(o, 3));
            // Pattern 1: A noise only (noise 5), B off (keeps its tone), C 0xEF.
            Assert.Equal(new byte[] { 0x7C, 0x07, 0xF0, 0x00, 0xEF, 0, 5, 0x33, 10, 0, 15, 0, 0, 0xFF, 1, 0 }, Frame(o, 6));
        }

        [Fact]
        public void RejectsFileThatIsNotGtr()
        {
            // No "GTR" id at 1; and one byte short of the header.
            Assert.False(Read(new byte[300], out _, out MusicInfo minfo));
            Assert.Equal("Wrong GTR file structure!", minfo.error_string);
            Assert.False(Read(new byte[294], out _, out minfo));
            Assert.Equal("Wrong GTR file structure!", minfo.error_string);
        }

        [Fact]
        public void EnvelopeSetsRegistersAndBypassesOrnamentUntilOrnamentCommand()
        {
            byte[] module = Build(2, new byte[] { 0 }, 0,
                new[] { null, new byte[] { 0, 4, 0x0F, 0xC0, 0, 0 } },  // 1: 15, envelope flag, noise off
                new[] { new byte[] { 0, 2, 0, 12 } },                   // 0: note, note + 12
                new[]
                {
                    // A: envelope 8 period 0x10, note 24; ornament 0 (envelope off), note 24; end
                    new byte[] { 0xC8, 0x10, 0x18, 0x70, 0x18, 0xFF },
                    new byte[] { 0x81, 0x24 }, // B: note 36 for 2 rows
                    new byte[] { 0x81, 0xD0 },
                });

            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(4, minfo.frameCount);
            // A stays 0x3BE (no ornament) at volume 0x1F while B's ornament moves; R13 only on the row.
            Assert.Equal(new byte[] { 0xBE, 0x03, 0xDF, 0x01, 0, 0, 0, 0x3C, 0x1F, 15, 0, 0x10, 0, 8, 0, 0 }, Frame(o, 0));
            Assert.Equal(new byte[] { 0xBE, 0x03, 0xEF, 0x00, 0, 0, 0, 0x3C, 0x1F, 15, 0, 0x10, 0, 0xFF, 0, 0 }, Frame(o, 1));
            // Ornament command: envelope off, ornament back on.
            Assert.Equal(new byte[] { 0xBE, 0x03, 0xDF, 0x01, 0, 0, 0, 0x3C, 15, 15, 0, 0x10, 0, 0xFF, 0, 1 }, Frame(o, 2));
            Assert.Equal(new byte[] { 0xDF, 0x01, 0xEF, 0x00, 0, 0, 0, 0x3C, 15, 15, 0, 0x10, 0, 0xFF, 0, 1 }, Frame(o, 3));
        }

        [Fact]
        public void PatternEndsAfter64RowsAndLateLoopIsDropped()
        {
            // One 64-row pattern (skip 63 then a note or an empty row, no end marker), count positions.
            byte[] Song(int count, byte loop)
            {
                return Build(1, new byte[count], loop, new[] { null, new byte[] { 0, 4, 15, 0x40, 0, 0 } },
                    new[] { new byte[] { 0, 1, 0 } },
                    new[] { new byte[] { 0xBF, 0x18 }, new byte[] { 0xBF, 0xD0 }, new byte[] { 0xBF, 0xD0 } });
            }

            Assert.True(Read(Song(5, 4), out byte[] o, out MusicInfo minfo));
            Assert.Equal(320, minfo.frameCount);
            Assert.Equal(256, minfo.loopFrame); // exactly at 4/5: kept
            Assert.Equal(63, o[63 * 16 + 15]);
            Assert.Equal(0, o[64 * 16 + 15]);
            Assert.True(Read(Song(6, 5), out _, out minfo));
            Assert.Equal(384, minfo.frameCount);
            Assert.Equal(0, minfo.loopFrame);   // 320 of 384: past 4/5, dropped
        }
    }
}
