using System.IO;
using System.Text;
using Xunit;

namespace AYPlayer.Tests
{
    public class FilePTTests
    {
        [Fact]
        public void ReadsHeaderTextsAndReportsNoFramesWithStandInPlayer()
        {
            // PT3-like header: comments from bytes 0-13, title from 0x1E and author from 0x42
            // (32 bytes each). Control bytes go, spaces are trimmed and runs of them collapsed.
            var pt3 = new byte[0x100];
            Encoding.ASCII.GetBytes("ProTracker 3.6 compilation of ").CopyTo(pt3, 0);
            Encoding.ASCII.GetBytes("  My  Test\u0001Song".PadRight(32) + " by " + "Some Author".PadRight(32))
                .CopyTo(pt3, 0x1E);
            var br = new BinaryReader(new MemoryStream(pt3));
            byte[] output = null;
            var minfo = new MusicInfo();

            // The stand-in player ends the tune on its first play call, before any chip write.
            Assert.True(new FilePT().read(ref br, ref output, ref minfo, 3));

            Assert.Equal("My TestSong", minfo.Title);
            Assert.Equal("Some Author", minfo.Artist);
            Assert.Equal("ProTracker 3.6", minfo.Comments);
            Assert.Equal(0, minfo.frameCount);
            Assert.Equal("Unable to play this file, NO FRAMES!", minfo.error_string);
        }
    }
}
