/*
 * Drives the output device directly with hand-made register frames. Its sound-card output writes a
 * WAV to the temporary path named by AYPLAYER_WAV. The test waits until the device reports it is
 * done, then checks the recording's length and pitch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace AYPlayer.Tests
{
    public class OutPutDeviceTests
    {
        /// <summary>
        /// Frames with tone A at period 0x100 (433 Hz at 1773400 Hz) and tone C at period 0x40
        /// (1732 Hz), both at full volume.
        /// </summary>
        private static byte[] ToneFrames(int count)
        {
            // Each frame is 16 bytes, with register r at offset r. 0x01 in A's high period byte
            // gives period 0x100 = 256, and 1773400 / (16 * 256) ≈ 433 Hz.
            var output = new byte[count * 16];
            for (int f = 0; f < count; f++)
            {
                output[f * 16 + 1] = 0x01;
                output[f * 16 + 4] = 0x40;
                // 0x3A clears mixer bits 0 and 2, enabling tones A and C, and sets the others,
                // turning off tone B and all noise.
                output[f * 16 + 7] = 0x3A;
                output[f * 16 + 8] = 15;
                output[f * 16 + 10] = 15;
                output[f * 16 + 13] = 0xFF;
            }
            return output;
        }

        [Fact]
        public void SoundCardPlaysTheToneOfTheFramesAndNotTheMutedChannel()
        {
            string wav = Path.Combine(Path.GetTempPath(), "ayplayer-device-" + Guid.NewGuid() + ".wav");
            Environment.SetEnvironmentVariable("AYPLAYER_WAV", wav);
            var minfo = new MusicInfo();
            minfo.clear();
            minfo.frameCount = 40;
            minfo.frate = 50;
            minfo.freq = 1773400;
            var device = new OutPutDevice();
            device.set_device(0, "soundcard", 0, minfo, new Dictionary<int, ushort>(), new Dictionary<int, byte>(), ToneFrames(40));
            // The pitch check expects A's 433 Hz alone, so this mask value of 4 has to silence
            // channel C's 1732 Hz.
            device.prov.mute_channels = 4;
            Assert.Equal(0, device.play(1f, 20.0));
            var deadline = DateTime.Now.AddSeconds(10);
            // 40 frames at 50 Hz take 0.8 s, so the 10 s limit on polling get_playnext is only a
            // guard against a device that never finishes.
            while (!device.get_playnext() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
            Assert.True(device.get_playnext());
            device.stop();

            short[] samples = Wav.Samples(wav);
            Assert.InRange(Wav.Seconds(samples), 0.75, 1.2);
            Assert.InRange(Wav.Pitch(samples, 0.1, 0.7), 425, 441);
        }
    }
}
