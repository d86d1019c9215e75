/*
 * Converts a PT1 song into a flat array of 16-byte register frames in the same layout and growth
 * scheme as FilePSM. read checks the fixed-layout header and then runs a frame loop. On row ticks,
 * channel A's pattern, which also drives position changes, then B and C are read by
 * PT1_PatternInterpreter. Every frame, PT1_GetRegisters computes each channel's period, amplitude
 * and mixer bits from its current sample row. Out-of-range reads during the loop are caught and
 * reported as a wrong file. The buffer, pointers and song state live in shared static fields.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

/**
 * Parser for PT1 files.
 */
namespace AYPlayer {
    /// <summary>
    /// Per-channel state for the PT1 interpreter.
    /// </summary>
    struct PT1_Channel_Parameters {
        /// <summary>
        /// SamplePointer points past the sample's 2-byte header, at its 3-byte rows.
        /// OrnamentPointer points at signed note offsets that are indexed by the same step as the
        /// sample.
        /// </summary>
        public UInt16 Address_In_Pattern, SamplePointer, OrnamentPointer;
        /// <summary>
        /// Position_In_Sample is the shared sample and ornament step. It wraps to
        /// Loop_Sample_Position when it reaches Sample_Length.
        /// </summary>
        public Byte Note, Volume, Position_In_Sample, Sample_Length, Loop_Sample_Position;
        public Byte Number_Of_Notes_To_Skip;
        /// <summary>
        /// The number of rows left before this channel reads its pattern again.
        /// </summary>
        public Int32 Note_Skip_Counter;
        public bool Enabled, Ornament_Enabled, Envelope_Enabled;
        public Byte Amplitude;
        public UInt16 Ton;
    }

    internal class FilePT1 {
        private static Byte[] buffer;
        static Byte[] regz = null;
        private static UInt16 patterns_ptr, ornaments_ptr, samples_ptr, positions_ptr;
        private static Byte delay, positions, loop, pattern, position, DelayCounter;
        private static Int32 flength, CurrentPosition;
        /// <summary>
        /// Period value for notes 0..0x5F, falling as the note rises.
        /// </summary>
        private static UInt16[] PT2_Table =
        {
        0xEF8, 0xE10, 0xD60, 0xC80, 0xBD8, 0xB28, 0xA88, 0x9F0, 0x960, 0x8E0, 0x858, 0x7E0,
        0x77C, 0x708, 0x6B0, 0x640, 0x5EC, 0x594, 0x544, 0x4F8, 0x4B0, 0x470, 0x42C, 0x3FD,
        0x3BE, 0x384, 0x358, 0x320, 0x2F6, 0x2CA, 0x2A2, 0x27C, 0x258, 0x238, 0x216, 0x1F8,
        0x1DF, 0x1C2, 0x1AC, 0x190, 0x17B, 0x165, 0x151, 0x13E, 0x12C, 0x11C, 0x10A, 0x0FC,
        0x0EF, 0x0E1, 0x0D6, 0x0C8, 0x0BD, 0x0B2, 0x0A8, 0x09F, 0x096, 0x08E, 0x085, 0x07E,
        0x077, 0x070, 0x06B, 0x064, 0x05E, 0x059, 0x054, 0x04F, 0x04B, 0x047, 0x042, 0x03F,
        0x03B, 0x038, 0x035, 0x032, 0x02F, 0x02C, 0x02A, 0x027, 0x025, 0x023, 0x021, 0x01F,
        0x01D, 0x01C, 0x01A, 0x019, 0x017, 0x016, 0x015, 0x013, 0x012, 0x011, 0x010, 0x00F
    };

