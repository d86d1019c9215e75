using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileFLSTests
    {
        // Addresses in the file are Spectrum addresses, as if the module were loaded here.
        private const int Base = 0xC000;

        // 0: positions address, 2: ornament table address, 4: sample table address, 6: pattern
        // table (pattern 1: A, B, C addresses). At 12: delay, position list (pattern numbers), 0;
        // pattern A's data right after (the reader counts positions from it). Then B, C data,
        // sample table (loop, length, address), samples, ornament table (addresses), ornaments.
        private static byte[] Build(byte delay, byte[] positions, byte[][] channels,
            byte[][] samples, byte[][] ornaments)
        {
            var m = new List<byte>(new byte[12]);
            Set16(m, 0, 12);
            m.Add(delay);
            m.AddRange(positions);
            m.Add(0);
            for (var c = 0; c < 3; c++)
            {
                Set16(m, 6 + c * 2, m.Count);
                m.AddRange(channels[c]);
            }
            Set16(m, 4, m.Count);
            var table = m.Count;
            m.AddRange(new byte[samples.Length * 4]);
            for (var s = 0; s < samples.Length; s++)
            {
                m[table + s * 4] = samples[s][0];
                m[table + s * 4 + 1] = samples[s][1];
                Set16(m, table + s * 4 + 2, m.Count);
                m.AddRange(samples[s][2..]);
            }
            Set16(m, 2, m.Count);
            table = m.Count;
            m.AddRange(new byte[ornaments.Length * 2]);
            for (var o = 0; o < ornaments.Length; o++)
            {
                Set16(m, table + o * 2, m.Count);
                m.AddRange(ornaments[o]);
            }
            return m.ToArray();
        }

        private static void Set16(List<byte> m, int at, int offset)
        {
            m[at] = (byte)(Base + offset);
            m[at + 1] = (byte)((Base + offset) >> 8);
        }

        // Sample: loop (1-based, 0 = none), loop length, then 3-byte entries: volume (low
        // nibble; high nibble = tone bits 8-11), mixer (bit 7 = noise off, else noise period;
        // bit 6 = tone off; bit 5 = tone offset added, else subtracted), tone offset low byte.
        // The last entry is repeated up to the 32 a sample can play.
        private static byte[] Sample(byte loop, byte length, params byte[] entries)
        {
            var s = new List<byte> { loop, length };
            s.AddRange(entries);
            while (s.Count < 2 + 32 * 3)
            {
                s.AddRange(entries[^3..]);
            }
            return s.ToArray();
        }

        private static MusicInfo Read(byte[] module, out bool ok, out byte[] output)
        {
            ok = Modules.Read(new FileFLS().read, module, out output, out MusicInfo minfo);
            return minfo;
        }

        private static int[] Vols(byte[] o, int frame) => new int[] { o[frame * 16 + 8], o[frame * 16 + 9], o[frame * 16 + 10] };

        [Fact]
        public void ReadsMinimalModule()
        {
            var module = Build(3, new byte[] { 1, 1 },
                new[]
                {
                    new byte[] { 162, 96, 24, 255 },         // A: skip 1 row after each, sample 0, note 24; end
                    new byte[] { 97, 114, 12, 128 },         // B: sample 1, ornament 1, note 12; stop
                    new byte[] { 129, 96, 136, 0x40, 36 }    // C: empty; sample 0, envelope 8 period 0x40, note 36
                },
                new[]
                {
                    Sample(0, 0, 0x0F, 0xA0, 0, 0x1C, 0xA0, 2, 0x0A, 0x80, 3), // vol 15 +0, vol 12 +0x102, vol 10 -3
                    Sample(0, 0, 0x08, 0x45, 0)              // vol 8, noise 5, tone off
                },
                new[] { new byte[] { 0 }, new byte[] { 0, 12, 24 } });
            var mi = Read(module, out var ok, out var o);

            Assert.True(ok);
            Assert.Equal(12, mi.frameCount);                 // 2 positions x 2 rows x delay 3
            Assert.Equal(0, mi.loopFrame);
            Assert.Equal(50, mi.frate);
            // frame 0: A 958, B 1916 (tone off, noise 5), C empty row: silent
            Assert.Equal(new[] { 958, 1916 }, new[] { Tone(o, 0, 0), Tone(o, 0, 1) });
            Assert.Equal(new[] { 15, 8, 0 }, Vols(o, 0));
            Assert.Equal(new byte[] { 5, 0x0A }, new[] { o[6], o[7] });
            Assert.Equal(0xFF, o[13]);
            // frames 1, 2: sample entries 1, 2 on A; ornament +12, +24 on B
            Assert.Equal(new[] { 958 + 0x102, 958, 958 - 3, 479 },
                new[] { Tone(o, 1, 0), Tone(o, 1, 1), Tone(o, 2, 0), Tone(o, 2, 1) });
            Assert.Equal(new[] { 12, 8, 0 }, Vols(o, 1));
            // frame 3 (row 1): A skipped row goes on, B stopped, C note 36 with envelope
            var f = 3 * 16;
            Assert.Equal(new[] { 955, 479 }, new[] { Tone(o, 3, 0), Tone(o, 3, 2) });
            Assert.Equal(new[] { 10, 0, 16 | 15 }, Vols(o, 3));
            Assert.Equal(new byte[] { 0x28, 0x40, 8, 0, 1 }, new[] { o[f + 7], o[f + 11], o[f + 13], o[f + 14], o[f + 15] });
            Assert.Equal(0xFF, o[4 * 16 + 13]);
            // frame 6: second position, row 0 again; C's empty row lets its note go on
            Assert.Equal(new[] { 958, 1916, 476 }, new[] { Tone(o, 6, 0), Tone(o, 6, 1), Tone(o, 6, 2) });
            Assert.Equal(new[] { 15, 8, 16 | 10 }, Vols(o, 6));
            Assert.Equal(0, o[6 * 16 + 15]);
        }

        [Fact]
        public void SampleStopsOrLoopsAfter32Frames()
        {
            var entries = new byte[32 * 3];
            for (var i = 0; i < 32; i++)
            {
                entries[i * 3] = 0x0F;                        // vol 15
                entries[i * 3 + 1] = 0xA0;                    // noise off, tone + offset
                entries[i * 3 + 2] = (byte)i;                 // tone offset = entry number
            }
            var module = Build(40, new byte[] { 1 },
                new[] { new byte[] { 96, 24, 255 }, new byte[] { 97, 24 }, new byte[] { 129 } },
                new[] { Sample(0, 0, entries), Sample(3, 4, entries) },  // no loop; loop entries 3..6 (1-based)
                new[] { new byte[] { 0 } });
            var mi = Read(module, out var ok, out var o);

            Assert.True(ok);
            Assert.Equal(40, mi.frameCount);
            Assert.Equal(new[] { 15, 15, 0 }, Vols(o, 30));
            Assert.Equal(new[] { 958 + 30, 958 + 30 }, new[] { Tone(o, 30, 0), Tone(o, 30, 1) });
            Assert.Equal(new[] { 0, 15, 0 }, Vols(o, 31));
            Assert.Equal(new[] { 0, 15, 0 }, Vols(o, 39));
            for (var f = 31; f < 37; f++)
            {
                Assert.Equal(958 + new[] { 2, 3, 4, 5, 2, 3 }[f - 31], Tone(o, f, 1));
            }
        }

        [Fact]
        public void RejectsOtherFiles()
        {
            var mi = Read(new byte[9], out var ok, out _);
            Assert.False(ok);
            Assert.Equal("Wrong FLS file structure!", mi.error_string);

            mi = Read(Encoding.ASCII.GetBytes("This is plain text, not a tune."), out ok, out _);
            Assert.False(ok);
            Assert.Equal("Unable to find module compilation address!", mi.error_string);
        }
    }
}
