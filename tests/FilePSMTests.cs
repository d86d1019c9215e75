using System;
using System.IO;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FilePSMTests
    {
        // Header words (file offsets): 0 positions, 2 sample table, 4 ornament table, 6 pattern table;
        // 8 "psm1\0" and the title. Positions: (pattern, transposition) pairs, 0xFF, loop position.
        // Pattern: delay, then A B C stream offsets; channels[p * 3 + c]. Ornament: last step, loop
        // (0x80 | step), note steps. Sample: last tick | slide bits, loop tick | count << 5, 3-byte ticks
        // (amplitude | 0x10 tone off | 0x80 noise off, noise << 3 | shift high, shift low).
        // The samples come last, so the last one ends the file.
        private static byte[] Build(byte[] positions, byte[] delays, byte[][] channels, byte[][] ornaments,
            byte[][] samples)
        {
            var m = new byte[0x1000];
            "\0\0\0\0\0\0\0\0psm1\0PSM test\0"u8.ToArray().CopyTo(m, 0);
            int n = 22;
            void Word(int at, int v)
            {
                m[at] = (byte)v;
                m[at + 1] = (byte)(v >> 8);
            }
            int Add(byte[] data)
            {
                data.CopyTo(m, n);
                n += data.Length;
                return n - data.Length;
            }
            Word(0, Add(positions));
            int patterns = n;
            n += delays.Length * 7;
            int sampleTable = n;
            n += samples.Length * 2;
            int ornamentTable = n;
            n += ornaments.Length * 2;
            Word(2, sampleTable);
            Word(4, ornamentTable);
            Word(6, patterns);
            for (int i = 0; i < ornaments.Length; i++)
            {
                Word(ornamentTable + i * 2, Add(ornaments[i]));
            }
            for (int i = 0; i < channels.Length; i++)
            {
                m[patterns + i / 3 * 7] = delays[i / 3];
                Word(patterns + i / 3 * 7 + 1 + i % 3 * 2, Add(channels[i]));
            }
            for (int i = 0; i < samples.Length; i++)
            {
                Word(sampleTable + i * 2, Add(samples[i]));
            }
            Array.Resize(ref m, n);
            return m;
        }

        private static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FilePSM().read, module, out output, out minfo);
        }

        [Fact]
        public void ReadsMinimalModuleWhoseLastSampleStopsAtFileEnd()
        {
            byte[] module = Build(new byte[] { 0, 0, 1, 2, 0xFF, 1 }, new byte[] { 2, 3 },
                new[]
                {
                    new byte[] { 0xB9, 0x9F, 0x71, 0x00 }, // pattern 0 A: 2 rows a note, volume 15, ornament 1, note 48
                    new byte[] { 0xB9, 0x9C, 0x0C },       // B: volume 12, note 48 - 12
                    new byte[] { 0xB9, 0x9F, 0x00, 0xFF }, // C: volume 15, note 48, end
                    new byte[] { 0xB9, 0x00 },             // pattern 1 (transposed +2) A: note 50
                    new byte[] { 0x60 },                   // B: stop the sample
                    new byte[] { 0xB8, 0x62, 0x05, 0x90, 0xFF }, // C: 1 row a note, sample 1, note 45, empty row, end
                },
                new[] { new byte[] { 0, 0x80, 0 }, new byte[] { 1, 0x80, 0, 12 } },
                new[]
                {
                    // 0: 15 then 13 (shift +1 each time), noise off; loops, volume up 1 every 2nd loop.
                    new byte[] { 0x41, 0x40, 0x8F, 0, 0, 0x8D, 0, 1 },
                    // 1: one tick of 10 with noise 5, then stops: the last bytes of the file.
                    new byte[] { 0x00, 0x00, 0x0A, 0x28, 0 },
                });

            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(10, minfo.frameCount);
            Assert.Equal(4, minfo.loopFrame);
            Assert.Equal(50, minfo.frate);
            Assert.Equal("PSM test", minfo.Title);
            // 212, 424, 212; tones on, noise off; volumes 15, 12, 15.
            Assert.Equal(new byte[] { 0xD4, 0, 0xA8, 1, 0xD4, 0, 0, 0x38, 15, 12, 15, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            // A's ornament +12 (106), tick 1: shift +1, amplitude 13.
            Assert.Equal(new byte[] { 0x6B, 0, 0xA9, 1, 0xD5, 0, 0, 0x38, 13, 10, 13, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            // B's volume has stepped up to 13 (A and C stay at 15); shift now 2.
            Assert.Equal(new byte[] { 0x6C, 0, 0xAA, 1, 0xD6, 0, 0, 0x38, 13, 11, 13, 0, 0, 0xFF, 0, 1 }, Frame(o, 3));
            // Pattern 1: A 189; B stopped; C 252 with noise 5.
            Assert.Equal(new byte[] { 0xBD, 0, 0xAA, 1, 0xFC, 0, 5, 0x18, 15, 0, 10, 0, 0, 0xFF, 1, 0 }, Frame(o, 4));
            // C's sample (the file's last bytes) has stopped; its tick is read past the end: silent, noise off.
            Assert.Equal(new byte[] { 0x5F, 0, 0xAA, 1, 0xFC, 0, 5, 0x38, 13, 0, 0, 0, 0, 0xFF, 1, 0 }, Frame(o, 5));
        }

        [Fact]
        public void RejectsFileThatIsNotPsm()
        {
            // Too short, and a position list (at 0) that runs off the file without 0xFF.
            Assert.False(Read(new byte[9], out _, out MusicInfo minfo));
            Assert.Equal("Wrong PSM file structure!", minfo.error_string);
            Assert.False(Read(new byte[16], out _, out minfo));
            Assert.Equal("Wrong PSM file structure!", minfo.error_string);
            // Text: its pointers lie past the end, checked before the position list is read.
            Assert.False(Read("This is some text, not a tune."u8.ToArray(), out _, out minfo));
            Assert.Equal("Wrong PSM file structure!", minfo.error_string);
        }

        [Fact]
        public void EnvelopeCommandsSetShapeAndPeriod()
        {
            byte[] module = Build(new byte[] { 0, 0, 0xFF, 0xFF }, new byte[] { 1 },
                new[]
                {
                    // A: volume 15; envelope 9 period 0x20, note 48; envelope off (0xA0), note;
                    // envelope 8 from the note one octave up (0xA5), note; envelope 10, coarse 2 (0xF2), note.
                    new byte[] { 0x9F, 0xB2, 0x20, 0, 0xA0, 0, 0xA5, 0, 0xB3, 0xF2, 0 },
                    new byte[] { 0xBB, 0x90 },       // B: 4 empty rows
                    new byte[] { 0xBB, 0x90, 0xFF }, // C: 4 empty rows, end
                },
                new[] { new byte[] { 0, 0x80, 0 } },
                new[] { new byte[] { 0x00, 0x20, 0x8F, 0, 0 } });

            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(4, minfo.frameCount);
            // Registers 8, 11, 12, 13 of each frame.
            int[][] expected = { new[] { 0x1F, 0x20, 0, 9 }, new[] { 15, 0x20, 0, 0xFF },
                new[] { 0x1F, 106, 0, 8 }, new[] { 0x1F, 0, 2, 10 } };
            for (int f = 0; f < 4; f++)
            {
                Assert.Equal(expected[f], new int[] { o[f * 16 + 8], o[f * 16 + 11], o[f * 16 + 12], o[f * 16 + 13] });
                Assert.Equal(212, o[f * 16]);
            }
        }
    }
}
