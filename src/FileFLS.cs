/*
 * Converts an FLS module file into a flat array of 16-byte frames, one per tick, and fills a
 * MusicInfo with the frame count and playback settings. read loads the file into the shared buffer
 * and works out the offset that turns the module's stored addresses into file offsets. It then
 * runs a tick loop: every delay ticks FLS_PatternInterpreter reads row commands for channels A, B
 * and C, and every tick FLS_GetRegisters turns each channel's sample, ornament and note into its
 * part of the regz frame. Channel A alone decides when a pattern ends and the next position is
 * loaded, and the loop stops after the last position. All state sits in static fields shared by
 * every instance.
 */
using System;
using System.IO;

namespace AYPlayer
{
    /// <summary>
    /// Per-channel state for the FLS interpreter. A Sample_Tik_Counter below 0 means the sample
    /// has stopped.
    /// </summary>
    internal struct FLS_Channel_Parameters
    {
        /// <summary>
        /// File offset of the channel's next command byte; set from the pattern table minus
        /// addition and advanced by FLS_PatternInterpreter.
        /// </summary>
        public ushort Address_In_Pattern;

        /// <summary>
        /// File offset of the current sample's steps, three bytes each: volume with high tone bits,
        /// mixer flags, then the low tone byte.
        /// </summary>
        public ushort SamplePointer;

        /// <summary>
        /// File offset of the current ornament, one note offset byte per sample position, read only
        /// while Ornament_Enabled is set.
        /// </summary>
        public ushort OrnamentPointer;

        public byte Note;

        public byte Position_In_Sample;

        /// <summary>
        /// Zero means the sample stops after its first pass; otherwise playback resumes at position
        /// Loop_Sample_Position - 1.
        /// </summary>
        public byte Loop_Sample_Position;

        public byte Sample_Length;

        /// <summary>
        /// Ticks left in the current pass: a note sets 32, a loop reloads Sample_Length, and -1
        /// marks a stopped sample.
        /// </summary>
        public int Sample_Tik_Counter;

        public bool Ornament_Enabled;

        public bool Envelope_Enabled;

        /// <summary>
        /// Persists between rows and is copied into Note_Skip_Counter at the end of every
        /// interpreter call, so it applies to each later row until another skip command changes it.
        /// </summary>
        public byte Number_Of_Notes_To_Skip;

        /// <summary>
        /// Decremented once per row by read; the channel's commands are read only when it drops
        /// below zero.
        /// </summary>
        public int Note_Skip_Counter;

        /// <summary>
        /// Low four bits hold the volume; 16 is added while Envelope_Enabled is set.
        /// </summary>
        public byte Amplitude;

        public ushort Ton;
    }

    internal class FileFLS
    {
        /// <summary>
        /// The 16-byte frame being built; read allocates it, the two channel methods write some of
        /// its bytes, and read copies it into output each tick.
        /// </summary>
        private static byte[] regz = null;

        private static byte[] buffer;

        private static byte DelayCounter;

        private static byte delay;

        /// <summary>
        /// Row number within the current pattern, reset on each new position and stored in frame
        /// byte 15.
        /// </summary>
        private static byte position;

        private static byte pattern;

        /// <summary>
        /// Index into the position list; -1 before the first row so that row always loads position
        /// 0.
        /// </summary>
        private static int CurrentPosition;

        private static int flength;

        private static ushort ornaments_ptr;

        private static ushort samples_ptr;

        private static ushort positions_ptr;

        /// <summary>
        /// The pattern table follows the three header words at offset 6, six bytes per pattern: the
        /// stored data addresses for channels A, B and C.
        /// </summary>
        private static ushort patterns_ptr;

        /// <summary>
        /// Subtracted from every stored address to get a file offset; read derives it from where
        /// the position list is found.
        /// </summary>
        private static ushort addition;

        /// <summary>
        /// 96 entries, one per note 0..95, falling as the note rises; FLS_GetRegisters clamps the
        /// note to 95 before indexing.
        /// </summary>
        private static ushort[] ST_Table =
        {
            3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016, 1916, 1800, 1712, 1600, 1516, 1428,
            1348, 1272, 1200, 1136, 1068, 1008, 958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504, 479, 450,
            428, 400, 379, 357, 337, 318, 300, 284, 267, 252, 239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126,
            119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63, 59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31, 29, 28,
            26, 25, 23, 22, 21, 19, 18, 17, 16, 15
        };

