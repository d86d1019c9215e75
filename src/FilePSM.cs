/*
 * Turns a PSM song into a flat byte array of 16-byte register frames, one frame per tick at 50
 * frames a second. read loads the whole file into the shared static buffer, takes the section
 * pointers and title from the header, and then runs a frame loop. On each row tick the loop
 * advances channel C, which also decides when to move to the next position, then channels B and A,
 * through PSM_PatternInterpreter. On every frame it then calls PSM_GetRegisters for A, B and C in
 * that order to apply ornaments, samples and the mixer bits. The buffer, pointers, song state and
 * the frame being built live in static fields shared by all instances.
 */
using System;
using System.IO;

/**
 * Parser for PSM files.
 */
namespace AYPlayer {
    /// <summary>
    /// Per-channel state for the PSM interpreter. Bit 7 of SmpTick marks a stopped sample.
    /// </summary>
    struct PSM_Channel_Parameters {
        /// <summary>
        /// Address_In_Pattern is the read offset into buffer. RetAddress and RetCnt drive the 0xf9
        /// repeat command. DivShift is a pitch offset that sample rows add to on every frame and
        /// that each new note resets to zero.
        /// </summary>
        public UInt16 Address_In_Pattern, RetAddress, DivShift;
        /// <summary>
        /// In OrnTick the low 5 bits are the ornament step, bit 5 means the ornament has ended and
        /// no longer transposes, bit 6 means the envelope is on, and command 0xa0 also sets bit 7.
        /// In SmpTick the low 5 bits are the sample step. Orn values of 0x20 and above use no
        /// ornament table.
        /// </summary>
        public Byte RetCnt, Note, Vol, SmpTick, LoopCnt, OrnTick, Orn, EnvType, EnvDiv, Samp, Skip_Notes;
        /// <summary>
        /// VolCnt is a 0..15 volume that sample loops can ramp, and 15 leaves sample amplitudes as
        /// they are. Note_Skip_Counter is the number of rows left before this channel reads its
        /// pattern again.
        /// </summary>
        public Int32 VolCnt, Note_Skip_Counter;
        /// <summary>
        /// Amplitude and Ton hold the results PSM_GetRegisters computes for the current frame.
        /// </summary>
        public Byte Amplitude;
        public UInt16 Ton;
    }

    internal class FilePSM {
        /// <summary>
        /// The whole file plus 0x103 spare bytes, so that reads slightly past the end stay inside
        /// the array.
        /// </summary>
        private static Byte[] buffer;
        /// <summary>
        /// The frame being built. The pattern interpreter writes the envelope bytes 11..13,
        /// PSM_GetRegisters writes the noise byte 6, and read fills in the rest before copying the
        /// frame out.
        /// </summary>
        private static Byte[] regz = null;
        /// <summary>
        /// DelayCounter counts the frames left in the current row and is reloaded from delay, which
        /// comes from the pattern header. position and pattern are copied into bytes 15 and 14 of
        /// every frame.
        /// </summary>
        private static Byte DelayCounter,
            delay, position, pattern;
        /// <summary>
        /// CurrentPosition indexes the two-byte entries of the position list and is -1 before the
        /// first row is read.
        /// </summary>
        private static Int32 CurrentPosition, flength;
        /// <summary>
        /// The base note each channel restarts from at a new position: the position's second byte
        /// plus 48.
        /// </summary>
        private static Byte Transposition;
        private static UInt16 ornaments_ptr, samples_ptr, positions_ptr, patterns_ptr;
        /// <summary>
        /// Period value for notes 0..95, falling as the note rises. The note-derived envelope
        /// period also reads this table from index 0x30 onward.
        /// </summary>
        private static UInt16[] PSM_Table =
        {
        3389, 3199, 3019, 2850, 2690, 2539, 2397, 2262, 2135, 2015, 1902, 1795,
        1695, 1599, 1510, 1425, 1345, 1270, 1198, 1131, 1068, 1008, 951, 898,
        847, 800, 755, 712, 673, 635, 599, 566, 534, 504, 476, 449,
        424, 400, 377, 356, 336, 317, 300, 283, 267, 252, 238, 224,
        212, 200, 189, 178, 168, 159, 150, 141, 133, 126, 119, 112,
        106, 100, 94, 89, 84, 79, 75, 71, 67, 63, 59, 56,
        53, 50, 47, 45, 42, 40, 37, 35, 33, 31, 30, 28,
        26, 25, 24, 22, 21, 20, 19, 18, 17, 16, 15, 14
    };

