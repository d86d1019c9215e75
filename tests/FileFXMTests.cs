using System;
using System.IO;
using System.Linq;
using Xunit;
using static AYPlayer.Tests.Modules;

namespace AYPlayer.Tests
{
    public class FileFXMTests
    {
        // Load address of the data after the 6-byte header: a pointer to file offset x is Load + x - 6.
        private const int Load = 0x8000;

        // Header: "FXSM", load address, start pointers of channels A, B, C; the code follows from 12.
        // In code, { L, id } marks label id (no byte) and { P, id } writes the label's load address.
        // Channels A, B, C start at labels 0, 1, 2.
        private const int L = -1;
        private const int P = -2;

        private static byte[] Build(params int[] code)
        {
            var label = new int[16];
            int n = 12;
            for (int j = 0; j < code.Length; j++)
            {
                if (code[j] == L)
                {
                    label[code[++j]] = n;
                }
                else if (code[j] == P)
                {
                    j++;
                    n += 2;
                }
                else
                {
                    n++;
                }
            }
            var m = new byte[n];
            "FXSM"u8.ToArray().CopyTo(m, 0);
            int k = 4;
            void Word(int v)
            {
                m[k++] = (byte)v;
                m[k++] = (byte)(v >> 8);
            }
            Word(Load);
            Word(Load + label[0] - 6);
            Word(Load + label[1] - 6);
            Word(Load + label[2] - 6);
            for (int j = 0; j < code.Length; j++)
            {
                if (code[j] == L)
                {
                    j++;
                }
                else if (code[j] == P)
                {
                    Word(Load + label[code[++j]] - 6);
                }
                else
                {
                    m[k++] = (byte)code[j];
                }
            }
            return m;
        }

        private static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FileFXM().read, module, out output, out minfo);
        }

        [Fact]
        public void ReadsMinimalModuleUntilChannelCReturnsToItsStart()
        {
            byte[] module = Build(
                // A: sample 4, ornament 6, note 24 for 4 frames, jump to start
                L, 0, 0x87, P, 4, 0x86, P, 6, 0x19, 4, 0x80, P, 0,
                // B: mixer 1 (tone off, noise on), noise 7, sample 5, ornament 7, note 36 for 6 frames
                L, 1, 0x85, 1, 0x84, 7, 0x87, P, 5, 0x86, P, 7, 0x25, 6, 0x80, P, 1,
                // C: call 3, then jump to start, which ends the song
                L, 2, 0x81, P, 3, 0x80, P, 2,
                // 3: sample 4, ornament 8, transpose +12, note 1 (12) for 3 frames, rest for 2, return
                L, 3, 0x87, P, 4, 0x86, P, 8, 0x88, 12, 0x01, 3, 0x00, 2, 0x89,
                // 4 sample: volume 15 for 2 frames, 12 for 1, then 7 (quick set 57) for ever
                L, 4, 15, 2, 12, 1, L, 9, 57, 0x80, P, 9,
                // 5 sample: volume 10 for ever
                L, 5, 10, 1, 0x80, P, 5,
                // 6 ornament: tone + 2 each frame; 7: flat
                L, 6, 2, 0x80, P, 6,
                L, 7, 0, 0x80, P, 7,
                // 8 ornament: note steps (130) +12, -12, +12, ...
                L, 8, 130, L, 10, 12, 0xF4, 0x80, P, 10);

            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(5, minfo.frameCount);
            Assert.Equal(0, minfo.loopFrame);
            Assert.Equal(50, minfo.frate);
            // A 0x3F0, B 0x1F8, C 0x7DF; B noise only (mixer 0x2A), A and C tone only; noise 7.
            Assert.Equal(new byte[] { 0xF0, 3, 0xF8, 1, 0xDF, 7, 7, 0x2A, 15, 10, 15, 0, 0, 0xFF, 0, 0 }, Frame(o, 0));
            Assert.Equal(new byte[] { 0xF2, 3, 0xF8, 1, 0xF0, 3, 7, 0x2A, 15, 10, 15, 0, 0, 0xFF, 0, 0 }, Frame(o, 1));
            Assert.Equal(new byte[] { 0xF4, 3, 0xF8, 1, 0xDF, 7, 7, 0x2A, 12, 10, 12, 0, 0, 0xFF, 0, 0 }, Frame(o, 2));
            Assert.Equal(new byte[] { 0xF6, 3, 0xF8, 1, 0, 0, 7, 0x2A, 7, 10, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 3));
            Assert.Equal(new byte[] { 0xF0, 3, 0xF8, 1, 0, 0, 7, 0x2A, 15, 10, 0, 0, 0, 0xFF, 0, 0 }, Frame(o, 4));
        }

        [Fact]
        public void TransposedNoteOf0x80OrMoreClampsToTheLowest()
        {
            // A, B, C share one stream: call 3, jump to start. 3: sample 4, ornament 5, transpose
            // +0x7F, note 2 (0x80) for 1 frame, return.
            byte[] module = Build(L, 0, L, 1, L, 2, 0x81, P, 3, 0x80, P, 2,
                L, 3, 0x87, P, 4, 0x86, P, 5, 0x88, 0x7F, 0x02, 1, 0x89,
                L, 4, 15, 1, 0x80, P, 4,
                L, 5, 0, 0x80, P, 5);
            Assert.True(Read(module, out byte[] o, out MusicInfo minfo));
            Assert.Equal(1, minfo.frameCount);
            Assert.Equal(new byte[] { 0xBF, 0x0F, 0xBF, 0x0F, 0xBF, 0x0F }, Frame(o, 0)[..6]);
        }

        [Fact]
        public void RejectsFileThatIsNotFxm()
        {
            byte[] module = Build(L, 0, L, 1, L, 2, 0x00, 1);
            module[3] = (byte)'X';
            Assert.False(Read(module, out _, out MusicInfo minfo));
            Assert.Equal("Wrong FXM file structure!", minfo.error_string);
        }

        [Fact]
        public void LoopRepeatsBodyAndLatchedSampleRunsOn()
        {
            // A, B, C share one stream: noise (n), sample 4, ornament 5, latch (0x8A), 3 times
            // { note 1 for 1 frame }, jump to start. The first note starts the sample, the next two go
            // on with it. The second module sets no noise: read starts it from 0, not from the first's.
            Func<int[], byte[]> module = noise => Build(new[] { L, 0, L, 1, L, 2 }.Concat(noise).Concat(new[] {
                0x87, P, 4, 0x86, P, 5, 0x8A, 0x82, 3, 0x01, 1, 0x83, 0x80, P, 2,
                L, 4, 15, 1, 14, 1, 13, 1, L, 6, 57, 0x80, P, 6,
                L, 5, 0, 0x80, P, 5 }).ToArray());
            Assert.True(Read(module(new[] { 0x84, 31 }), out byte[] o, out MusicInfo minfo));
            Assert.Equal(31, o[6]);

            Assert.True(Read(module(new int[0]), out o, out minfo));
            Assert.Equal(3, minfo.frameCount);
            for (int f = 0; f < 3; f++)
            {
                Assert.Equal(new byte[] { 0xBF, 0x0F, 0xBF, 0x0F, 0xBF, 0x0F, 0, 0x38, (byte)(15 - f), (byte)(15 - f),
                    (byte)(15 - f), 0, 0, 0xFF, 0, 0 }, Frame(o, f));
            }
        }
    }
}
