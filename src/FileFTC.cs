/*
 * Converts an FTC module into 16-byte frames, one per tick, and fills a MusicInfo with the title,
 * frame count, loop frame and playback settings. read checks the text header and takes fixed table
 * offsets from it. Then, on each row, FTC_PatternInterpreter reads commands for channels A, B and
 * C, and on each tick FTC_GetRegisters combines the channel's sample, ornament, slide and volume
 * into its part of the regz frame. Addresses in the file are used directly as file offsets.
 * Channel A decides when a pattern ends, the position list's terminator ends the song, and
 * reaching the header's loop position sets minfo.loopFrame; all state sits in static fields shared
 * by every instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AYPlayer
{
    /// <summary>
    /// Per-channel state for the FTC interpreter.
    /// </summary>
    internal struct FTC_Channel_Parameters
    {
        /// <summary>
        /// File offset of the channel's next command byte, taken straight from the pattern table.
        /// </summary>
        public ushort Address_In_Pattern;

        /// <summary>
        /// After a sample is chosen, points past one skipped byte and two header bytes at the
        /// five-byte steps.
        /// </summary>
        public ushort SamplePointer;

        public ushort OrnamentPointer;

        public byte Loop_Sample_Position;

        /// <summary>
        /// Header byte plus one; Position_In_Sample wraps to Loop_Sample_Position on reaching it,
        /// so a header byte of 9 gives steps 0..9.
        /// </summary>
        public byte Sample_Length;

        public byte Position_In_Sample;

        public byte Loop_Ornament_Position;

        /// <summary>
        /// Header byte plus one, as for samples; ornament steps are two bytes.
        /// </summary>
        public byte Ornament_Length;

        public byte Position_In_Ornament;

        /// <summary>
        /// False at the start and after a rest (command 48); the channel then outputs zero
        /// amplitude with both mixer flags set.
        /// </summary>
        public bool Sample_Enabled;

        public bool Envelope_Enabled;

        /// <summary>
        /// Base value from the envelope command; each tick the envelope offset is subtracted from
        /// it.
        /// </summary>
        public ushort Envelope;

        /// <summary>
        /// 0..15, set by commands 32..47 and starting at 15; scales the sample step's volume.
        /// </summary>
        public byte Volume;

        /// <summary>
        /// Kept within -15..15 and added to each step's volume.
        /// </summary>
        public sbyte Volume_Slide;

        /// <summary>
        /// Fixed noise added to the sample and ornament noise values.
        /// </summary>
        public byte Noise;

        /// <summary>
        /// These accumulators hold running offsets: a step adds its value to the stored one and
        /// keeps the sum only when its flag bit is set, so a step can apply a one-off offset or
        /// make it drift. Notes and rests reset them all.
        /// </summary>
        public byte Noise_Accumulator;

        public byte Sample_Noise_Accumulator;

        public byte Note_Accumulator;

        public ushort Ton_Accumulator;

        public ushort Envelope_Accumulator;

        /// <summary>
        /// Last tone offset from the sample, kept while the sample is off.
        /// </summary>
        public ushort Addition_To_Ton;

        /// <summary>
        /// Current slide offset added to the tone until Ton_Slide_Direction says the end point is
        /// reached.
        /// </summary>
        public int Current_Ton_Sliding;

        public int Ton_Slide_Step;

        /// <summary>
        /// Glide step from command 238, turned into a signed Ton_Slide_Step when the row ends.
        /// </summary>
        public byte Ton_Slide_Step1;

        /// <summary>
        /// 0 slides without end, 1 stops once Current_Ton_Sliding reaches zero from below, 2 stops
        /// once it drops below zero.
        /// </summary>
        public int Ton_Slide_Direction;

        public byte Note;

        public byte Previous_Note;

        /// <summary>
        /// Set by skip and note commands and decremented per row; the channel's commands are read
        /// when it goes below zero.
        /// </summary>
        public int Note_Skip_Counter;

        public byte Amplitude;

        public ushort Ton;
    }

    internal class FileFTC
    {
        /// <summary>
        /// Reads commands for one channel until a rest (48), a skip (64..95) or a note (96..203)
        /// ends the row. slideMode records the slide command seen in the row: the default 2 makes a
        /// note or rest clear the slide and its step; 1, after 237, keeps the step so the slide
        /// carries on; 0, after 238, keeps everything and turns the row into a glide from
        /// Previous_Note, worked out after the loop.
        /// </summary>
        private void FTC_PatternInterpreter(ref FTC_Channel_Parameters chan)
        {
            ushort slideMode = 2;
            for (;;)
            {
                var command = buffer[chan.Address_In_Pattern];
                chan.Address_In_Pattern += 1;
                if (command <= 31)
                {
                    // Commands 0..31 pick a sample from the table of words at samples_ptr; the
                    // first byte at that address is skipped, then loop position and length are
                    // read.
                    chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + command * 2);
                    chan.SamplePointer += 1;
                    chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
                    chan.Sample_Length = (byte)(buffer[chan.SamplePointer++] + 1);
                }
                else if (command <= 47)
                {
                    chan.Volume = (byte)(command - 32);
                }
                else if (command == 48)
                {
                    chan.Sample_Enabled = false;
                    chan.Position_In_Sample = 0;
                    chan.Sample_Noise_Accumulator = 0;
                    chan.Volume_Slide = 0;
                    chan.Noise_Accumulator = 0;
                    chan.Note_Accumulator = 0;
                    chan.Position_In_Ornament = 0;
                    chan.Ton_Accumulator = 0;
                    chan.Envelope_Accumulator = 0;
                    if (slideMode > 0)
                    {
                        chan.Current_Ton_Sliding = 0;
                        chan.Ton_Slide_Direction = 0;
                    }
                    if (slideMode > 1)
                    {
                        chan.Ton_Slide_Step = 0;
                    }
                    chan.Note_Skip_Counter = 0;
                    break;
                }
                else if (command <= 62)
                {
                    // Commands 49..62 put 1..14 into frame byte 13, which read resets to 255 every
                    // tick, and read a two-byte envelope base.
                    regz[13] = (byte)(command - 48);
                    chan.Envelope_Enabled = true;
                    chan.Envelope = BitConverter.ToUInt16(buffer, chan.Address_In_Pattern);
                    chan.Address_In_Pattern += 2;
                }
                else if (command == 63)
                {
                    chan.Envelope_Enabled = false;
                }
                else
                {
                    if (command <= 95)
                    {
                        // Waits command - 64 rows; e.g. 66 leaves the counter at 2, so two rows
                        // pass and the third is read.
                        chan.Note_Skip_Counter = (byte)(command - 64);
                        slideMode = 1;
                        break;
                    }
                    if (command <= 203)
                    {
                        command -= 96;
                        chan.Previous_Note = chan.Note;
                        // Note is the command minus 96 plus the position's signed Transposition;
                        // e.g. command 120 with transposition -12 gives 12.
                        chan.Note = (byte)(Transposition + command);
                        chan.Sample_Enabled = true;
                        chan.Position_In_Sample = 0;
                        chan.Sample_Noise_Accumulator = 0;
                        chan.Volume_Slide = 0;
                        chan.Noise_Accumulator = 0;
                        chan.Note_Accumulator = 0;
                        chan.Position_In_Ornament = 0;
                        chan.Ton_Accumulator = 0;
                        chan.Envelope_Accumulator = 0;
                        if (slideMode > 0)
                        {
                            chan.Current_Ton_Sliding = 0;
                            chan.Ton_Slide_Direction = 0;
                        }
                        if (slideMode > 1)
                        {
                            chan.Ton_Slide_Step = 0;
                        }
                        chan.Note_Skip_Counter = 0;
                        break;
                    }
                    if (command <= 236)
                    {
                        command -= 204;
                        // Commands 204..236 pick ornament 0..32; this restarts the ornament but
                        // leaves the sample running.
                        chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + command * 2);
                        chan.OrnamentPointer += 1;
                        chan.Loop_Ornament_Position = buffer[chan.OrnamentPointer++];
                        chan.Ornament_Length = (byte)(buffer[chan.OrnamentPointer++] + 1);
                        chan.Position_In_Ornament = 0;
                        chan.Noise_Accumulator = 0;
                        chan.Note_Accumulator = 0;
                    }
                    else if (command == 237)
                    {
                        slideMode = 1;
                        chan.Ton_Slide_Step = BitConverter.ToUInt16(buffer, chan.Address_In_Pattern);
                        chan.Address_In_Pattern += 2;
                    }
                    else if (command == 238)
                    {
                        slideMode = 0;
                        chan.Ton_Slide_Step1 = buffer[chan.Address_In_Pattern++];
                    }
                    else if (command == 239)
                    {
                        chan.Noise = buffer[chan.Address_In_Pattern++];
                    }
                    else
                    {
                        // Commands 240..255 read a new global delay, which read loads into
                        // DelayCounter after this row.
                        delay = buffer[chan.Address_In_Pattern++];
                    }
                }
            }
            if (slideMode == 0)
            {
                // Difference between the two notes' table values; e.g. from note 12 (1916) to note
                // 24 (958) it is 958, so the step is negated and direction 2 starts the tone near
                // the old note's value and lowers the offset each tick until it drops below zero.
                chan.Current_Ton_Sliding = ST_Table[chan.Previous_Note] - ST_Table[chan.Note];
                if (chan.Current_Ton_Sliding < 0)
                {
                    chan.Ton_Slide_Step = chan.Ton_Slide_Step1;
                    chan.Ton_Slide_Direction = 1;
                    return;
                }
                chan.Ton_Slide_Step = -chan.Ton_Slide_Step1;
                chan.Ton_Slide_Direction = 2;
            }
        }

        /// <summary>
        /// Advances the channel's ornament and, if enabled, its sample by one step, applies volume,
        /// envelope and slide, and sets Ton and Amplitude. Mixer flags worth 8 and 64 are ORed into
        /// TempMixer, then it is shifted right once per channel, so after A, B and C the 8 flags
        /// sit in bits 0..2 and the 64 flags in bits 3..5.
        /// </summary>
        private void FTC_GetRegisters(ref FTC_Channel_Parameters chan, ref byte TempMixer)
        {
            // Restarts the ornament if its step would lie past the end of the file.
            if (chan.OrnamentPointer + chan.Position_In_Ornament * 2 + 1 >= flength)
            {
                chan.Position_In_Ornament = 0;
            }
            // Ornament steps are a flag and noise byte, then a note offset; bit 6 keeps the note
            // sum in Note_Accumulator and bit 7 keeps the noise sum in Noise_Accumulator.
            var noteOffset = chan.Note_Accumulator;
            noteOffset += buffer[chan.OrnamentPointer + chan.Position_In_Ornament * 2 + 1];
            var value = buffer[chan.OrnamentPointer + chan.Position_In_Ornament * 2];
            if ((value & 64) != 0)
            {
                chan.Note_Accumulator = noteOffset;
            }
            var noise = (byte)(chan.Noise_Accumulator + value);
            if ((sbyte)value < 0)
            {
                chan.Noise_Accumulator = noise;
            }
            if (++chan.Position_In_Ornament == chan.Ornament_Length)
            {
                chan.Position_In_Ornament = chan.Loop_Ornament_Position;
            }
            if (chan.Sample_Enabled)
            {
                // Sample steps are five bytes: noise with flags, a two-byte tone offset whose high
                // byte also carries flags, a volume byte with slide and envelope flags, and a
                // signed envelope offset.
                value = buffer[chan.SamplePointer + chan.Position_In_Sample * 5];
                var sampleValue = (byte)(chan.Sample_Noise_Accumulator + value);
                if ((sbyte)value < 0)
                {
                    chan.Sample_Noise_Accumulator = sampleValue;
                }
                // Bit 6 clear writes the combined sample, channel and ornament noise, masked to
                // five bits, to frame byte 6; bit 6 set raises the 64 mixer flag instead.
                if ((value & 64) == 0)
                {
                    regz[6] = (byte)((sampleValue + chan.Noise + noise) & 31);
                }
                else
                {
                    TempMixer |= 64;
                }
                var offset = (ushort)(chan.Ton_Accumulator + BitConverter.ToUInt16(buffer, chan.SamplePointer + chan.Position_In_Sample * 5 + 1));
                value = buffer[chan.SamplePointer + chan.Position_In_Sample * 5 + 2];
                if ((sbyte)value < 0)
                {
                    chan.Ton_Accumulator = offset;
                }
                chan.Addition_To_Ton = offset;
                if ((value & 64) != 0)
                {
                    TempMixer |= 8;
                }
                value = buffer[chan.SamplePointer + chan.Position_In_Sample * 5 + 3];
                // Bit 5 moves the volume slide each tick, down when bit 4 is also set, within
                // -15..15.
                if ((value & 32) != 0)
                {
                    if ((value & 16) != 0)
                    {
                        if (--chan.Volume_Slide < -15)
                        {
                            chan.Volume_Slide = -15;
                        }
                    }
                    else if (++chan.Volume_Slide > 15)
                    {
                        chan.Volume_Slide = 15;
                    }
                }
                // Step volume plus slide, clamped to 0..15; a sum below zero shows up as a
                // negative sbyte.
                sampleValue = (byte)(chan.Volume_Slide + (value & 15));
                if ((sbyte)sampleValue < 0)
                {
                    sampleValue = 0;
                }
                else if (sampleValue > 15)
                {
                    sampleValue = 15;
                }
                // Volume*17, plus one above 7, over 256: Volume 15 gives 256/256 and leaves the
                // step volume unchanged, while Volume 8 with step volume 10 gives 1370/256,
                // rounded to 5.
                chan.Amplitude =
                    (byte)
                        Math.Round(
                            (chan.Volume * 17 +
                             (chan.Volume > 7 ? 1 : 0)) * sampleValue / 256.0);
                // Bit 7 of the volume byte keeps the envelope offset; bit 6 with Envelope_Enabled
                // writes Envelope minus that offset to frame bytes 11 and 12 and adds 16 to the
                // amplitude.
                offset = (ushort)(chan.Envelope_Accumulator + (sbyte)buffer[chan.SamplePointer + chan.Position_In_Sample * 5 + 4]);
                if ((sbyte)value < 0)
                {
                    chan.Envelope_Accumulator = offset;
                }
                if ((value & 64) != 0 && chan.Envelope_Enabled)
                {
                    var envelope = (ushort)(chan.Envelope - offset);
                    regz[11] = (byte)envelope;
                    regz[12] = (byte)(envelope >> 8);
                    chan.Amplitude |= 16;
                }
                if (++chan.Position_In_Sample == chan.Sample_Length)
                {
                    chan.Position_In_Sample = chan.Loop_Sample_Position;
                }
            }
            else
            {
                chan.Amplitude = 0;
                // Both mixer flags, 8 and 64, for a channel without a sample.
                TempMixer |= 72;
            }
            // The ornament's note offset is added, then the note is clamped to the last ST_Table
            // entry.
            var note = (byte)(chan.Note + noteOffset);
            if (note > 95)
            {
                note = 95;
            }
            chan.Ton = (ushort)(ST_Table[note] + chan.Addition_To_Ton);
            // The slide step is added each tick; once the direction's end point is passed the
            // slide stops and this tick uses the plain tone.
            chan.Current_Ton_Sliding += chan.Ton_Slide_Step;
            if ((chan.Ton_Slide_Direction == 1 && chan.Current_Ton_Sliding >= 0) ||
                (chan.Ton_Slide_Direction == 2 && chan.Current_Ton_Sliding < 0))
            {
                chan.Current_Ton_Sliding = 0;
                chan.Ton_Slide_Step = 0;
            }
            else
            {
                chan.Ton = (ushort)(chan.Ton + chan.Current_Ton_Sliding);
            }
            TempMixer >>= 1;
        }

        /// <summary>
        /// Returns false with minfo.error_string set if the file can't be read, lacks the header
        /// text, or its data leads outside the buffer; on success output holds minfo.frameCount
        /// frames of 16 bytes, followed by zeroed spare space.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
        {
            var Channel_A = new FTC_Channel_Parameters();
            var Channel_B = new FTC_Channel_Parameters();
            var Channel_C = new FTC_Channel_Parameters();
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
            minfo.loopFrame = 0;
            var encoding = Encoding.Default;
            // Needs at least the 212 bytes before the position list and the text Module: at the
            // start.
            if ((flength < 212) || (encoding.GetString(buffer, 0, 7) != "Module:"))
            {
                minfo.error_string = "Wrong FTC file structure!";
                return false;
            }
            // The 43 bytes after the header text form the title; control characters are removed,
            // spaces trimmed at both ends and runs of spaces collapsed.
            minfo.Title = encoding.GetString(buffer, 7, 43);
            var regex = new Regex("[\\0-\\30]+");
            minfo.Title = regex.Replace(minfo.Title, "");
            regex = new Regex(" *$");
            minfo.Title = regex.Replace(minfo.Title, "");
            regex = new Regex("^ *");
            minfo.Title = regex.Replace(minfo.Title, "");
            regex = new Regex(" {2,}");
            minfo.Title = regex.Replace(minfo.Title, " ");
            output = new byte[4096];
            DelayCounter = 1;
            CurrentPosition = -1;
            var frame = 0;
            // Fixed header fields: row delay at 69, loop position at 70 and the pattern table
            // address at 75; the sample table at 82 holds 32 words and the ornament table at 146
            // holds 33, which ends where the position list starts at 212.
            delay = buffer[69];
            var loopPosition = buffer[70];
            patterns_ptr = BitConverter.ToUInt16(buffer, 75);
            samples_ptr = 82;
            ornaments_ptr = 146;
            // Position entries are two bytes, a pattern number then a signed transposition;
            // pattern 255 ends the list.
            var positions_ptr = 212;
            // Only the first word of each table is checked here; reads past the end later are
            // caught below.
            if ((patterns_ptr >= flength) ||
                (BitConverter.ToUInt16(buffer, samples_ptr) >= flength) ||
                (BitConverter.ToUInt16(buffer, ornaments_ptr) >= flength) ||
                (BitConverter.ToUInt16(buffer, positions_ptr) >= flength))
            {
                minfo.error_string = "Wrong FTC file structure!";
                return false;
            }
            try
            {
                // Every channel starts at full volume with sample 0 and ornament 0, so a note
                // played before any selection still has data.
                Channel_A.Volume = 15;
                Channel_B.Volume = 15;
                Channel_C.Volume = 15;
                Channel_A.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr);
                Channel_A.SamplePointer += 1;
                Channel_A.Loop_Sample_Position = buffer[Channel_A.SamplePointer++];
                Channel_A.Sample_Length = (byte)(buffer[Channel_A.SamplePointer++] + 1);
                Channel_B.SamplePointer = Channel_A.SamplePointer;
                Channel_B.Loop_Sample_Position = Channel_A.Loop_Sample_Position;
                Channel_B.Sample_Length = Channel_A.Sample_Length;
                Channel_C.SamplePointer = Channel_A.SamplePointer;
                Channel_C.Loop_Sample_Position = Channel_A.Loop_Sample_Position;
                Channel_C.Sample_Length = Channel_A.Sample_Length;
                Channel_A.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr);
                Channel_A.OrnamentPointer += 1;
                Channel_A.Loop_Ornament_Position = buffer[Channel_A.OrnamentPointer++];
                Channel_A.Ornament_Length = (byte)(buffer[Channel_A.OrnamentPointer++] + 1);
                Channel_B.OrnamentPointer = Channel_A.OrnamentPointer;
                Channel_B.Loop_Ornament_Position = Channel_A.Loop_Ornament_Position;
                Channel_B.Ornament_Length = Channel_A.Ornament_Length;
                Channel_C.OrnamentPointer = Channel_A.OrnamentPointer;
                Channel_C.Loop_Ornament_Position = Channel_A.Loop_Ornament_Position;
                Channel_C.Ornament_Length = Channel_A.Ornament_Length;
                for (;;)
                {
                    // 255 leaves frame byte 13 marked unchanged unless an envelope command writes
                    // it this tick.
                    regz[13] = 255;
                    if (--DelayCounter == 0)
                    {
                        position += 1;
                        if (--Channel_A.Note_Skip_Counter < 0)
                        {
                            // A new position loads on the first row, after 64 rows, or when
                            // channel A's next byte is 255; B and C switch along with A.
                            if ((CurrentPosition == -1) || (position > 63) ||
                                (buffer[Channel_A.Address_In_Pattern] == 255))
                            {
                                CurrentPosition += 1;
                                position = 0;
                                pattern = buffer[positions_ptr + CurrentPosition * 2];
                                if (pattern == 255)
                                {
                                    break;
                                }
                                // Records the first frame of the loop position.
                                if (CurrentPosition == loopPosition)
                                {
                                    minfo.loopFrame = frame;
                                }
                                Transposition = (sbyte)buffer[positions_ptr + CurrentPosition * 2 + 1];
                                // Pattern numbers index the table directly, six bytes each for
                                // channels A, B and C.
                                Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6);
                                Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 2);
                                Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 4);
                            }
                            FTC_PatternInterpreter(ref Channel_A);
                        }
                        if (--Channel_B.Note_Skip_Counter < 0)
                        {
                            FTC_PatternInterpreter(ref Channel_B);
                        }
                        if (--Channel_C.Note_Skip_Counter < 0)
                        {
                            FTC_PatternInterpreter(ref Channel_C);
                        }
                        // Reloaded after the interpreters so a delay command already sets this
                        // row's length.
                        DelayCounter = delay;
                    }
                    // Frame values are built after any row commands, so new notes sound in this
                    // frame.
                    byte TempMixer = 0;
                    FTC_GetRegisters(ref Channel_A, ref TempMixer);
                    FTC_GetRegisters(ref Channel_B, ref TempMixer);
                    FTC_GetRegisters(ref Channel_C, ref TempMixer);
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
                    // Output grows by 4096 bytes every 256 frames.
                    regz.CopyTo(output, frame * 16);
                    if (++frame * 16 % 4096 == 0)
                    {
                        Array.Resize(ref output, frame * 16 + 4096);
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                buffer = null;
                minfo.error_string = "Wrong FTC file structure!";
                return false;
            }
            catch (ArgumentException)
            {
                // BitConverter.ToUInt16 reports an offset at or near the end of the array with
                // ArgumentException types, so these count as a bad structure too.
                buffer = null;
                minfo.error_string = "Wrong FTC file structure!";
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

        /// <summary>
        /// The whole module file while read runs; set to null when the frame loop ends.
        /// </summary>
        private static byte[] buffer;

        /// <summary>
        /// Ticks left in the current row; starts at 1 so the first tick reads a row.
        /// </summary>
        private static byte DelayCounter;

        /// <summary>
        /// Ticks per row, from header byte 69 and changed by commands 240..255.
        /// </summary>
        private static byte delay;

        /// <summary>
        /// Row within the pattern, stored in frame byte 15; a count above 63 forces the next
        /// position.
        /// </summary>
        private static byte position;

        /// <summary>
        /// Pattern number from the position list, stored in frame byte 14; 255 ends the song.
        /// </summary>
        private static byte pattern;

        private static ushort patterns_ptr;

        private static ushort ornaments_ptr;

        private static ushort samples_ptr;

        /// <summary>
        /// Signed transposition of the current position, added to every note command.
        /// </summary>
        private static sbyte Transposition;

        private static int flength;

        /// <summary>
        /// Index into the position list; -1 until the first row.
        /// </summary>
        private static int CurrentPosition;

        /// <summary>
        /// The 16-byte frame being built; the per-channel methods write bytes 6, 11, 12 and 13, and
        /// read writes the rest.
        /// </summary>
        private static byte[] regz = null;

        /// <summary>
        /// 96 entries for notes 0..95; FTC_GetRegisters clamps notes to 95, while glides index it
        /// with the note numbers as stored.
        /// </summary>
        private static ushort[] ST_Table =
        {
            3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016, 1916, 1800, 1712, 1600, 1516, 1428,
            1348, 1272, 1200, 1136, 1068, 1008, 958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504, 479, 450,
            428, 400, 379, 357, 337, 318, 300, 284, 267, 252, 239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126,
            119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63, 59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31, 29, 28,
            26, 25, 23, 22, 21, 19, 18, 17, 16, 15
        };
    }
}