        /// <summary>
        /// Reads commands for one channel until one ends the row: a note (0..95), 128 which stops
        /// the sample, or 129 which leaves the channel as it is. Other commands change the sample,
        /// ornament, envelope or skip count and the loop moves on to the next byte. Every exit
        /// passes through the last line, so Note_Skip_Counter is reloaded on each row the channel
        /// reads.
        /// </summary>
        private void FLS_PatternInterpreter(ref FLS_Channel_Parameters chan)
        {
            while (true)
            {
                byte command = buffer[chan.Address_In_Pattern];
                chan.Address_In_Pattern += 1;
                if (command <= 95)
                {
                    chan.Note = command;
                    chan.Position_In_Sample = 0;
                    // With positions stepping from 0, this first pass reads positions 0..30 before
                    // the counter reaches zero and the loop or stop rule applies.
                    chan.Sample_Tik_Counter = 32;
                    break;
                }
                else
                {
                    if (command <= 111)
                    {
                        command -= 96;
                        // Sample table entries are four bytes: loop position, length and a stored
                        // address; e.g. command 98 selects entry 2 at samples_ptr + 8.
                        chan.Loop_Sample_Position = buffer[samples_ptr + command * 4];
                        chan.Sample_Length = buffer[samples_ptr + command * 4 + 1];
                        chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + command * 4 + 2);
                        chan.SamplePointer -= addition;
                    }
                    else
                    {
                        if (command == 112)
                        {
                            chan.Ornament_Enabled = false;
                            chan.Envelope_Enabled = false;
                        }
                        else
                        {
                            if (command <= 127)
                            {
                                // Commands 113..127 select ornament 0..14 from a table of two-byte
                                // stored addresses.
                                command -= 113;
                                chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + command * 2);
                                chan.OrnamentPointer -= addition;
                                chan.Ornament_Enabled = true;
                                chan.Envelope_Enabled = false;
                            }
                            else
                            {
                                if (command == 128)
                                {
                                    chan.Sample_Tik_Counter = -1;
                                    break;
                                }
                                else
                                {
                                    if (command == 129)
                                    {
                                        break;
                                    }
                                    if (command <= 142)
                                    {
                                        // Commands 130..142 put 2..14 into frame byte 13 and the
                                        // next pattern byte into byte 11; read resets byte 13 to
                                        // 0xFF every tick, so the value shows only in this row's
                                        // first frame.
                                        command -= 128;
                                        regz[13] = command;
                                        regz[11] = buffer[chan.Address_In_Pattern];
                                        chan.Address_In_Pattern += 1;
                                        chan.Envelope_Enabled = true;
                                        chan.Ornament_Enabled = false;
                                    }
                                    else
                                    {
                                        // Skip count is command - 161; e.g. 163 gives 2, so the
                                        // next two rows are passed over and the channel reads
                                        // again on the third.
                                        chan.Number_Of_Notes_To_Skip = (byte)(command - 161);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
        }

        /// <summary>
        /// Advances one channel by a tick, sets its Ton and Amplitude, writes noise to frame byte 6
        /// when the step asks for it, and adds the channel's mixer flags to TempMixer. Each call
        /// ORs flags worth 8 and 64 and then shifts right once, so after A, B and C the 8 flags sit
        /// in bits 0..2 and the 64 flags in bits 3..5.
        /// </summary>
        private void FLS_GetRegisters(ref FLS_Channel_Parameters chan, ref byte TempMixer)
        {
            if (chan.Sample_Tik_Counter >= 0)
            {
                chan.Sample_Tik_Counter -= 1;
                if (chan.Sample_Tik_Counter == 0)
                {
                    // A non-looping sample stops here; the shift still happens so the other
                    // channels' mixer bits stay aligned.
                    if (chan.Loop_Sample_Position == 0)
                    {
                        chan.Sample_Tik_Counter -= 1;
                        chan.Amplitude = 0;
                        TempMixer >>= 1;
                        return;
                    }
                    else
                    {
                        // E.g. Loop_Sample_Position 5 and Sample_Length 10 replay positions 4..13
                        // over ten ticks, then loop again.
                        chan.Sample_Tik_Counter = chan.Sample_Length;
                        chan.Position_In_Sample = chan.Loop_Sample_Position;
                        chan.Position_In_Sample -= 1;
                    }
                }
                byte volumeByte = buffer[chan.SamplePointer + chan.Position_In_Sample * 3];
                byte mixerByte = buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 1];
                chan.Amplitude = (byte)(volumeByte & 15);
                if (chan.Envelope_Enabled)
                {
                    chan.Amplitude |= 16;
                }
                // Bit 7 of the mixer byte raises the 64 flag; otherwise its low five bits become
                // frame byte 6, and the last channel to write it wins.
                if ((sbyte)mixerByte < 0)
                {
                    TempMixer |= 64;
                }
                else
                {
                    regz[6] = (byte)(mixerByte & 31);
                }
                if ((mixerByte & 64) != 0)
                {
                    TempMixer |= 8;
                }
                byte note;
                if (chan.Ornament_Enabled)
                {
                    note = buffer[chan.OrnamentPointer + chan.Position_In_Sample];
                }
                else
                {
                    note = 0;
                }
                note += chan.Note;
                if (note > 95)
                {
                    note = 95;
                }
                // The high nibble of the volume byte becomes bits 8..11 and the third step byte
                // the low eight bits, e.g. 0x35 and 0x20 give 0x320 = 800; with bit 5 of the mixer
                // byte clear the value is negated before ST_Table[note] is added.
                chan.Ton = (ushort)((volumeByte << 4 & 3840) + buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 2]);
                if ((mixerByte & 32) == 0)
                {
                    chan.Ton = (ushort)(-chan.Ton);
                }
                chan.Ton += ST_Table[note];
                chan.Position_In_Sample = (byte)(chan.Position_In_Sample + 1 & 31);
            }
            else
            {
                // A stopped channel keeps its last Ton; only its amplitude is zeroed.
                chan.Amplitude = 0;
            }
            TempMixer >>= 1;
        }

        /// <summary>
        /// Returns false with minfo.error_string set when the file can't be read or its structure
        /// doesn't fit; on success output holds minfo.frameCount frames of 16 bytes, followed by
        /// zeroed spare space.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            var Channel_A = new FLS_Channel_Parameters();
            var Channel_B = new FLS_Channel_Parameters();
            var Channel_C = new FLS_Channel_Parameters();
            // Channels start stopped so none sounds before its first note.
            Channel_A.Sample_Tik_Counter = -1;
            Channel_B.Sample_Tik_Counter = -1;
            Channel_C.Sample_Tik_Counter = -1;
            regz = new byte[16];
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
                return false;
            }
            if (flength < 10)
            {
                minfo.error_string = "Wrong FLS file structure!";
                return false;
            }
            positions_ptr = BitConverter.ToUInt16(buffer, 0);
            ornaments_ptr = BitConverter.ToUInt16(buffer, 2);
            samples_ptr = BitConverter.ToUInt16(buffer, 4);
            patterns_ptr = 6;
            // The first pattern table word minus positions_ptr minus 2 gives the number of
            // positions; the cast keeps only its low byte.
            byte positionsCount = (byte)(BitConverter.ToUInt16(buffer, 6) - positions_ptr - 2);
            int index = 7;
            bool found = false;
            ushort compileAddress = 0;
            // Searches from offset 8 for a zero byte whose preceding positionsCount bytes lie past
            // the header and are each at most positionsCount; that run is taken as the position
            // list. E.g. with 3 positions and a zero at 20, bytes 17..19 are checked and
            // compileAddress becomes 16, the byte before the list.
            while (++index < flength)
            {
                if (buffer[index] == 0)
                {
                    found = true;
                    for (int i = 1; i <= positionsCount; i++)
                    {
                        if (index - i >= flength || index - i < 6)
                        {
                            minfo.error_string = "Wrong FLS file structure!";
                            return false;
                        }
                        if (buffer[index - i] > positionsCount)
                        {
                            found = false;
                            break;
                        }
                    }
                    if (found)
                    {
                        compileAddress = (ushort)(index - positionsCount - 1);
                        break;
                    }
                }
            }
            if (!found)
            {
                minfo.error_string = "Unable to find module compilation address!";
                return false;
            }
            // Maps the stored positions_ptr onto that byte: stored 40000 with compileAddress 16
            // gives addition 39984, which every later stored address also loses.
            addition = (ushort)(positions_ptr - compileAddress);
            positions_ptr -= addition;
            ornaments_ptr -= addition;
            samples_ptr -= addition;
            if (positions_ptr >= flength || ornaments_ptr >= flength || samples_ptr >= flength)
            {
                minfo.error_string = "Wrong FLS file structure!";
                return false;
            }
            // The byte before the list is the tick count per row; positions_ptr then points at the
            // first list entry.
            delay = buffer[positions_ptr++];
            output = new byte[4096];
            DelayCounter = 1;
            int frame = 0;
            CurrentPosition = -1;
            minfo.loopFrame = 0;
            try
            {
                while (true)
                {
                    // 0xFF leaves frame byte 13 marked unchanged unless an envelope command writes
                    // it this tick.
                    regz[13] = 0xFF;
                    if ((DelayCounter -= 1) == 0)
                    {
                        DelayCounter = delay;
                        position += 1;
                        // Only channel A checks for the 0xFF end mark; B and C get new addresses
                        // whenever A does.
                        if ((Channel_A.Note_Skip_Counter -= 1) < 0)
                        {
                            if (CurrentPosition == -1 || buffer[Channel_A.Address_In_Pattern] == 0xFF)
                            {
                                position = 0;
                                CurrentPosition++;
                                if (CurrentPosition == positionsCount)
                                {
                                    break;
                                }
                                // List entries are one-based pattern numbers.
                                pattern = (byte)(buffer[positions_ptr + CurrentPosition] - 1);
                                int patternEntry = patterns_ptr + pattern * 6;
                                Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, patternEntry);
                                Channel_A.Address_In_Pattern -= addition;
                                Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, patternEntry + 2);
                                Channel_B.Address_In_Pattern -= addition;
                                Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, patternEntry + 4);
                                Channel_C.Address_In_Pattern -= addition;
                            }
                            FLS_PatternInterpreter(ref Channel_A);
                        }
                        if ((Channel_B.Note_Skip_Counter -= 1) < 0)
                        {
                            FLS_PatternInterpreter(ref Channel_B);
                        }
                        if ((Channel_C.Note_Skip_Counter -= 1) < 0)
                        {
                            FLS_PatternInterpreter(ref Channel_C);
                        }
                    }
                    // Row commands run before the tick's values are built, so a new note sounds in
                    // the same frame.
                    byte TempMixer = 0;
                    FLS_GetRegisters(ref Channel_A, ref TempMixer);
                    FLS_GetRegisters(ref Channel_B, ref TempMixer);
                    FLS_GetRegisters(ref Channel_C, ref TempMixer);
                    regz[0] = (byte)Channel_A.Ton;
                    regz[1] = (byte)(Channel_A.Ton >> 8 & 15);
                    regz[2] = (byte)Channel_B.Ton;
                    regz[3] = (byte)(Channel_B.Ton >> 8 & 15);
                    regz[4] = (byte)Channel_C.Ton;
                    regz[5] = (byte)(Channel_C.Ton >> 8 & 15);
                    regz[7] = TempMixer;
                    regz[8] = Channel_A.Amplitude;
                    regz[9] = Channel_B.Amplitude;
                    regz[10] = Channel_C.Amplitude;
                    regz[14] = pattern;
                    regz[15] = position;
                    // Frames sit at frame*16; every 256 frames the array grows by another 4096
                    // bytes.
                    regz.CopyTo(output, frame * 16);
                    frame++;
                    if (frame * 16 % 4096 == 0)
                    {
                        Array.Resize<byte>(ref output, frame * 16 + 4096);
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                buffer = null;
                minfo.error_string = "Wrong FLS file structure!";
                return false;
            }
            catch (ArgumentException)
            {
                // BitConverter.ToUInt16 reports an offset at or near the end of the array with
                // ArgumentException types, so these count as a bad structure too.
                buffer = null;
                minfo.error_string = "Wrong FLS file structure!";
                return false;
            }
            buffer = null;
            minfo.frameCount = frame;
            minfo.frate = 50;
            // The clock value is stored halved; the frame rate and chip type code are fixed for
            // this format.
            uint freq = 3546900;
            minfo.chiptype = 22849;
            minfo.freq = freq / 2;
            minfo.filled = true;
            minfo.patterninfo = true;
            return true;
        }
    }
}
