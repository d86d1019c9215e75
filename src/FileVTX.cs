/*
 * Loads a VTX file. read parses the header and text fields with the BinaryReader, unpacks the rest
 * with LZH into 14 bytes per frame, and ReadAllFrames regroups that data into 16-byte frames. The
 * unpacked block holds one register at a time across all frames, so the regrouping is a transpose.
 */
using System;
using System.IO;
using System.Text;

namespace AYPlayer
{
    class FileVTX
    {
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {

            minfo.clear();
            try
            {
                int fileSize = (int)br.BaseStream.Length;
                minfo.chiptype = br.ReadUInt16();
                // Lower-case chip codes mark the extended header, which also carries a year and
                // three more strings.
                if ((minfo.chiptype != 0x5941) && (minfo.chiptype != 0x4D59) && //AY Or YM
                        (minfo.chiptype != 0x7961) && (minfo.chiptype != 0x6D79))    //ay Or ym
                {
                    minfo.error_string = "Wrong VTX file!";
                    br.Close();
                    return (false);
                }
                minfo.stereo = br.ReadByte(); //Stereo
                // Only the low 3 bits of the stereo byte are kept.
                minfo.stereo &= 7;
                minfo.loopFrame = br.ReadUInt16(); //Loop
                minfo.freq = br.ReadUInt32(); //Clock
                minfo.frate = br.ReadByte(); //Frame Rate
                if ((minfo.chiptype == 0x7961) || (minfo.chiptype == 0x6D79))    //ay Or ym
                    minfo.year = br.ReadUInt16();
                UInt32 dataFileSize = br.ReadUInt32(); //DataFileSize
                // Rejects sizes whose 16-byte-per-frame copy would exceed int range: int.MaxValue
                // / 16 is 134217727 frames.
                if (dataFileSize / 14 > int.MaxValue / 16)
                {
                    minfo.error_string = "Wrong VTX file!";
                    br.Close();
                    return (false);
                }
                ASCIIEncoding asciiEnc = new ASCIIEncoding();
                minfo.Title = br.ReadNullTerminationString(asciiEnc);
                minfo.Artist = br.ReadNullTerminationString(asciiEnc);
                if ((minfo.chiptype == 0x7961) || (minfo.chiptype == 0x6D79))
                {
                    minfo.Prog = br.ReadNullTerminationString(asciiEnc);
                    minfo.Editor = br.ReadNullTerminationString(asciiEnc);
                    minfo.Comments = br.ReadNullTerminationString(asciiEnc);
                }

                // Everything after the header strings is packed data.
                int dataSize = (int)(fileSize - br.BaseStream.Position);
                byte[] frames = br.ReadBytes(dataSize);
                br.Close();

                // The frame count is the unpacked size divided by 14 registers per frame.
                minfo.frameCount = (int)dataFileSize / 14;
                output = new byte[dataFileSize];

                LZH lzh = new LZH();
                // LzUnpack gets dataSize packed bytes and dataFileSize as the target length; a
                // false result reports bad song data.
                if (!lzh.LzUnpack(ref frames, 0x000, dataSize, ref output, (int)dataFileSize))
                {
                    minfo.error_string = "Sorry, but song data unpacked incorrectly!";
                    return (false);
                }
                MemoryStream mem = new MemoryStream(output);
                // output is replaced by the 16-byte-per-frame array.
                output = ReadAllFrames(mem, minfo.frameCount, 14);
                mem.Close();
            }
            catch (IOException)
            {
                br.Close();
                minfo.error_string = "I/O Error!";
                return (false);
            }

            return (true);
        }

        public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            return (true);
        }


        private byte[] ReadAllFrames(MemoryStream reader, int frameCount, int framesize)
        {
            // Bytes 14 and 15 of each 16-byte frame stay 0.
            var len = 16 * frameCount;
            var lframes = new byte[len];

            var tmp = reader.ReadBytes(reader.Position, len);
            for (var i = 0; i < framesize; i++)
            {
                var i2 = frameCount * i;
                for (var j = 0; j < frameCount; j++)
                {
                    // Register i of frame j is at tmp[frameCount * i + j]; with 100 frames,
                    // register 3 of frame 5 comes from tmp[305] and goes to lframes[83].
                    lframes[16 * j + i] = tmp[j + i2];
                }
            }
            return lframes;
        }
    }
}
