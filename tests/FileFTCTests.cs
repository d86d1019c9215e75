using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileFTCTests
    {
        // Header (212 bytes): "Module:" + title (43 bytes), delay at 69, loop position at 70,
        // pattern table pointer at 75, sample pointers at 82, ornament pointers at 146. Then
        // positions at 212 ((pattern, transposition) pairs, 0xFF ends), the pattern table (one
        // pattern: A, B, C data pointers), channel data, samples, ornaments.
        private static byte[] Build(string title, byte delay, byte loop, byte[] positions,
            byte[][] channels, byte[][] samples, byte[][] ornaments)
        {
            var m = new List<byte>(new byte[212]);
            var head = Encoding.ASCII.GetBytes("Module:" + title);
            for (var i = 0; i < head.Length; i++)
            {
                m[i] = head[i];
            }
            m[69] = delay;
            m[70] = loop;
            m.AddRange(positions);
            Set16(m, 75, m.Count);
            var table = m.Count;
            m.AddRange(new byte[6]);
            for (var c = 0; c < 3; c++)
            {
                Set16(m, table + c * 2, m.Count);
                m.AddRange(channels[c]);
            }
            for (var s = 0; s < samples.Length; s++)
            {
                Set16(m, 82 + s * 2, m.Count);
                m.AddRange(samples[s]);
            }
            for (var o = 0; o < ornaments.Length; o++)
            {
                Set16(m, 146 + o * 2, m.Count);
                m.AddRange(ornaments[o]);
            }
            return m.ToArray();
        }

        private static void Set16(List<byte> m, int at, int value)
        {
            m[at] = (byte)value;
            m[at + 1] = (byte)(value >> 8);
        }

        // Sample: unused byte, loop position, length - 1, then 5-byte entries: noise (bit 6 =
        // noise off), tone offset word (bit 6 of its high byte = tone off), volume (low nibble;
        // bit 5 = slide, bit 4 = slide down, bit 6 = envelope), envelope offset.
        private static byte[] Sample(byte loop, params byte[] entries)
        {
            var s = new List<byte> { 0, loop, (byte)(entries.Length / 5 - 1) };
            s.AddRange(entries);
            return s.ToArray();
        }

        // Ornament: unused byte, loop position, length - 1, then (noise, note offset) pairs.
        private static byte[] Ornament(byte loop, params byte[] entries)
        {
            var o = new List<byte> { 0, loop, (byte)(entries.Length / 2 - 1) };
            o.AddRange(entries);
            return o.ToArray();
        }

        private static MusicInfo Read(byte[] module, out bool ok, out byte[] output)
        {
            ok = Modules.Read(new FileFTC().read, module, out output, out MusicInfo minfo);
            return minfo;
        }

        private static int Vol(byte[] o, int frame, int ch) => o[frame * 16 + 8 + ch];

        [Fact]
        public void ReadsMinimalModule()
        {
            var module = Build("  Tiny   Tune", 2, 1,
                new byte[] { 0, 0, 0, 12, 0xFF },                  // pattern 0 twice, then +12
                new[]
                {
                    new byte[] { 96 + 24, 65, 0xFF },               // A: note 24; skip (2 empty rows); end
                    new byte[] { 205, 96, 48, 64 },                 // B: ornament 1, note 0; note off; empty
                    new byte[] { 64, 1, 62, 0x23, 0x01, 96 + 48, 64 } // C: empty; sample 1, env 14 0x123, note 48; empty
                },
                new[]
                {
                    Sample(1, 0x40, 0, 0, 0x0F, 0, 0x40, 1, 0, 0x0C, 0), // vol 15, then tone +1 vol 12 (looped)
                    Sample(0, 0x03, 0, 0x40, 0x4A, 0)                     // noise 3, tone off, vol 10, envelope
                },
                new[] { Ornament(0, 0, 0), Ornament(0, 0, 0, 0, 12) });   // none; 0/+12 arpeggio
            var mi = Read(module, out var ok, out var o);

            Assert.True(ok);
            Assert.Equal("Tiny Tune", mi.Title);
            Assert.Equal(12, mi.frameCount);                   // 2 positions x 3 rows x delay 2
            Assert.Equal(6, mi.loopFrame);
            Assert.Equal(50, mi.frate);
            // frame 0: A note 24 = 958, B note 0 = 3832, C silent; noise off on all, tone C off
            Assert.Equal(new[] { 958, 3832 }, new[] { Tone(o, 0, 0), Tone(o, 0, 1) });
            Assert.Equal(new[] { 15, 15, 0 }, new[] { Vol(o, 0, 0), Vol(o, 0, 1), Vol(o, 0, 2) });
            Assert.Equal(0x3C, o[7]);
            Assert.Equal(0xFF, o[13]);
            // frame 1: sample entry 2 (+1, vol 12) on both; B's ornament +12: 1916 + 1
            Assert.Equal(new[] { 959, 1917 }, new[] { Tone(o, 1, 0), Tone(o, 1, 1) });
            Assert.Equal(new[] { 12, 12 }, new[] { Vol(o, 1, 0), Vol(o, 1, 1) });
            // frame 2 (row 1): A loops on entry 1, B off, C noise 3 + envelope 14 at 0x0123
            var f = 2 * 16;
            Assert.Equal(new[] { 959, 239 }, new[] { Tone(o, 2, 0), Tone(o, 2, 2) });
            Assert.Equal(new[] { 12, 0, 16 | 10 }, new[] { Vol(o, 2, 0), Vol(o, 2, 1), Vol(o, 2, 2) });
            Assert.Equal(new byte[] { 3, 0x1E }, new[] { o[f + 6], o[f + 7] });
            Assert.Equal(new byte[] { 0x23, 0x01, 14, 0, 1 }, new[] { o[f + 11], o[f + 12], o[f + 13], o[f + 14], o[f + 15] });
            Assert.Equal(0xFF, o[3 * 16 + 13]);
            // frame 6: position 1, +12: A 36 = 479, B 12 = 1916, row 0; frame 8: C 60 = 119
            Assert.Equal(new[] { 479, 1916, 119 }, new[] { Tone(o, 6, 0), Tone(o, 6, 1), Tone(o, 8, 2) });
            Assert.Equal(0, o[6 * 16 + 15]);
        }

        [Fact]
        public void VolumeSlideIsClampedNotWrapped()
        {
            var module = Build("", 5, 0, new byte[] { 0, 0, 0xFF },
                new[]
                {
                    new byte[] { 96, 0xFF },                        // A: sample 0, note; end
                    new byte[] { 1, 96 },                           // B: sample 1, note
                    new byte[] { 2, 96 }                            // C: sample 2, note
                },
                new[]
                {
                    Sample(0, 0x40, 0, 0, 0x2F, 0),                 // vol 15, slide up
                    Sample(0, 0x40, 0, 0, 0x30, 0),                 // vol 0, slide down
                    Sample(0, 0x40, 0, 0, 0x2C, 0)                  // vol 12, slide up
                },
                new[] { Ornament(0, 0, 0) });
            var mi = Read(module, out var ok, out var o);

            Assert.True(ok);
            Assert.Equal(5, mi.frameCount);
            var c = new[] { 13, 14, 15, 15, 15 };
            for (var f = 0; f < 5; f++)
            {
                Assert.Equal(new[] { 15, 0, c[f] }, new[] { Vol(o, f, 0), Vol(o, f, 1), Vol(o, f, 2) });
            }
        }

        [Fact]
        public void RejectsOtherFile()
        {
            var mi = Read(Encoding.ASCII.GetBytes(new string('x', 300)), out var ok, out _);

            Assert.False(ok);
            Assert.Equal("Wrong FTC file structure!", mi.error_string);
        }
    }
}
