/*
 * Reads the 16-bit samples out of a RIFF WAVE file at 44100 samples a second. It turns sample
 * counts into seconds and time ranges into slices, and estimates pitch by counting upward
 * crossings of the slice's mean.
 */
using System;
using System.IO;
using System.Linq;

namespace AYPlayer.Tests
{
    /// <summary>
    /// Reads the WAV files that the sound-card stand-in writes (16-bit mono at 44100 Hz) and
    /// measures them.
    /// </summary>
    internal static class Wav
    {
        public const int Rate = 44100;

        public static short[] Samples(string path)
        {
            byte[] bytes;
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[file.Length];
                file.ReadExactly(bytes);
            }
            // Chunks start after the 12-byte RIFF header, each made of an id, a 4-byte size and
            // its body. The loop skips chunks until it reaches data.
            int chunk = 12;
            while (bytes[chunk] != 'd' || bytes[chunk + 1] != 'a' || bytes[chunk + 2] != 't' || bytes[chunk + 3] != 'a')
            {
                chunk += 8 + BitConverter.ToInt32(bytes, chunk + 4);
            }
            // The size is capped at the bytes actually present, so a header claiming more than the
            // file holds yields only what is there.
            int size = Math.Min(BitConverter.ToInt32(bytes, chunk + 4), bytes.Length - chunk - 8);
            var samples = new short[size / 2];
            Buffer.BlockCopy(bytes, chunk + 8, samples, 0, samples.Length * 2);
            return samples;
        }

        public static double Seconds(short[] samples)
        {
            return samples.Length / (double)Rate;
        }

        /// <summary>
        /// Upward crossings of the mean per second between two times.
        /// </summary>
        public static double Pitch(short[] samples, double from, double to)
        {
            short[] part = Part(samples, from, to);
            // An empty slice makes Average throw.
            double mean = part.Average(s => (double)s);
            int crossings = 0;
            for (int i = 1; i < part.Length; i++)
            {
                if (part[i - 1] < mean && part[i] >= mean)
                {
                    crossings++;
                }
            }
            // A 433 Hz tone over 0.6 s gives about 260 crossings, and 260 / 0.6 ≈ 433.
            return crossings / (part.Length / (double)Rate);
        }

        public static short[] Part(short[] samples, double from, double to)
        {
            // 0.3 to 0.9 s becomes samples 13230 to 39690. Skip and Take stop at the end of the
            // array, so a short recording gives a shorter slice.
            int start = (int)(from * Rate);
            return samples.Skip(start).Take((int)(to * Rate) - start).ToArray();
        }
    }
}