        /// <summary>
        /// Reads commands for one channel until a note, a channel-off or an empty-row byte, or
        /// until 99 bytes have been read. Unlike PSM, notes here are absolute, and delay commands
        /// change the global row length.
        /// </summary>
        private void PT1_PatternInterpreter(ref PT1_Channel_Parameters chan) {
            int i = 0;
            while ((++i) < 100) {
                Byte b = buffer[chan.Address_In_Pattern++];
                if (b <= 0x5F) {
                    // Notes 0x00..0x5F are absolute pitches. A note turns the channel on and
                    // restarts the sample, and with it the ornament, at step 0.
                    chan.Note = b;
                    chan.Enabled = true;
                    chan.Position_In_Sample = 0;
                    break;
                } else if ((b >= 0x60) && (b <= 0x6f)) {
                    // Samples 0..15 come from the word table at offset 3. The first two bytes of a
                    // sample are its length and loop step, and the pointer moves past them.
                    b -= 0x60;
                    chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + b * 2);
                    chan.Sample_Length = buffer[chan.SamplePointer++];
                    chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
                } else if ((b >= 0x70) && (b <= 0x7f)) {
                    b -= 0x70;
                    // Ornament 0 turns ornaments off. Ornaments 1..15 come from the word table at
                    // offset 35.
                    if (b == 0) {
                        chan.Ornament_Enabled = false;
                    } else {
                        chan.OrnamentPointer = BitConverter.ToUInt16(buffer, (UInt16)(ornaments_ptr + b * 2));
                        chan.Ornament_Enabled = true;
                    }
                } else if (b == 0x80) {
                    // Mutes the channel until the next note and ends the row.
                    chan.Enabled = false;
                    break;
                } else if (b == 0x81) {
                    chan.Envelope_Enabled = false;
                } else if ((b >= 0x82) && (b <= 0x8f)) {
                    // Commands 0x82..0x8f write shapes 1..14 into byte 13 and take the next two
                    // bytes as the low and high envelope period.
                    chan.Envelope_Enabled = true;
                    regz[13] = (Byte)(b - 0x81);
                    regz[11] = buffer[chan.Address_In_Pattern++];
                    regz[12] = buffer[chan.Address_In_Pattern++];
                } else if (b == 0x90) {
                    break;
                } else if ((b >= 0x91) && (b <= 0xa0)) {
                    // Commands 0x91..0xa0 set a 0..15 frames-per-row value shared by all channels.
                    // read uses it when it next reloads DelayCounter.
                    delay = (Byte)(b - 0x91);
                } else if ((b >= 0xa1) && (b <= 0xb0)) {
                    chan.Volume = (Byte)(b - 0xa1);
                } else {
                    // Bytes 0xb1..0xff set a skip of 0..78 rows between reads for this channel.
                    chan.Number_Of_Notes_To_Skip = (Byte)(b - 0xb1);
                }
            }
            chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
        }

