/*
 * Converts an STC module into a flat list of 16-byte register frames by playing it in software at
 * 50 frames per second. read loads the whole stream into the static buffer and checks the header
 * offsets. On every Delay-th frame it steps the position list and calls STC_PatternInterpreter for
 * each channel whose skip counter has run out. On every frame it calls STC_GetRegisters for
 * channels A, B and C in that order and packs the results into regz. The static fields are the
 * state these methods share, so the two helpers only work while read has buffer, flength,
 * ornaments_ptr and Transposition set.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace AYPlayer
{
    /// <summary>
    /// Per-channel state for the STC interpreter. A Sample_Tik_Counter below 0 means the sample
    /// has stopped.
    /// </summary>
    struct STC_Channel_Parameters
    {
        /// <summary>
        /// Offset of the next pattern byte for this channel; STC_PatternInterpreter moves it past
        /// every byte it consumes.
        /// </summary>
        public ushort Address_In_Pattern;
        /// <summary>
        /// Offset of the first of the 32 three-byte rows of the current sample, one past the number
        /// byte of its 99-byte sample record.
        /// </summary>
        public ushort SamplePointer;
        /// <summary>
        /// Offset of the 32 signed note offsets of the current ornament, one past the number byte
        /// of its 33-byte ornament record.
        /// </summary>
        public ushort OrnamentPointer;
        public byte Note;
        /// <summary>
        /// Row counter kept in 0..31; STC_GetRegisters increments it before use and then reads row
        /// (Position_In_Sample - 1) &amp; 31.
        /// </summary>
        public byte Position_In_Sample;
        /// <summary>
        /// Rows to wait between pattern reads; copied into Note_Skip_Counter after each read, which
        /// read then decrements once per row.
        /// </summary>
        public byte Number_Of_Notes_To_Skip;
        public int Note_Skip_Counter;
        /// <summary>
        /// Frames left before the sample's loop bytes are checked; a note sets it to 32.
        /// </summary>
        public int Sample_Tik_Counter;
        public bool Ornament_Enabled;
        public bool Envelope_Enabled;
        /// <summary>
        /// Low nibble is the volume, bit 4 (0x10) is added while the envelope is on, and a stopped
        /// channel gets 0.
        /// </summary>
        public byte Amplitude;
        public ushort Ton;
    }

    class FileSTC
    {
        /// <summary>
        /// Whole file contents. Like the other fields it is static, so it is shared by every
        /// FileSTC instance and call; read sets it to null after a successful conversion.
        /// </summary>
        static byte[] buffer;
        /// <summary>
        /// Frames left until the next row; read starts it at 1 so the first frame already reads row
        /// data, then reloads it from the header's Delay byte.
        /// </summary>
        static byte DelayCounter;
        /// <summary>
        /// Row number within the current pattern, reset to 0 when a new position starts and written
        /// to regz[15] each frame.
        /// </summary>
        static byte position;
        static byte pattern;
        static UInt16 patterns_ptr;
        static UInt16 ornaments_ptr;
        /// <summary>
        /// Signed value from the current position-list entry, added to every note index.
        /// </summary>
        static SByte Transposition;
        static int flength;
        /// <summary>
        /// Index into the position list; -1 before the first pattern, so the first row forces a
        /// pattern load.
        /// </summary>
        static int CurrentPosition;
        static int i;
        /// <summary>
        /// Frame being built: bytes 0-13 are the chip registers, 14 the pattern and 15 the row;
        /// copied to output once per frame.
        /// </summary>
        static byte[] regz = null;
        /// <summary>
        /// 96 divider values for notes 0..95, written to the tone registers; STC_GetRegisters
        /// clamps the note index to 95 so it stays inside the table.
        /// </summary>
        static UInt16[] ST_Table =
        {
            3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016, 1916, 1800, 1712, 1600,
            1516, 1428, 1348, 1272, 1200, 1136, 1068, 1008, 958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504, 479, 450, 428,
            400, 379, 357, 337, 318, 300, 284, 267, 252, 239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126, 119, 112, 107,
            100, 94, 89, 84, 79, 75, 71, 66, 63, 59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31, 29, 28, 26, 25, 23, 22, 21, 19, 18,
            17, 16, 15
        };


        /// <summary>
        /// Reads pattern bytes for one channel until a byte ends the row (a note, 0x80 or 0x81),
        /// the file end, or the loop cap; all other bytes only change the channel's sample,
        /// ornament, envelope or skip settings and go on to the next byte.
        /// </summary>
        void STC_PatternInterpreter(ref STC_Channel_Parameters chan)
        {
            UInt16 i;
            // ++DanceBreaker < 0x64 allows 99 bytes per call, so a pattern lacking a row-ending
            // byte cannot keep this loop running.
            int DanceBreaker = 0;
            while (++DanceBreaker < 0x64)
            {
                if (chan.Address_In_Pattern >= flength)
                    break;
                Byte b = buffer[chan.Address_In_Pattern++];
                // Below 0x60 is a note number; it restarts the sample at row 0 with 32 frames to
                // run and ends the row.
                if (b < 0x60)
                {
                    chan.Note = b;
                    chan.Sample_Tik_Counter = 32;
                    chan.Position_In_Sample = 0;
                    break;
                }
                else if (b < 0x70)
                {
                    // 0x60-0x6F pick sample b - 0x60. Records are 99 bytes from offset 27, each
                    // starting with its number, so the loop walks them until one matches or the
                    // offset passes the file end; a match at i = 2 gives SamplePointer 28 + 198 =
                    // 226.
                    i = 0;
                    b -= 0x60;
                    for (; (27 + 99 * i) < flength && buffer[27 + 99 * i] != b; ++i) ;
                    chan.SamplePointer = (UInt16)(28 + 99 * i);
                }
                else if (b < 0x80)
                {
                    b -= 0x70;
                    if (b == 0)
                        chan.Ornament_Enabled = false;
                    else
                    {
                        // 0x71-0x7F pick ornament b - 0x70 from 33-byte records starting at
                        // ornaments_ptr, matched the same way by their first byte; 0x70 turns the
                        // ornament off.
                        i = 0;
                        for (; (ornaments_ptr + 33 * i) < flength && buffer[ornaments_ptr + 33 * i] != b; ++i) ;
                        chan.OrnamentPointer = (UInt16)(ornaments_ptr + 33 * i + 1);
                        chan.Ornament_Enabled = true;
                    }
                    // Every ornament command also turns the envelope off.
                    chan.Envelope_Enabled = false;
                }
                else
                {
                    if (b == 0x80)
                    {
                        // 0x80 silences the channel: STC_GetRegisters writes amplitude 0 while the
                        // counter is negative.
                        chan.Sample_Tik_Counter = -1;
                        break;
                    }
                    else if (b == 0x81)
                    {
                        // 0x81 ends the row without touching the current sound, so the note keeps
                        // playing.
                        break;
                    }
                    else if (b == 0x82)
                    {
                        // 0x82 switches an active ornament to the record numbered 0 and turns the
                        // envelope off.
                        if (chan.Ornament_Enabled)
                        {
                            i = 0;
                            for (; (ornaments_ptr + 33 * i) < flength && buffer[ornaments_ptr + 33 * i] != 0; ++i) ;
                            chan.OrnamentPointer = (UInt16)(ornaments_ptr + 33 * i + 1);
                        }
                        chan.Envelope_Enabled = false;
                    }
                    else if (b < 0x8f)
                    {
                        // 0x83-0x8E set the envelope shape to b - 0x80 and take the next pattern
                        // byte as register 11, then reset an active ornament to record 0 as 0x82
                        // does.
                        b -= 0x80;
                        regz[13] = b;
                        regz[11] = buffer[chan.Address_In_Pattern++];
                        chan.Envelope_Enabled = true;
                        if (chan.Ornament_Enabled)
                        {
                            i = 0;
                            for (; (ornaments_ptr + 33 * i) < flength && buffer[ornaments_ptr + 33 * i] != 0; ++i) ;
                            chan.OrnamentPointer = (UInt16)(ornaments_ptr + 33 * i + 1);
                        }
                    }
                    else
                        chan.Number_Of_Notes_To_Skip = (Byte)(b - 0xa1);
                }
            }
            // Bytes from 0x8F up set the skip to b - 0xA1; 0xA3 gives 2, so the counter is
            // reloaded with 2 and read calls this method again on every third row. The reload
            // happens after every call, so a skip value keeps applying until another skip byte
            // changes it.
            chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
        }

        /// <summary>
        /// Advances one channel by one frame, computes its tone divider and amplitude, and ORs its
        /// mixer bits into TempMixer. The shift at the end moves earlier channels' bits down so
        /// that A, B and C land in separate bit positions.
        /// </summary>
        void STC_GetRegisters(ref STC_Channel_Parameters chan, ref Byte TempMixer)
        {
            if (chan.Sample_Tik_Counter >= 0)
            {
                chan.Sample_Tik_Counter--;
                chan.Position_In_Sample++;
                chan.Position_In_Sample &= 31;
                // When the 32 (or reloaded) frames have run, byte 96 of the sample gives the loop
                // row and byte 97 the loop length; a zero loop row stops the sample.
                if (chan.Sample_Tik_Counter == 0)
                    if (buffer[chan.SamplePointer + 96] != 0)
                    {
                        chan.Position_In_Sample = (Byte)(buffer[chan.SamplePointer + 96] & 31);
                        chan.Sample_Tik_Counter = buffer[chan.SamplePointer + 97] + 1;
                    }
                    else chan.Sample_Tik_Counter = -1;
            }
            if (chan.Sample_Tik_Counter >= 0)
            {
                // Rows are 3 bytes. The position was already incremented, so right after a note
                // (position 1) this reads row 0 at SamplePointer.
                UInt16 i = (UInt16)(((chan.Position_In_Sample - 1) & 31) * 3 + chan.SamplePointer);
                // Byte 1 bit 7 sets mixer bit 64; otherwise its low 5 bits become noise register
                // 6. Bit 6 sets mixer bit 8.
                if ((buffer[i + 1] & 0x80) != 0)
                    TempMixer |= 64;
                else
                    regz[6] = (Byte)(buffer[i + 1] & 31);
                if ((buffer[i + 1] & 0x40) != 0)
                    TempMixer |= 8;
                // Byte 0 low nibble is the amplitude, and its high nibble supplies bits 8-11 of
                // the tone offset below.
                chan.Amplitude = (byte)(buffer[i] & 0xf);
                // The note index is note plus position transposition, plus the signed ornament
                // entry for the same row when an ornament is on, clamped to 0..95 for ST_Table.
                int Ton = chan.Note + Transposition;
                if (chan.Ornament_Enabled)
                    Ton += (SByte)buffer[chan.OrnamentPointer + ((chan.Position_In_Sample - 1) & 31)];
                if (Ton < 0)
                    Ton = 0;
                else
                    if (Ton > 95)
                        Ton = 95;
                // Byte 1 bit 5 chooses whether the offset (byte 2 plus the high nibble of byte 0
                // moved to bits 8-11) is added or subtracted; note 12 gives 1916, and offset 4
                // makes 1920 or 1912.
                if ((buffer[i + 1] & 32) != 0)
                    chan.Ton = (ushort)(ST_Table[Ton] + buffer[i + 2] + ((buffer[i] & 0xf0) << 4));
                else
                    chan.Ton = (ushort)(ST_Table[Ton] - buffer[i + 2] - ((buffer[i] & 0xf0) << 4));
                if (chan.Envelope_Enabled)
                    chan.Amplitude |= 0x10;
            }
            else
                chan.Amplitude = 0;
            // After all three calls, A's bit 8 has been shifted three times to bit 0 and its bit
            // 64 to bit 3; B's end at bits 1 and 4, and C's at bits 2 and 5.
            TempMixer >>= 1;
        }
        //==============================================================
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            // The channels are local structs passed by ref, so each helper call updates them in
            // place; only regz and the other statics carry state outside this method.
            var STC_Channel_A = new STC_Channel_Parameters();
            var STC_Channel_B = new STC_Channel_Parameters();
            var STC_Channel_C = new STC_Channel_Parameters();
            regz = new byte[16];
            minfo.clear();
            //==============================================================
            try
            {
                // Reads the whole stream into buffer and closes the reader; an IOException reports
                // an I/O error and returns false.
                flength = (int)br.BaseStream.Length;
                buffer = new byte[flength];

                br.Read(buffer, 0, flength);
                br.Close();
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return (false);
            }
            minfo.loopFrame = 0;
            int fillpos = 0;
            try
            {
                //==============================================================
                Encoding enc = Encoding.Default;
                // The comment field is 18 bytes from offset 7 in the default encoding. It is
                // cleaned of the control range in the regex class, trimmed of outer spaces, and
                // runs of spaces are collapsed.
                minfo.Comments = enc.GetString(buffer, 7, 18);
                Regex regex = new Regex("[\\0-\\30]+");
                minfo.Comments = regex.Replace(minfo.Comments, "");
                regex = new Regex(" *$");
                minfo.Comments = regex.Replace(minfo.Comments, "");
                regex = new Regex("^ *");
                minfo.Comments = regex.Replace(minfo.Comments, "");
                regex = new Regex(" {2,}");
                minfo.Comments = regex.Replace(minfo.Comments, " ");
                // Output grows in 4096-byte steps, which is 256 frames of 16 bytes.
                output = new byte[4096];
                DelayCounter = 1;
                CurrentPosition = -1;

                Byte TempMixer;
                // Header: byte 0 is frames per row, and bytes 1-2, 3-4 and 5-6 hold the offsets of
                // the position list, the ornaments and the patterns.
                Byte Delay = buffer[0];
                UInt16 pos_list = BitConverter.ToUInt16(buffer, 1);
                ornaments_ptr = BitConverter.ToUInt16(buffer, 3);
                patterns_ptr = BitConverter.ToUInt16(buffer, 5);
                // Rejects headers whose offsets fall outside the file or place the patterns at or
                // before the ornaments.
                if ((flength < 6) || (pos_list >= flength)
                    || ((patterns_ptr - ornaments_ptr) <= 0) || (ornaments_ptr >= flength) || (patterns_ptr >= flength))
                {
                    minfo.error_string = "Wrong STC file structure!";
                    return (false);
                }
                // All channels start silent, with the ornament pointer at the first record's data.
                STC_Channel_A.Sample_Tik_Counter = -1;
                STC_Channel_A.OrnamentPointer = (UInt16)(ornaments_ptr + 1);
                STC_Channel_B.Sample_Tik_Counter = -1;
                STC_Channel_B.OrnamentPointer = (UInt16)(ornaments_ptr + 1);
                STC_Channel_C.Sample_Tik_Counter = -1;
                STC_Channel_C.OrnamentPointer = (UInt16)(ornaments_ptr + 1);
                while (true)
                {
                    // Register 13 is set to 0xFF every frame and replaced only when a pattern
                    // command writes an envelope shape, so a shape appears only in the frame that
                    // set it.
                    regz[13] = 0xFF;
                    // Row data is read only when DelayCounter reaches 0; with Delay 6, rows are
                    // read on frames 0, 6, 12 and so on.
                    if ((--DelayCounter) == 0)
                    {
                        DelayCounter = Delay;
                        position++;
                        // Channel A drives the song. When its row is due and this is the start,
                        // A's next byte is 255, or the row count has passed 63, read moves to the
                        // next position.
                        if ((--STC_Channel_A.Note_Skip_Counter) < 0)
                        {
                            if (CurrentPosition == -1 || buffer[STC_Channel_A.Address_In_Pattern] == 255 || position > 63)
                            {
                                // buffer[pos_list] is compared with the index about to be left, so
                                // the song ends after that position has played; with value 3,
                                // positions 0 to 3 play.
                                if (CurrentPosition == buffer[pos_list])
                                    break;
                                CurrentPosition++;
                                position = 0;
                                i = 0;
                                // Position entries are 2 bytes after the count byte: a pattern
                                // number, then a transposition. Pattern records are 7 bytes, a
                                // number followed by three 16-bit channel start offsets, and they
                                // are found by linear search on the number.
                                while (buffer[patterns_ptr + 7 * i] != buffer[pos_list + 1 + CurrentPosition * 2])
                                    i++;
                                Transposition = (SByte)buffer[pos_list + 2 + CurrentPosition * 2];
                                pattern = (Byte)i;
                                STC_Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * i + 1);
                                STC_Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * i + 3);
                                STC_Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * i + 5);
                            }
                            STC_PatternInterpreter(ref STC_Channel_A);
                        }
                        // B and C only follow their own skip counters; their pattern start offsets
                        // change only when channel A loads a new position.
                        if ((--STC_Channel_B.Note_Skip_Counter) < 0)
                        {
                            STC_PatternInterpreter(ref STC_Channel_B);
                        }
                        if ((--STC_Channel_C.Note_Skip_Counter) < 0)
                        {
                            STC_PatternInterpreter(ref STC_Channel_C);
                        }
                    }
                    // TempMixer starts at 0 each frame, and the A, B, C call order fixes which
                    // mixer bits each channel ends in.
                    TempMixer = 0;
                    STC_GetRegisters(ref STC_Channel_A, ref TempMixer);
                    STC_GetRegisters(ref STC_Channel_B, ref TempMixer);
                    STC_GetRegisters(ref STC_Channel_C, ref TempMixer);
                    // Tone registers take the low byte and the low 4 bits of the high byte; 1916
                    // (0x77C) becomes 0x7C and 7.
                    regz[0] = (Byte)STC_Channel_A.Ton;
                    regz[1] = (Byte)((STC_Channel_A.Ton >> 8) & 15);
                    regz[2] = (Byte)STC_Channel_B.Ton;
                    regz[3] = (Byte)((STC_Channel_B.Ton >> 8) & 15);
                    regz[4] = (Byte)STC_Channel_C.Ton;
                    regz[5] = (Byte)((STC_Channel_C.Ton >> 8) & 15);
                    regz[7] = TempMixer;
                    regz[8] = STC_Channel_A.Amplitude;
                    regz[9] = STC_Channel_B.Amplitude;
                    regz[10] = STC_Channel_C.Amplitude;
                    regz[14] = pattern;
                    regz[15] = position;
                    // Frame n goes to output offset n*16; when fillpos reaches a multiple of 256,
                    // the array is enlarged by 4096 so the next copy fits.
                    regz.CopyTo(output, fillpos * 16);
                    fillpos++;
                    if ((fillpos * 16) % 4096 == 0)
                        Array.Resize(ref output, (fillpos * 16 + 4096));

                }
            }
            catch (IndexOutOfRangeException)
            {
                // BitConverter reads past the end raise ArgumentException (or its
                // ArgumentOutOfRangeException subclass), and buffer indexing raises
                // IndexOutOfRangeException; both report a bad file structure.
                minfo.error_string = "Wrong STC file structure!";
                return (false);
            }
            catch (ArgumentException)
            {
                minfo.error_string = "Wrong STC file structure!";
                return (false);
            }
            // Releases the file copy; the frames now live only in output.
            buffer = null;
            //==============================================================  
            minfo.frameCount = fillpos;
            // This conversion never sets a loop point, so playback loops from frame 0.
            minfo.loopFrame = 0;
            minfo.frate = 50;
            {
                // freq is half the clock, 1773450; chiptype 22849 is 0x5941, a value FileVTX also
                // accepts as a chip type.
                UInt32 clock = 3546900;
                minfo.chiptype = 22849;
                minfo.freq = clock / 2;
            }
            minfo.filled = true;
            minfo.patterninfo = true;
            return (true);
        }
    }
}
