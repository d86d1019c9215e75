using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AYPlayer.Tests
{
    public class FileVTXTests
    {
        // data/tune.vtx: id "AY", stereo 1, loop 5, clock 1773400, 50 Hz, 280 data bytes,
        // "Test Tune", "Test Artist", then a raw -lh5- stream made with lha from 14 registers x 20
        // frames stored register by register, register r at frame j holding 3 * r + j.
        private static bool Read(byte[] module, out byte[] output, out MusicInfo minfo)
        {
            return Modules.Read(new FileVTX().read, module, out output, out minfo);
        }

        [Fact]
        public void ReadsAyHeaderAndInterleavesRegisterData()
        {
            byte[] file = File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "data", "tune.vtx"));

            Assert.True(Read(file, out byte[] output, out MusicInfo minfo));

            Assert.Equal("", minfo.error_string);
            Assert.Equal(0x5941u, minfo.chiptype);
            Assert.Equal(20, minfo.frameCount);
            Assert.Equal(5, minfo.loopFrame);
            Assert.Equal(50, minfo.frate);
            Assert.Equal(1773400u, minfo.freq);
            Assert.Equal(1, minfo.stereo);
            Assert.Equal("Test Tune", minfo.Title);
            Assert.Equal("Test Artist", minfo.Artist);
            var expected = new byte[20 * 16];
            for (int j = 0; j < 20; j++)
            {
                for (int r = 0; r < 14; r++)
                {
                    expected[j * 16 + r] = (byte)(3 * r + j);
                }
            }
            Assert.Equal(expected, output);
        }

        [Fact]
        public void RejectsUnknownId()
        {
            byte[] file = File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "data", "tune.vtx"));
            file[0] = (byte)'M';

            Assert.False(Read(file, out byte[] output, out MusicInfo minfo));

            Assert.Equal("Wrong VTX file!", minfo.error_string);
            Assert.Null(output);
        }
    }
}
