/*
 * Converts an STP module into 16-byte register frames by playing it in software at 50 frames per
 * second. read checks the header and loads the optional title, then loops frame by frame. On every
 * Delay-th frame it moves channel A to the next position-list entry when needed and calls
 * STP_PatternInterpreter for each channel whose skip counter has run out. On every frame it calls
 * STP_GetRegisters for A, B and C in that order. The static fields are the state the helpers share
 * with read, and the frame where the position list reaches its repeat index becomes the loop
 * frame.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;


namespace AYPlayer
{
    /// <summary>
    /// Per-channel state for the STP interpreter.
    /// </summary>
    struct STP_Channel_Parameters
    {
        /// <summary>
        /// Offset of the next pattern byte; a 0 byte there marks the end of channel A's pattern for
        /// read.
        /// </summary>
        public ushort Address_In_Pattern;
        /// <summary>
        /// Offset of the current sample's 4-byte rows, just past its loop-position and length
        /// bytes.
        /// </summary>
        public ushort SamplePointer;
        /// <summary>
        /// Offset of the current ornament's signed note offsets, just past its loop-position and
        /// length bytes.
        /// </summary>
        public ushort OrnamentPointer;
        public byte Note;
        public byte Position_In_Sample;
        /// <summary>
        /// Row the sample returns to at its end; a value with the top bit set, read as a negative
        /// sbyte, disables the channel instead.
        /// </summary>
        public byte Loop_Sample_Position;
        public byte Sample_Length;
        /// <summary>
        /// Advances once per frame and wraps to Loop_Ornament_Position on reaching Ornament_Length.
        /// </summary>
        public byte Position_In_Ornament;
        public byte Loop_Ornament_Position;
        public byte Ornament_Length;
        public byte Number_Of_Notes_To_Skip;
        public int Note_Skip_Counter;
        /// <summary>
        /// Accumulated pitch slide: Glissade is added every frame and the sum is added to the tone
        /// divider; a new note resets it to 0.
        /// </summary>
        public int Current_Ton_Sliding;
        public sbyte Glissade;
        /// <summary>
        /// Subtracted from each sample amplitude, with the result clamped at 0.
        /// </summary>
        public byte Volume;
        /// <summary>
        /// False silences the channel: STP_GetRegisters writes amplitude 0 and does not advance its
        /// positions.
        /// </summary>
        public bool Enabled;
        public bool Envelope_Enabled;
        public byte Amplitude;
        public ushort Ton;
    }

    class FileSTP
    {
        static byte[] buffer;
        /// <summary>
        /// Offset of the current pattern record, a 6-byte group of three 16-bit channel start
        /// offsets.
        /// </summary>
        static int ind;
        static UInt16 patterns_ptr;
        static UInt16 ornaments_ptr;
        /// <summary>
        /// Offset of a table of 16-bit sample offsets; the header check requires it to sit 32 bytes
        /// after ornaments_ptr, room for 16 ornament offsets.
        /// </summary>
        static UInt16 samples_ptr;
        static byte DelayCounter;
        static byte position;
        static byte pattern;
        static SByte Transposition;
        static int flength;
        /// <summary>
        /// -1 until the first frame loads position 0.
        /// </summary>
        static int CurrentPosition;
        static byte[] regz = null;
        /// <summary>
        /// 96 divider values indexed by a note clamped to 0..95.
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
        /// Reads one channel's pattern bytes until a note, a channel-off byte (0xD0-0xDF), an
        /// empty-row byte (0xE0-0xEF) or the 99-pass cap; every other byte changes a setting and
        /// the loop continues.
        /// </summary>
        void STP_PatternInterpreter(ref STP_Channel_Parameters chan)
        {
            int DanceBreaker = 0;
            while (++DanceBreaker < 0x64)
            {
                // A 0 byte matches no branch and is passed over; read tests for it on channel A as
                // the pattern end.
                var d = buffer[chan.Address_In_Pattern++];
                // Notes are stored plus one, so byte 1 is note 0 and 0x60 is note 95. A note
                // restarts the sample and the ornament, clears the slide and enables the channel.
                if (d >= 1 && d <= 0x60)
                {
                    d--;
                    chan.Note = d;
                    chan.Position_In_Sample = 0;
                    chan.Position_In_Ornament = 0;
                    chan.Current_Ton_Sliding = 0;
                    chan.Enabled = true;
                    break;
                }
                else if (d >= 0x61 && d < 0x70)
                {
                    // 0x61-0x6F select sample d - 0x61 through the 16-bit sample table. The first
                    // two bytes at that offset are the loop row and the length, and the pointer is
                    // left on the first row.
                    d -= 0x61;
                    chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + d * 2);
                    if (chan.SamplePointer < flength)
                        chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
                    if (chan.SamplePointer < flength)
                        chan.Sample_Length = buffer[chan.SamplePointer++];
                }
                else if (d >= 0x70 && d < 0x80)
                {
                    // 0x70-0x7F select ornament d - 0x70 the same way, and turn off the envelope
                    // and the slide.
                    chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + (d - 0x70) * 2);
                    if (chan.OrnamentPointer < flength)
                        chan.Loop_Ornament_Position = buffer[chan.OrnamentPointer++];
                    if (chan.OrnamentPointer < flength)
                        chan.Ornament_Length = buffer[chan.OrnamentPointer++];
                    chan.Envelope_Enabled = false;
                    chan.Glissade = 0;
                }
                else if (d >= 0x80 && d < 0xC0)
                {
                    // 0x80-0xBF set the row skip; 0x82 gives 2, so this channel is read again on
                    // every third row.
                    chan.Number_Of_Notes_To_Skip = (Byte)(d - 0x80);
                }
                else if (d >= 0xC0 && d < 0xD0)
                {
                    // 0xC1-0xCF write envelope shape d - 0xC0 and take the next byte as register
                    // 11; 0xC0 writes no registers. All of them turn the envelope on and shrink
                    // the ornament to a one-entry loop, which STP_GetRegisters ignores while the
                    // envelope is on.
                    if (d != 0xC0)
                    {
                        regz[13] = (Byte)(d - 0xC0);
                        regz[11] = buffer[chan.Address_In_Pattern++];
                    }
                    chan.Envelope_Enabled = true;
                    chan.Loop_Ornament_Position = 0;
                    chan.Ornament_Length = 1;
                    chan.Glissade = 0;
                }
                else if (d >= 0xD0 && d < 0xE0)
                {
                    chan.Enabled = false;
                    break;
                }
                else if (d >= 0xE0 && d < 0xF0)
                {
                    break;
                }
                else if (d == 0xF0)
                {
                    // 0xF0 takes the next byte as a signed per-frame slide step.
                    chan.Glissade = (sbyte)buffer[chan.Address_In_Pattern++];
                }
                else if (d >= 0xF1)
                {
                    // 0xF1-0xFF set Volume to 0..14.
                    chan.Volume = (byte)(d - 0xF1);
                }
            }
            chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
        }

        /// <summary>
        /// Computes one channel's tone divider, amplitude, noise and mixer bits for the current
        /// frame, then advances its ornament and sample positions; the final shift keeps the three
        /// channels' mixer bits apart.
        /// </summary>
        void STP_GetRegisters(ref STP_Channel_Parameters chan, ref Byte tempmixer)
        {
            if (chan.Enabled)
            {
                chan.Current_Ton_Sliding += chan.Glissade;
                int Ton = chan.Note + Transposition;
                // The ornament offset applies only while the envelope is off.
                if (!chan.Envelope_Enabled)
                    Ton += (SByte)buffer[chan.OrnamentPointer + chan.Position_In_Ornament];
                if (Ton < 0)
                    Ton = 0;
                else
                    if (Ton > 95)
                    Ton = 95;

                // Sample rows are 4 bytes. If the row would run past the file end, the channel
                // keeps last frame's Ton and Amplitude and only the mixer shift happens.
                int i = chan.SamplePointer + chan.Position_In_Sample * 4;
                if ((i + 3) >= flength)
                {
                    tempmixer >>= 1;
                    return;
                }
                byte b = buffer[i++];
                byte c = buffer[i++];
                // Bytes 2-3 of the row are a signed 16-bit offset, added together with the slide
                // to the table value; note 12 (1916) with slide 0 and offset -4 gives 1912.
                chan.Ton = (ushort)(ST_Table[Ton] + chan.Current_Ton_Sliding + BitConverter.ToInt16(buffer, i));
                // Amplitude is the row's low nibble minus Volume; 5 - 7 wraps to 254, which reads
                // as -2 and is clamped to 0.
                chan.Amplitude = (byte)((b & 15) - chan.Volume);
                if ((SByte)chan.Amplitude < 0)
                    chan.Amplitude = 0;

                // Bit 0 of byte 1 adds the envelope flag (16) only while the channel's envelope is
                // on.
                if (((c & 1) == 1) && (chan.Envelope_Enabled))
                    chan.Amplitude |= 16;
                // Bits 4 and 7 of byte 0 land in mixer bits 3 and 6, so after the three shifts A's
                // end at bits 0 and 3, B's at 1 and 4, and C's at 2 and 5. With bit 7 clear, bits
                // 1-5 of byte 1 become noise register 6.
                tempmixer |= (byte)((b >> 1) & 72);
                if ((b & 128) == 0)
                    regz[6] = (Byte)((c >> 1) & 31);

                chan.Position_In_Ornament++;
                if (chan.Position_In_Ornament >= chan.Ornament_Length)
                    chan.Position_In_Ornament = chan.Loop_Ornament_Position;

                chan.Position_In_Sample++;
                // At the sample end the position jumps to the loop row, and a loop byte of 0x80 or
                // more disables the channel.
                if (chan.Position_In_Sample >= chan.Sample_Length)
                {
                    chan.Position_In_Sample = chan.Loop_Sample_Position;
                    if ((SByte)chan.Loop_Sample_Position < 0)
                        chan.Enabled = false;
                }
            }
            else
                chan.Amplitude = 0;
            tempmixer >>= 1;
        }

        //==============================================================
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            var STP_Channel_A = new STP_Channel_Parameters();
            var STP_Channel_B = new STP_Channel_Parameters();
            var STP_Channel_C = new STP_Channel_Parameters();
            regz = new byte[16];
            //==============================================================
            minfo.clear();
            try
            {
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

            // Counts the frames written; also recorded as the loop frame when the repeat position
            // starts.
            int frame = 0;
            try
            {
                Byte Delay = buffer[0];
                // Header: byte 0 is frames per row, followed by 16-bit offsets of the position
                // list (1), pattern table (3), ornament table (5) and sample table (7). The
                // position list starts with its entry count and its repeat index, and pos_list is
                // moved past both.
                ushort pos_list = BitConverter.ToUInt16(buffer, 1);
                Byte pos_list_length = buffer[pos_list++];
                Byte pos_repetition = buffer[pos_list++];
                patterns_ptr = BitConverter.ToUInt16(buffer, 3);
                ornaments_ptr = BitConverter.ToUInt16(buffer, 5);
                samples_ptr = BitConverter.ToUInt16(buffer, 7);
                // Accepts only files whose tables lie inside the file, whose ornament table is 32
                // bytes, and whose pattern table is a positive whole number of 6-byte records.
                if ((flength < 10) || (patterns_ptr >= flength) || (ornaments_ptr >= flength) || (samples_ptr >= flength)
                    || ((samples_ptr - ornaments_ptr) != 32) || ((ornaments_ptr - patterns_ptr) <= 0) || ((ornaments_ptr - patterns_ptr) % 6 != 0))
                {
                    minfo.error_string = "Wrong STP file structure!";
                    return (false);
                }
                Encoding enc = Encoding.Default;
                // When bytes 10-12 hold this tag, a 25-byte title at offset 38 is read. It is
                // stripped of the control range in the class, trimmed, and its runs of spaces are
                // collapsed.
                if (enc.GetString(buffer, 10, 3) == "KSA")
                {
                    minfo.Title = enc.GetString(buffer, 38, 25);
                    Regex regex = new Regex("[\\0-\\30]+");
                    minfo.Title = regex.Replace(minfo.Title, "");
                    regex = new Regex(" *$");
                    minfo.Title = regex.Replace(minfo.Title, "");
                    regex = new Regex("^ *");
                    minfo.Title = regex.Replace(minfo.Title, "");
                    regex = new Regex(" {2,}");
                    minfo.Title = regex.Replace(minfo.Title, " ");
                }
                minfo.loopFrame = 0;


                // DelayCounter 1 makes the first frame read a row, and CurrentPosition -1 makes it
                // load position 0.
                DelayCounter = 1;
                CurrentPosition = -1;

                Byte TempMixer;
                output = new byte[4096];
                while (true)
                {
                    // Reset every frame and replaced only in a frame where an envelope command
                    // writes a shape.
                    regz[13] = 0xFF;
                    DelayCounter--;
                    if (DelayCounter == 0)
                    {
                        DelayCounter = Delay;
                        position++;

                        if ((--STP_Channel_A.Note_Skip_Counter) < 0)
                        {
                            // A new position is loaded when channel A's next byte is 0 or nothing
                            // has been loaded yet.
                            if (buffer[STP_Channel_A.Address_In_Pattern] == 0 || CurrentPosition == -1)
                            {
                                position = 0;
                                if (CurrentPosition == -1)
                                {
                                    // On the first load, all three channels start on ornament 0
                                    // and sample 0, the first entries of each offset table, with
                                    // their loop and length bytes already read.
                                    STP_Channel_A.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr);
                                    STP_Channel_A.Loop_Ornament_Position = buffer[STP_Channel_A.OrnamentPointer++];
                                    STP_Channel_A.Ornament_Length = buffer[STP_Channel_A.OrnamentPointer++];
                                    STP_Channel_B.OrnamentPointer = STP_Channel_A.OrnamentPointer;
                                    STP_Channel_B.Loop_Ornament_Position = STP_Channel_A.Loop_Ornament_Position;
                                    STP_Channel_B.Ornament_Length = STP_Channel_A.Ornament_Length;
                                    STP_Channel_C.OrnamentPointer = STP_Channel_A.OrnamentPointer;
                                    STP_Channel_C.Loop_Ornament_Position = STP_Channel_A.Loop_Ornament_Position;
                                    STP_Channel_C.Ornament_Length = STP_Channel_A.Ornament_Length;
                                    STP_Channel_A.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr);
                                    STP_Channel_A.Loop_Sample_Position = buffer[STP_Channel_A.SamplePointer++];
                                    STP_Channel_A.Sample_Length = buffer[STP_Channel_A.SamplePointer++];
                                    STP_Channel_B.SamplePointer = STP_Channel_A.SamplePointer;
                                    STP_Channel_B.Loop_Sample_Position = STP_Channel_A.Loop_Sample_Position;
                                    STP_Channel_B.Sample_Length = STP_Channel_A.Sample_Length;
                                    STP_Channel_C.SamplePointer = STP_Channel_A.SamplePointer;
                                    STP_Channel_C.Loop_Sample_Position = STP_Channel_A.Loop_Sample_Position;
                                    STP_Channel_C.Sample_Length = STP_Channel_A.Sample_Length;
                                }
                                CurrentPosition++;
                                // Reaching the repeat index records the current frame number as
                                // the loop point; the song ends once CurrentPosition reaches the
                                // entry count.
                                if (CurrentPosition == pos_repetition) minfo.loopFrame = frame;
                                if (CurrentPosition >= pos_list_length) break;
                                // Each entry is 2 bytes: a byte offset into the pattern table,
                                // which is a multiple of 6 (offset 12 is pattern 2), and a signed
                                // transposition.
                                ind = patterns_ptr + buffer[pos_list + CurrentPosition * 2];
                                pattern = (Byte)(buffer[pos_list + CurrentPosition * 2] / 6);
                                STP_Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, ind);
                                STP_Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, ind + 2);
                                STP_Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, ind + 4);
                                Transposition = (SByte)buffer[pos_list + 1 + CurrentPosition * 2];
                            }

                            STP_PatternInterpreter(ref STP_Channel_A);
                        }
                        // B and C follow only their own skip counters; their start offsets change
                        // only when A loads a position.
                        if ((--STP_Channel_B.Note_Skip_Counter) < 0)
                        {
                            STP_PatternInterpreter(ref STP_Channel_B);
                        }
                        if ((--STP_Channel_C.Note_Skip_Counter) < 0)
                        {
                            STP_PatternInterpreter(ref STP_Channel_C);
                        }
                    }
                    TempMixer = 0;
                    STP_GetRegisters(ref STP_Channel_A, ref TempMixer);
                    STP_GetRegisters(ref STP_Channel_B, ref TempMixer);
                    STP_GetRegisters(ref STP_Channel_C, ref TempMixer);
                    // Tone registers get the low byte and the low 4 bits of the high byte of each
                    // divider.
                    regz[0] = (Byte)STP_Channel_A.Ton;
                    regz[1] = (Byte)((STP_Channel_A.Ton >> 8) & 15);
                    regz[2] = (Byte)STP_Channel_B.Ton;
                    regz[3] = (Byte)((STP_Channel_B.Ton >> 8) & 15);
                    regz[4] = (Byte)STP_Channel_C.Ton;
                    regz[5] = (Byte)((STP_Channel_C.Ton >> 8) & 15);
                    regz[7] = TempMixer;
                    regz[8] = STP_Channel_A.Amplitude;
                    regz[9] = STP_Channel_B.Amplitude;
                    regz[10] = STP_Channel_C.Amplitude;
                    regz[14] = pattern;
                    regz[15] = position;
                    // Frames are written at frame*16, and the array grows by 4096 bytes after
                    // every 256 frames.
                    regz.CopyTo(output, frame * 16);
                    frame++;
                    if ((frame * 16) % 4096 == 0)
                        Array.Resize(ref output, (frame * 16 + 4096));
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Bad offsets surface as IndexOutOfRangeException from indexing or
                // ArgumentException from BitConverter, and both report a bad structure.
                minfo.error_string = "Wrong STP file structure!";
                return (false);
            }
            catch (ArgumentException)
            {
                minfo.error_string = "Wrong STP file structure!";
                return (false);
            }
            buffer = null;

            // A loop point past four fifths of the song is dropped; for 1000 frames, a loop at
            // frame 850 exceeds 800 and becomes 0.
            if (minfo.loopFrame > frame * 4 / 5)
            {
                minfo.loopFrame = 0;
            }
            minfo.frameCount = frame;
            minfo.frate = 50;
            {
                // freq is half the 3546900 clock, 1773450.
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