        /// <summary>
        /// Reads pattern bytes for one channel until a row-ending command, updating the channel
        /// state and sometimes the envelope bytes of regz directly. Note bytes are downward steps
        /// from the previous note, not absolute pitches.
        /// </summary>
        private void PSM_PatternInterpreter(ref PSM_Channel_Parameters chan) {
            int count;
            Byte a;
            Byte b;

            // A pending repeat counts down once per row read. When it reaches zero, reading
            // resumes at RetAddress. For example, RetCnt 2 gives one more row from the repeated
            // data, and the next call jumps back.
            if (chan.RetCnt > 0) {
                chan.RetCnt--;
                if (chan.RetCnt == 0) {
                    chan.Address_In_Pattern = chan.RetAddress;
                }
            }
            // Caps a row at 99 command bytes, so that data without a row-ending byte cannot loop
            // forever.
            count = 100;
            while ((--count) > 0) {
                b = buffer[chan.Address_In_Pattern++];
                if (b < 0x60) {
                    // Bit 7 of Note is set at each new position, so the first note there steps
                    // down from Transposition rather than from the previous note.
                    if (chan.Note > 127) {
                        chan.Note = Transposition;
                    }
                    // Subtracting can wrap below zero, so 96 is added back. For example, Note 50
                    // and b 60 give byte 246, which is over 127, and adding 96 gives 86.
                    chan.Note = (byte)(chan.Note - b);
                    if (chan.Note > 127) {
                        chan.Note = (byte)(chan.Note + 96);
                    }
                    // A new note restarts the volume ramp, the sample, the pitch offset and the
                    // sample loop counter.
                    chan.VolCnt = chan.Vol;
                    chan.SmpTick = 0;
                    chan.DivShift = 0;
                    chan.LoopCnt = 1;
                    // This keeps the envelope flag (bit 6) and, only when bit 7 is set, bits 7 and
                    // 5 as well. The ornament step restarts at 0.
                    if ((sbyte)chan.OrnTick < 0) {
                        chan.OrnTick &= 0xe0;
                    } else {
                        chan.OrnTick &= 0xc0;
                    }
                    // The envelope is active with Orn at 0x21 or above, so the envelope is
                    // reprogrammed for this note.
                    if (((chan.OrnTick & 0x40) != 0) && (chan.Orn >= 0x21)) {
                        // Types 0xb1..0xb7 give shapes 8..14 from a stored divider. A divider of
                        // 0xf1 or more puts its low nibble in the high period byte 12, and
                        // anything lower goes into the low byte 11.
                        if (chan.EnvType >= 0xb1) {
                            regz[13] = (byte)(chan.EnvType - 0xb1 + 0x08);
                            if (chan.EnvDiv >= 0xf1) {
                                regz[11] = 0;
                                regz[12] = (byte)(chan.EnvDiv & 0x0F);
                            } else {
                                regz[11] = chan.EnvDiv;
                                regz[12] = 0;
                            }
                            chan.OrnTick |= 0x40;
                        } else {
                            // Types 0xa1..0xb0 take their period from the note. The low 2 bits
                            // pick shape 8, 10, 12 or 14, and bits 2..3 add 0, 12, 24 or 36 to the
                            // note, reduced by up to two steps of 0x30. For example, 0xa6 with
                            // note 40 gives shape 10, then 12+40=52 becomes 4, and
                            // PSM_Table[52]=168.
                            a = (byte)(chan.EnvType - 0xa1);
                            regz[13] = (byte)(((a & 0x03) << 1) + 0x08);
                            a = (byte)((a & 0x0c) * 3 + chan.Note);
                            if (a >= 0x30) {
                                a -= 0x30;
                                if (a >= 0x30) a -= 0x30;
                            }
                            regz[11] = (byte)PSM_Table[0x30 + a];
                            regz[12] = (byte)(PSM_Table[0x30 + a] >> 8);
                        }
                    }
                    break;
                } else if (b == 0x60) {
                    // Stops the current sample, which mutes the channel in PSM_GetRegisters, and
                    // ends the row.
                    chan.SmpTick |= 0x80;
                    break;
                } else if (b <= 0x6F) {
                    // Commands 0x61..0x6f select samples 0..14.
                    chan.Samp = (byte)(b - 0x61);
                } else if (b <= 0x8F) {
                    // Commands 0x70..0x8f select ornaments 0..31 and restart the ornament from
                    // step 0 with all flags clear.
                    chan.Orn = (byte)(b - 0x70);
                    chan.OrnTick = 0;
                } else if (b == 0x90) {
                    // Ends the row without starting a new note.
                    break;
                } else if (b <= 0x9F) {
                    // Commands 0x91..0x9f set the note volume to 1..15, which takes effect at the
                    // next note.
                    chan.Vol = (byte)(b - 0x90);
                } else if (b == 0xa0) {
                    chan.OrnTick = b;
                } else if (b <= 0xb0) {
                    // Commands 0xa1..0xb0 turn on the note-derived envelope, which takes effect at
                    // the next note.
                    chan.Orn = 0x21;
                    chan.EnvType = b;
                    chan.OrnTick |= 0x40;
                } else if (b <= 0xb7) {
                    // Commands 0xb1..0xb7 take a divider byte and program the envelope at once,
                    // with the same rules as on a note.
                    chan.EnvType = b;
                    chan.EnvDiv = buffer[chan.Address_In_Pattern++];
                    regz[13] = (byte)(chan.EnvType - 0xb1 + 0x08);
                    if (chan.EnvDiv >= 0xf1) {
                        regz[12] = (byte)(chan.EnvDiv & 0x0F);
                        regz[11] = 0;
                    } else {
                        regz[11] = chan.EnvDiv;
                        regz[12] = 0;
                    }
                    chan.OrnTick |= 0x40;
                } else if (b <= 0xf8) {
                    // Commands 0xb8..0xf8 let this channel skip 0..64 rows between reads.
                    chan.Skip_Notes = (byte)(b - 0xb8);
                } else if (b == 0xf9) {
                    // The byte after the command goes unused, the next one is the repeat count,
                    // and the row continues after both. The jump target is the little-endian word
                    // that starts at the command byte itself, minus one.
                    chan.RetAddress = (ushort)(chan.Address_In_Pattern + 2);
                    chan.RetCnt = buffer[chan.Address_In_Pattern + 1];
                    chan.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer, chan.Address_In_Pattern - 1) - 1);
                } else if (b <= 0xfb) {
                    // Commands 0xfa and 0xfb set Orn to 0x20 or 0x21, which turns off the ornament
                    // table.
                    chan.Orn = (byte)(b - 0xfa + 0x20);
                } else break;
            }
            // The counter is set on every call, so read calls this channel again after Skip_Notes
            // further rows.
            chan.Note_Skip_Counter = chan.Skip_Notes;
        }

        /// <summary>
        /// Builds one channel's pitch, amplitude and mixer bits for this frame and advances its
        /// ornament and sample steps. TempMixer shifts right after each channel, so after the A, B,
        /// C calls each channel's tone bit sits at 0, 1, 2 and its noise bit at 3, 4, 5.
        /// </summary>
        private void PSM_GetRegisters(ref PSM_Channel_Parameters chan, ref byte TempMixer) {
            byte note;
            byte c;
            byte b;
            byte a;
            UInt16 i;

            note = (byte)(chan.Note & 0x7F);
            a = chan.OrnTick;
            // An ornament pointer equal to the pattern pointer means the song has no ornament
            // table.
            if ((chan.Orn < 0x20) && (ornaments_ptr != patterns_ptr)) {
                UInt16 OrnPtr = BitConverter.ToUInt16(buffer, ornaments_ptr + chan.Orn * 2);
                // Each ornament step adds a row byte to the note only while flags 5 and 6 are both
                // clear, so an ended ornament or an active envelope leaves the pitch alone.
                if ((chan.OrnTick & 0x60) == 0) {
                    note += buffer[OrnPtr + 2 + a];
                }
                // The first byte of an ornament is its last step and the second is its loop byte.
                // Past the end, a loop byte with bit 7 set jumps to the step in its low 5 bits.
                // Otherwise bit 5 marks the ornament as ended.
                b = (byte)((chan.OrnTick & 0x1F) + 1);
                c = buffer[OrnPtr];
                a = buffer[OrnPtr + 1];
                if (b > c) {
                    if ((sbyte)a < 0) {
                        b = a;
                    } else {
                        chan.OrnTick |= 0x20;
                    }
                }
                // Replaces only the low 5 bits of OrnTick with the new step and keeps the flag
                // bits.
                chan.OrnTick = (byte)(((b ^ chan.OrnTick) & 0x1F) ^ chan.OrnTick);
            }

            // A byte above 127 after the ornament add counts as negative, so the note is clamped
            // to the 0..95 range of PSM_Table.
            if ((sbyte)note < 0) {
                note = 0;
            } else if (note > 95) {
                note = 95;
            }
            chan.Ton = PSM_Table[note];
            // Each sample row is 3 bytes after a 2-byte header: flags and volume, then the
            // pitch-delta high bits and noise, then the pitch-delta low byte.
            a = (byte)(chan.SmpTick * 3);
            UInt16 SmpPtr = BitConverter.ToUInt16(buffer, samples_ptr + chan.Samp * 2);
            b = buffer[SmpPtr + 2 + a];
            c = buffer[SmpPtr + 2 + a + 1];
            a = buffer[SmpPtr + 2 + a + 2];
            // An 11-bit delta, sign-extended from bit 2 of c. For example, c=7 and a=0xFF give
            // 0x7FF, which becomes 0xFFFF, or -1.
            i = (UInt16)(((c & 0x07) << 8) + a);
            if (((c & 0x04) != 0)) {
                i = (UInt16)(i | 0xF800);
            }
            // The delta builds up every frame, so a sample can slide the pitch. The result is
            // clamped to 0..4095, and a value that goes negative as a signed 16-bit number becomes
            // 0.
            chan.DivShift = (UInt16)(chan.DivShift + i);
            chan.Ton = (UInt16)(chan.Ton + chan.DivShift);
            if ((Int16)chan.Ton < 0) {
                chan.Ton = 0;
            } else if (chan.Ton >= 4096) {
                chan.Ton = 4095;
            }
            chan.Amplitude = (byte)(b & 0x0F);
            if ((chan.OrnTick & 0x40) != 0) {
                chan.Amplitude |= 0x10;
            }
            // Adding VolCnt-15 as a byte lowers the sample amplitude. For example, nibble 12 with
            // VolCnt 10 gives 12+251=263, which wraps to 7. A result that wraps to 128 or more, or
            // a stopped sample, gives 0.
            chan.Amplitude = (byte)(chan.Amplitude + (byte)(chan.VolCnt - 15));
            if ((sbyte)chan.Amplitude < 0 || (sbyte)chan.SmpTick < 0) {
                chan.Amplitude = 0;
            }
            // Sample bit 4 becomes mixer bit 3 and bit 7 becomes bit 6, and a stopped sample also
            // sets bit 6.
            TempMixer = (byte)(TempMixer | (byte)(b >> 1 & 0x48));

            if ((sbyte)chan.SmpTick < 0) {
                TempMixer |= 0x40;
            }

            // The noise period, the top 5 bits of c, is taken only from audible channels whose
            // noise bit is clear. A later channel in the A, B, C order overwrites an earlier one.
            if ((sbyte)b >= 0 && chan.Amplitude != 0) {
                regz[6] = (byte)(c >> 3);
            }
            // Sample header byte 0 holds the last step in its low 5 bits, a direction in bit 5 and
            // a step size in bits 6..7. Header byte 1 holds the loop step in its low 5 bits and
            // the loop count in its top 3 bits, and a top of 0 means the sample stops at its end.
            a = (byte)((chan.SmpTick & 0x1F) + 1);
            c = buffer[SmpPtr + 0];
            b = buffer[SmpPtr + 1];
            if (a > (c & 0x1f)) {
                if ((b & 0xe0) == 0) {
                    chan.SmpTick |= 0x80;
                } else {
                    a = (byte)(b & 0x1F);
                    // Each completed loop count changes VolCnt by up to 3 up, or 1 to 4 down when
                    // bit 5 is set, clamped to 0..15.
                    if ((--chan.LoopCnt) == 0) {
                        chan.LoopCnt = (byte)(b >> 5);
                        if ((c & 0x20) == 0) {
                            chan.VolCnt = chan.VolCnt + (c >> 6);
                        } else {
                            chan.VolCnt = chan.VolCnt - ((c >> 6) + 1);
                        }
                        if (chan.VolCnt < 0) {
                            chan.VolCnt = 0;
                        } else if (chan.VolCnt >= 0x10) {
                            chan.VolCnt = 0x0F;
                        }
                    }
                }
            }
            // Writes the new step into the low 5 bits and keeps the stop flag.
            chan.SmpTick = (byte)(((a ^ chan.SmpTick) & 0x1F) ^ chan.SmpTick);
            TempMixer >>= 1;
        }

        /// <summary>
        /// Returns false with minfo.error_string set when reading fails or the structure is wrong.
        /// Otherwise output holds minfo.frameCount frames of 16 bytes, possibly with unused space
        /// after them.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo) {
            PSM_Channel_Parameters ChanA = new PSM_Channel_Parameters(),
                ChanB = new PSM_Channel_Parameters(),
                ChanC = new PSM_Channel_Parameters();

            // Envelope bytes can be left over from the last frame of an earlier song, so every
            // call starts with a fresh frame.
            regz = new Byte[16];
            minfo.clear();

            try {
                flength = (int)br.BaseStream.Length;
                // Room past the end: a stopped sample's tick reads up to 0x103 bytes past its start.
                buffer = new Byte[flength + 0x103];
                br.Read(buffer, 0, flength);
                br.Close();
            } catch (IOException) {
                minfo.error_string = "I/O Error!";
                return false;
            }

            // Shorter files cannot hold the four header words.
            if (flength < 10) {
                minfo.error_string = "Wrong PSM file structure!";
                return false;
            }

            //  Read pointers to positions list, samples, ornaments and patterns
            positions_ptr = BitConverter.ToUInt16(buffer, 0);
            samples_ptr = BitConverter.ToUInt16(buffer, 2);
            ornaments_ptr = BitConverter.ToUInt16(buffer, 4);
            patterns_ptr = BitConverter.ToUInt16(buffer, 6);

            //  Read PSM name of the song

            System.Text.Encoding enc = System.Text.Encoding.Default;
            System.Text.StringBuilder name = new System.Text.StringBuilder();
            byte[] act = new byte[1];
            // The string starting at byte 8 is the title, unless it is "psm1", in which case the
            // printable text after its terminating zero is used instead.
            Byte j = 8;
            while ((j < flength) && ((act[0] = buffer[j]) > 0)) {
                name.Append(enc.GetString(act));
                j += 1;
            }

            if (name.ToString() != "psm1") {
                minfo.Title = name.ToString();
            } else {
                //Skip zero ending of the identifier string
                j++;
                name.Remove(0, name.Length);
                while ((j < flength) && ((act[0] = buffer[j]) >= 32)) {
                    name.Append(enc.GetString(act));
                    j += 1;
                }
                minfo.Title = name.ToString();
            }

            //  Allocate memory for output file
            output = new Byte[4096];

            // Starting at 1 makes the first frame read the first row.
            DelayCounter = 1;

            int frame = 0;

            // Each section pointer must land inside the file before anything reads through it.
            if ((positions_ptr >= flength) || (ornaments_ptr >= flength)
                || (patterns_ptr >= flength) || (samples_ptr >= flength)) {
                minfo.error_string = "Wrong PSM file structure!";
                return false;
            }
            // Position entries are two bytes: a pattern number and a transposition. The list ends
            // at an entry whose first byte is 0xff, and the byte after that marker is the loop
            // position unless it is also 0xff.
            CurrentPosition = 0;
            int LoopingPosition = 0;
            //  Find the length of the song and the loop point
            while (buffer[positions_ptr + CurrentPosition * 2] != 0xff) {
                CurrentPosition += 1;
                if ((positions_ptr + CurrentPosition * 2) >= flength) {
                    minfo.error_string = "Wrong PSM file structure!";
                    return false;
                }
            }
            if (buffer[positions_ptr + CurrentPosition * 2 + 1] != 0xff) {
                LoopingPosition = buffer[positions_ptr + CurrentPosition * 2 + 1];
            }
            minfo.loopFrame = 0;

            //  Start getting the registers
            CurrentPosition = -1;
            // Each pass produces one frame. The loop ends only when channel C's pattern ends at
            // the last position.
            while (true) {
                // Byte 13 is reset every frame, so a frame carries a real shape only when a
                // pattern command wrote one during that frame.
                regz[13] = 0xff;
                DelayCounter -= 1;
                if (DelayCounter == 0) {
                    position += 1;

                    //  Read patterns from file
                    ChanC.Note_Skip_Counter -= 1;
                    // Channel C decides when a position changes: on the first row, or when its
                    // next pattern byte is 255 at a row where it reads again.
                    if (ChanC.Note_Skip_Counter < 0) {
                        if ((CurrentPosition == -1) || (buffer[ChanC.Address_In_Pattern]
                            == 255)) {
                            CurrentPosition += 1;
                            position = 0;
                            int LPtr = positions_ptr + CurrentPosition * 2;
                            if (buffer[LPtr] == 255) break;
                            // The first frame produced for the loop position becomes
                            // minfo.loopFrame, and it stays 0 if that position is never reached.
                            if (CurrentPosition == LoopingPosition) {
                                minfo.loopFrame = frame;
                            }
                            pattern = buffer[LPtr];
                            // Each pattern header is 7 bytes: a delay byte and then pattern
                            // offsets for A, B and C.
                            int DataAddress = patterns_ptr + buffer[LPtr++] * 7;
                            Transposition = (byte)(buffer[LPtr] + 48);
                            delay = buffer[DataAddress];
                            ChanA.Address_In_Pattern = BitConverter.ToUInt16(buffer, DataAddress + 1);
                            ChanB.Address_In_Pattern = BitConverter.ToUInt16(buffer, DataAddress + 3);
                            ChanC.Address_In_Pattern = BitConverter.ToUInt16(buffer, DataAddress + 5);
                            // A new position cancels pending repeats and makes A and B read on
                            // this same row. C's counter is set when it is interpreted just after.
                            ChanA.RetCnt = 0;
                            ChanB.RetCnt = 0;
                            ChanC.RetCnt = 0;
                            ChanA.Note_Skip_Counter = 0;
                            ChanB.Note_Skip_Counter = 0;
                            // Bit 7 makes each channel's first note step from the new
                            // transposition.
                            ChanA.Note = (byte)(ChanA.Note | 128);
                            ChanB.Note = (byte)(ChanB.Note | 128);
                            ChanC.Note = (byte)(ChanC.Note | 128);
                        }
                        PSM_PatternInterpreter(ref ChanC);
                    }
                    ChanB.Note_Skip_Counter -= 1;
                    if (ChanB.Note_Skip_Counter < 0) {
                        PSM_PatternInterpreter(ref ChanB);
                    }
                    ChanA.Note_Skip_Counter -= 1;
                    if (ChanA.Note_Skip_Counter < 0) {
                        PSM_PatternInterpreter(ref ChanA);
                    }
                    // The row lasts delay frames. For example, a delay of 3 reads a row on one
                    // frame and produces two more frames from the same state.
                    DelayCounter = delay;
                }
                byte TempMixer = 0;
                PSM_GetRegisters(ref ChanA, ref TempMixer);
                PSM_GetRegisters(ref ChanB, ref TempMixer);
                PSM_GetRegisters(ref ChanC, ref TempMixer);

                //  Send the gotten register data to the output array
                regz[0] = (byte)ChanA.Ton;
                // Only the low nibble of each period's high byte is kept, making a 12-bit value.
                regz[1] = (byte)(ChanA.Ton >> 8 & 0xf);
                regz[2] = (byte)ChanB.Ton;
                regz[3] = (byte)(ChanB.Ton >> 8 & 0xf);
                regz[4] = (byte)ChanC.Ton;
                regz[5] = (byte)(ChanC.Ton >> 8 & 0xf);
                regz[7] = TempMixer;
                regz[8] = ChanA.Amplitude;
                regz[9] = ChanB.Amplitude;
                regz[10] = ChanC.Amplitude;
                regz[14] = pattern;
                regz[15] = position;
                // Frame n goes at offset n*16.
                regz.CopyTo(output, frame * 16);
                frame++;

                // The array grows by 4096 bytes, 256 frames, whenever it fills. For example, after
                // frame 256 it grows from 4096 to 8192 bytes.
                if ((frame * 16) % 4096 == 0) {
                    Array.Resize(ref output, frame * 16 + 4096);
                }
            }
            buffer = null;
            minfo.frameCount = frame;
            minfo.frate = 50;
            UInt32 clock = 3546900;
            minfo.chiptype = 0x5941;
            // Half the clock value, 1773450, is the frequency reported in minfo.
            minfo.freq = (clock >> 1);
            minfo.filled = true;
            minfo.patterninfo = true;
            return true;
        }
    }
}