        /// <summary>
        /// Computes one channel's registers from its current sample row and advances the step.
        /// Mixer bits end up in the same positions as in FilePSM: tone bits 0..2 and noise bits
        /// 3..5 for A, B, C.
        /// </summary>
        private void PT1_GetRegisters(ref PT1_Channel_Parameters chan, ref Byte TempMixer) {
            Byte i;
            Int32 n;

            if (chan.Enabled) {
                n = chan.Note;
                if (chan.Ornament_Enabled) {
                    // The ornament byte is signed, and the sum is clamped to the 0..0x5F table
                    // range.
                    n += (SByte)buffer[chan.OrnamentPointer + chan.Position_In_Sample];
                }
                if (n < 0) {
                    n = 0;
                } else if (n > 0x5F) {
                    n = 0x5F;
                }
                i = buffer[chan.SamplePointer + chan.Position_In_Sample * 3];
                // The high nibble of sample byte 0 and byte 2 form a 12-bit pitch deviation. Bit 5
                // of byte 1 makes it positive, and otherwise it is subtracted.
                chan.Ton = (UInt16)((i << 4 & 0xF00)
                        + buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 2]);
                // Scales the sample nibble by volume/15. Volume 15 gives 256, so the nibble passes
                // through unchanged. Volume 8 with nibble 15 gives 137*15/256=8, and volume 0
                // gives 0.
                chan.Amplitude = (Byte)((chan.Volume * 17 + (chan.Volume > 7 ? 1 : 0)) * (i & 0xF) / 256);
                i = buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 1];
                if ((i & 0x20) == 0) {
                    chan.Ton = (UInt16)(-chan.Ton);
                }
                // Note 0x2e adds one more to its period: 0x10A becomes 0x10B.
                chan.Ton = (UInt16)(chan.Ton + PT2_Table[n] + (n == 0x2e ? 1 : 0));
                if (chan.Envelope_Enabled) {
                    chan.Amplitude |= 0x10;
                }
                // Bit 7 of byte 1 sets the noise mixer bit. Otherwise its low 5 bits become the
                // shared noise period, which the last channel in the A, B, C order to write it
                // sets. Bit 6 sets the tone mixer bit.
                if ((SByte)i < 0) {
                    TempMixer |= 0x40;
                } else {
                    regz[6] = (byte)(i & 0x1f);
                }
                if ((i & 0x40) != 0) {
                    TempMixer |= 0x08;
                }
                // When the step reaches the sample length, it jumps to the loop step, so the
                // sample and ornament repeat from there.
                chan.Position_In_Sample++;
                if (chan.Position_In_Sample == chan.Sample_Length) {
                    chan.Position_In_Sample = chan.Loop_Sample_Position;
                }
            } else {
                // A disabled channel keeps its previous Ton and sets no mixer bits, and only its
                // amplitude goes to 0.
                chan.Amplitude = 0;
            }
            TempMixer >>= 1;
        }

        /// <summary>
        /// Returns false with minfo.error_string set for I/O errors, files shorter than 100 bytes,
        /// sample or ornament pointers beyond the padded buffer, or out-of-range reads while
        /// playing.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo) {
            PT1_Channel_Parameters ChanA = new PT1_Channel_Parameters(),
                ChanB = new PT1_Channel_Parameters(),
                ChanC = new PT1_Channel_Parameters();
            regz = new Byte[16];
            minfo.clear();

            try {
                flength = (int)br.BaseStream.Length;
                // 100 spare bytes let slightly out-of-range reads land inside the array.
                buffer = new byte[flength + 100];
                br.Read(buffer, 0, flength);
                br.Close();
            } catch (IOException) {
                minfo.error_string = "I/O Error!";
                return false;
            }

            System.Text.Encoding enc = System.Text.Encoding.Default;

            // Allocate memory for output file
            output = new Byte[4096];
            DelayCounter = 1;
            CurrentPosition = -1;
            int frame = 0;

            if (flength < 100) {
                minfo.error_string = "Wrong PT1 file!";
                return false;
            }

            // The header layout is fixed: delay, position count, loop position, 16 sample words
            // from offset 3, 16 ornament words from offset 35, the pattern pointer at 67, a
            // 30-byte title at 69 and one pattern byte per position from 99.
            delay = buffer[0];
            positions = buffer[1];
            loop = buffer[2];
            samples_ptr = 3;
            ornaments_ptr = 35;
            patterns_ptr = BitConverter.ToUInt16(buffer, 67);
            minfo.Title = enc.GetString(buffer, 69, 30);
            positions_ptr = 99;

            int i;
            // The 32 words checked cover both the sample table and the ornament table.
            for (i = 0; i < 32; i++) {
                if (BitConverter.ToUInt16(buffer, samples_ptr + i * 2) >= flength + 100) {
                    minfo.error_string = "Wrong PT1 file!";
                    return false;
                }
            }

            // Removes runs of control bytes in the pattern's range, trims the spaces at each end
            // and collapses runs of spaces into a single space.
            Regex rgx = new Regex(@"[\0-\30]+");
            minfo.Title = rgx.Replace(minfo.Title, "");
            rgx = new Regex(@" *$");
            minfo.Title = rgx.Replace(minfo.Title, "");
            rgx = new Regex(@"^ *");
            minfo.Title = rgx.Replace(minfo.Title, "");
            rgx = new Regex(@" {2,}");
            minfo.Title = rgx.Replace(minfo.Title, " ");
            // Every channel starts at full volume.
            ChanA.OrnamentPointer = ornaments_ptr;
            ChanA.Volume = 15;
            ChanB.OrnamentPointer = ChanA.OrnamentPointer;
            ChanB.Volume = 15;
            ChanC.OrnamentPointer = ChanA.OrnamentPointer;
            ChanC.Volume = 15;
            minfo.loopFrame = 0;

            try {
                while (true) {
                    regz[13] = 0xFF;
                    DelayCounter -= 1;
                    if (DelayCounter == 0) {
                        position += 1;

                        //  Read patterns from file
                        ChanA.Note_Skip_Counter -= 1;
                        // Channel A decides when the position changes: on the first row, or when
                        // its next pattern byte is 255 at a row where it reads again. Reaching the
                        // position count ends the song.
                        if (ChanA.Note_Skip_Counter < 0) {
                            if ((CurrentPosition == -1) || (buffer[ChanA.Address_In_Pattern]
                                == 255)) {
                                CurrentPosition += 1;
                                position = 0;
                                if (CurrentPosition == positions) {
                                    break;
                                }
                                if (CurrentPosition == loop) {
                                    minfo.loopFrame = frame;
                                }
                                pattern = buffer[positions_ptr + CurrentPosition];
                                // Each pattern header is three words, the offsets for A, B and C,
                                // 6 bytes per pattern.
                                ChanA.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6);
                                ChanB.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 2);
                                ChanC.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 4);
                            }
                            PT1_PatternInterpreter(ref ChanA);
                        }
                        ChanB.Note_Skip_Counter -= 1;
                        if (ChanB.Note_Skip_Counter < 0) {
                            PT1_PatternInterpreter(ref ChanB);
                        }
                        ChanC.Note_Skip_Counter -= 1;
                        if (ChanC.Note_Skip_Counter < 0) {
                            PT1_PatternInterpreter(ref ChanC);
                        }
                        // Reloads from delay, which a 0x91..0xa0 command read in this row may just
                        // have changed.
                        DelayCounter = delay;
                    }
                    Byte TempMixer = 0;
                    PT1_GetRegisters(ref ChanA, ref TempMixer);
                    PT1_GetRegisters(ref ChanB, ref TempMixer);
                    PT1_GetRegisters(ref ChanC, ref TempMixer);

                    // Send the gotten register data to the output array
                    regz[0] = (Byte)ChanA.Ton;
                    regz[1] = (Byte)(ChanA.Ton >> 8 & 15);
                    regz[2] = (Byte)ChanB.Ton;
                    regz[3] = (Byte)(ChanB.Ton >> 8 & 15);
                    regz[4] = (Byte)ChanC.Ton;
                    regz[5] = (Byte)(ChanC.Ton >> 8 & 15);
                    regz[7] = TempMixer;
                    regz[8] = ChanA.Amplitude;
                    regz[9] = ChanB.Amplitude;
                    regz[10] = ChanC.Amplitude;
                    regz[14] = pattern;
                    regz[15] = position;
                    regz.CopyTo(output, frame * 16);
                    frame++;
                    // The array grows by 4096 bytes, 256 frames, whenever the current block fills.
                    if ((frame * 16) % 4096 == 0) {
                        Array.Resize(ref output, frame * 16 + 4096);
                    }
                }
            } catch (IndexOutOfRangeException) {
                minfo.error_string = "Wrong PT1 file!";
                return false;
            } catch (ArgumentException) {
                minfo.error_string = "Wrong PT1 file!";
                return false;
            }
            buffer = null;
            minfo.frameCount = frame;
            minfo.frate = 50;
            UInt32 clock = 3546900;
            minfo.chiptype = 0x5941;
            minfo.freq = clock >> 1;
            minfo.filled = true;
            minfo.patterninfo = true;
            return true;
        }
    }
}
