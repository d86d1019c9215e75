using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AYPlayer.Tests
{
    /// <summary>
    /// The AY emulator of the sound-card output, set up as OutPutDevice sets it: 1773400 Hz, 50
    /// frames a second, so a frame is 882 samples and 70936 T-states.
    /// </summary>
    public class AYWaveProviderTests
    {
        private const int Frame = 882;

        private static AYWaveProvider Provider(byte[] output, Dictionary<int, ushort> ayregs = null)
        {
            var prov = new AYWaveProvider();
            prov.chip_freq = 1773400;
            prov.frame_rate = 50;
            prov.reset();
            prov.output = output;
            prov.frames_count = output.Length / 16;
            prov.ayregs = ayregs ?? new Dictionary<int, ushort>();
            prov.frame = 0;
            return prov;
        }

        private static short[] Render(AYWaveProvider prov, int samples)
        {
            var bytes = new byte[samples * 2];
            Assert.Equal(bytes.Length, prov.Read(bytes, 0, bytes.Length));
            var result = new short[samples];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        private static bool Sounds(short[] samples, int from, int to)
        {
            return samples.Skip(from).Take(to - from).Distinct().Count() > 1;
        }

        /// <summary>
        /// Frames of tone A (period 0x100, mixer 0x3E) at the given volumes.
        /// </summary>
        private static byte[] Frames(params byte[] volumes)
        {
            var output = new byte[volumes.Length * 16];
            for (int f = 0; f < volumes.Length; f++)
            {
                output[f * 16 + 1] = 1;
                output[f * 16 + 7] = 0x3E;
                output[f * 16 + 8] = volumes[f];
                output[f * 16 + 13] = 0xFF;
            }
            return output;
        }

        [Fact]
        public void TimedWritesApplyAtTheirTimeAndASeekGoesOnFromTheFramesRegisters()
        {
            // Volume 15 from the middle of frame 1, 0 from the middle of frame 3; output holds the
            // registers at the end of each frame.
            var ayregs = new Dictionary<int, ushort>
            {
                { 0, 7 | 0x3E << 8 }, { 1, 1 | 1 << 8 }, { 70936 + 35468, 8 | 15 << 8 }, { 3 * 70936 + 35468, 8 }
            };
            var prov = Provider(Frames(0, 15, 15, 0, 0), ayregs);
            short[] samples = Render(prov, 5 * Frame);
            Assert.False(Sounds(samples, 0, Frame + 435));
            Assert.True(Sounds(samples, Frame + 450, 3 * Frame + 435));
            Assert.False(Sounds(samples, 3 * Frame + 450, 5 * Frame));

            prov.frame = 2;
            samples = Render(prov, 2 * Frame);
            Assert.True(Sounds(samples, 0, Frame + 435));
            Assert.False(Sounds(samples, Frame + 450, 2 * Frame));
            Assert.Equal(4, prov.frame);
        }

        [Fact]
        public void AfterTheLastFrameItFallsSilentOrLoops()
        {
            var prov = Provider(Frames(15, 15, 15));
            prov.loopframe = 1;
            short[] samples = Render(prov, 4 * Frame);
            Assert.True(prov.play_next);
            Assert.True(Sounds(samples, 0, 3 * Frame));
            Assert.False(Sounds(samples, 3 * Frame + 1, 4 * Frame));

            prov.reset();
            prov.loop = true;
            samples = Render(prov, 4 * Frame);
            Assert.False(prov.play_next);
            Assert.Equal(2, prov.frame);
            Assert.True(Sounds(samples, 3 * Frame, 4 * Frame));
        }

        [Fact]
        public void EnvelopeRisesAndHoldsUntilRegister13IsWrittenAgain()
        {
            // Shape 13 rises over 16 steps of 1600 chip clocks (about 640 samples), then holds.
            // Frame 1 leaves register 13 unwritten (0xFF); frame 2 writes it again. Frame 3 is noise
            // alone on channel A.
            byte[] output = Frames(16, 16, 16, 15);
            for (int f = 0; f < 4; f++)
            {
                output[f * 16 + 7] = 0x3F;
                output[f * 16 + 11] = 100;
            }
            output[13] = 13;
            output[2 * 16 + 13] = 13;
            output[3 * 16 + 7] = 0x37;
            short[] samples = Render(Provider(output), 4 * Frame);
            Assert.True(samples[20] < samples[300] && samples[300] < samples[600]);
            Assert.All(samples.Skip(700).Take(2 * Frame - 700), s => Assert.Equal(10922, s));
            Assert.True(samples[2 * Frame + 20] < samples[2 * Frame + 600]);
            Assert.True(Sounds(samples, 3 * Frame + 10, 4 * Frame));
        }
    }
}
