/*
 * Turns a Z80-emulation .AY chiptune into a frame-by-frame dump of AY sound registers by running
 * the song's own code in an emulated Spectrum. read parses the header and song tables, then loads
 * the chosen song's memory blocks behind a small loader stub. It then runs the CPU one 70908-cycle
 * frame at a time. port_out and port_in are installed as the CPU's port callbacks; they capture
 * register selects and writes into static state shared with read. Each recorded frame stores 16
 * shadowed register values in the output array, and every change is also logged with its cycle
 * timestamp in ayregs. Because that state is static, two reads can't run at once, and read must
 * set it up before the callbacks are used.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace AYPlayer
{
    /// <summary>
    ///  ZX-Spectrum EMUlator
    /// </summary>
    internal class FileAY
    {

        static int fcount;//номер фрейма в цикле
        static byte[] outp;//выходной массив


        /// <summary>
        /// Log of AY register writes, owned by the caller and set from read's argument. The key is
        /// the CPU cycle count since the first AY data write; the value packs the register number
        /// in the low byte and the masked value in the high byte.
        /// </summary>
        public static Dictionary<int, ushort> ayregs;

        /// <summary>
        /// A new CPU is created by each read; port_out also uses its totalCounter to timestamp
        /// writes.
        /// </summary>
        private static Z80 zx;


        /// <summary>
        /// Возращает кол-во песен в .ay-фйле
        /// </summary>
        public int count(string filename)
        {
            // The song count is the header byte at offset 16 plus one, so a stored 2 gives 3
            // songs. If the file can't be opened or read, 1 is returned.
            int songs = 1;
            FileStream s = null;
            BinaryReader br;
            try
            {
                s = System.IO.File.OpenRead(filename);
                br = new BinaryReader(s);
                br.BaseStream.Position = 16;
                songs += br.ReadByte();
                br.Close();
            }
            catch (Exception)
            {
                // s is still null here if OpenRead itself threw.
                s?.Close();
                return 1;
            }

            return songs;
        }




        /// <summary>
        /// Masked shadow of all 16 AY registers; read copies it into the output once per recorded
        /// frame, and port_in answers reads from it.
        /// </summary>
        static byte[] regz = null;
        /// <summary>
        /// Register last selected through the address port; the 4-bit mask in port_out keeps it in
        /// 0..15.
        /// </summary>
        private static byte AY_REG = 0;


        /// <summary>
        /// Becomes true at the first AY data write; frames before that are not recorded, and beeper
        /// writes are counted instead.
        /// </summary>
        private static bool regs_start = false;
        /// <summary>
        /// Index of the next output frame, which is also the number of frames recorded so far.
        /// </summary>
        private static int frame = 0;
        /// <summary>
        /// Set when register 13 is written during the current frame; read clears it after storing
        /// that frame.
        /// </summary>
        private static bool r13changed = false;
        static int speaker_cnt = 0;
        /// <summary>
        /// Frames since a nonzero value last went to registers 8, 9 or 10.
        /// </summary>
        static int noregs_counter = 0;

        //нулевые биты регистров, не учитываемых при сравнении их значений
        private static byte[] regs_mask = {0xff, 0xf, 0xff, 0xf, 0xff, 0xf, 0x1f, 0x3f, 0x1f, 0x1f, 0x1f, 0xff, 0xff, 0xf, 0xff, 0xff};

        //создаёт в памяти спектрумовский дамп
        public bool read(ref BinaryReader br, ref MusicInfo minfo, ref byte[] output, int song, ref Dictionary<int, ushort> ayregsref)
        {

            // All static state is reset here because it persists from any earlier call.
            ayregs = ayregsref;
            r13changed = false;
            regs_start = false;
            AY_REG = 0;
            regz = new byte[16];
            speaker_cnt = 0;
            noregs_counter = 0;

            minfo.clear();

            try
            {
                // The relative pointers in the header are big-endian 16-bit offsets counted from
                // the pointer's own position, because Position is evaluated before ReadInt16
                // consumes the field. Example: a pointer at 12 holding 0x0010 points to 28.
                uint FileID = br.ReadUInt32(); //0
                uint TypeID = br.ReadUInt32(); //4
                br.ReadByte();//8
                br.ReadByte();//9
                br.ReadInt16();//10
                short Author = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));//12
                short Misc = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));//14
                byte songs = (byte)(br.ReadByte() + 1);//16
                minfo.songs = songs;
                br.ReadByte();//17
                short SongsStructure = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));
                if (FileID != 0x5941585A) // ZXAY
                {
                    minfo.error_string = "Wrong .AY file!";
                    return false;
                }

                if (TypeID == 0x44414D41) // AMAD
                {
                    minfo.error_string = "This player doesn't support AMAD .AY files";
                    return false;
                }
                if (TypeID != 0x4C554D45) // EMUL
                {
                    minfo.error_string = "Not Z80 emulation .AY file";
                    return false;
                }
                // song is zero-based and must be below the song count.
                if (song < 0 || song >= songs)
                {
                    minfo.error_string = "Wrong .AY file!";
                    return false;
                }
                ASCIIEncoding asc = new ASCIIEncoding();
                // Casting to ushort turns a sum that wrapped negative as a short back into its
                // 0..65535 position.
                br.BaseStream.Position = (ushort)Author;
                minfo.Artist = br.ReadNullTerminationString(asc);
                br.BaseStream.Position = (ushort)Misc;
                minfo.Comments = br.ReadNullTerminationString(asc);
                br.BaseStream.Position = (ushort)SongsStructure;

                string[] SongName = new string[songs];
                ushort[] SongLength = new ushort[songs];
                TSongPoints[] SPoints = new TSongPoints[songs];

                // Each song entry holds two relative pointers, to the name and to the song data;
                // after following them, the reader returns to Structure, the next entry.
                for (int i = 0; i < songs; i++)
                {

                    short ptrName = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));
                    short ptrData = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));
                    long Structure = br.BaseStream.Position;

                    br.BaseStream.Position = (ushort)ptrName;
                    SongName[i] = br.ReadNullTerminationString(asc);
                    // The first 4 bytes of the song data are skipped. Then come the length in
                    // frames, a word that is read and discarded, the two register fill bytes, and
                    // pointers to the points table and the blocks table.
                    br.BaseStream.Position = (ushort)ptrData + 4;
                    SongLength[i] = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());
                    StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());

                    byte hReg = br.ReadByte();
                    byte lReg = br.ReadByte();
                    SPoints[i].HReg = hReg;
                    SPoints[i].LReg = lReg;

                    short ptrPoints = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));
                    short ptrBlocks = (short)(br.BaseStream.Position + StreamWriterExtensions.SwapByteOrder(br.ReadInt16()));
                    br.BaseStream.Position = (ushort)ptrPoints;
                    SPoints[i].Stack = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());
                    SPoints[i].Init = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());
                    SPoints[i].Inter = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());
                    SPoints[i].NumOfBlocks = 0;
                    br.BaseStream.Position = (ushort)ptrBlocks;
                    SPoints[i].of = new List<offsets>();

                    ushort ReadCode;
                    // The block table is a list of address, length and relative-offset triples
                    // ended by a zero address; a song whose Init is 0 starts at its first block's
                    // address.
                    while ((ReadCode = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16())) != 0)
                    {
                        offsets o = new offsets();
                        o.Code = ReadCode;
                        if (SPoints[i].Init == 0)
                            SPoints[i].Init = ReadCode;
                        o.Leng = StreamWriterExtensions.SwapByteOrder(br.ReadUInt16());
                        // The word is read first, so Position minus 2 gives back the field's own
                        // location, which matches the other relative pointers.
                        o.Offs = (short)(StreamWriterExtensions.SwapByteOrder(br.ReadInt16()) + br.BaseStream.Position - 2);

                        ushort blockStart = (ushort)o.Offs;
                        // Lengths are clipped to the file's end and then to the 64 KB address
                        // space. Example: a block at 0xF000 with length 0x2000 is cut to 0x1000.
                        if (blockStart + o.Leng > br.BaseStream.Length)
                            o.Leng = (ushort)Math.Max(0L, br.BaseStream.Length - blockStart);

                        if ((o.Leng + o.Code) >= 0x10000)
                            o.Leng = (ushort)(0x10000 - o.Code);
                        SPoints[i].of.Add(o);
                        SPoints[i].NumOfBlocks++;
                    }
                    br.BaseStream.Position = Structure;
                }

                minfo.Title = SongName[song];
                minfo.frameCount = SongLength[song];

                zx = new Z80();
                // The port callbacks are static on Z80, so they are rebound to this class's
                // handlers on every load.
                Z80.outb = new OutB(port_out);
                Z80.inb = new InB(port_in);
                zx.Reset();

                //---заполнение памяти спектрума
                for (int i = 10; i < 256; i++)
                    zx.memory[i] = 0xC9;/*201;*/

                // Memory is prefilled before the stub and the blocks are copied, so those later
                // copies overwrite the fill.
                for (int i = 256; i < 16384; i++)
                    zx.memory[i] = 0xFF;

                // This byte is set after the loop, which would otherwise overwrite it.
                zx.memory[0x38] = 0xfb; /*251*/

                // These are two loader stubs, and which one is used depends on whether the song
                // has an interrupt address. Bytes 2 and 3 of either stub receive the init address,
                // and bytes 9 and 10 of the longer stub receive the interrupt address, low byte
                // first.
                byte[]
                noint =
                {
                    0xF3, 0xCD, 0x00, 0x00, 0xED, 0x5E, 0xFB, 
                    0x76, 0x18, 0xFA
                };
                byte[]
                yesint =
                {
                    0xF3, 0xCD, 0x00, 0x00, 0xED, 0x56, 0xFB, 
                    0x76, 0xCD, 0x00, 0x00, 0x18, 0xF7
                };




                if (SPoints[song].Inter == 0)
                {
                    noint.CopyTo(zx.memory, 0);
                }
                else
                {
                    yesint.CopyTo(zx.memory, 0);
                    zx.memory[9] = (byte)(SPoints[song].Inter & 0xff);
                    zx.memory[10] = (byte)(SPoints[song].Inter >> 8);
                }


                zx.memory[2] = (byte)(SPoints[song].Init & 0xff);
                zx.memory[3] = (byte)(SPoints[song].Init >> 8);


                // Blocks are copied last, so a block that overlaps low memory replaces the stub.
                // Each block goes from its file offset to its Code address.
                for (int i = 0; i < SPoints[song].NumOfBlocks; i++)
                {
                    br.BaseStream.Position = (ushort)SPoints[song].of[i].Offs;
                    br.Read(zx.memory, SPoints[song].of[i].Code, SPoints[song].of[i].Leng);
                }


                // Closing the reader here also closes the caller's stream.
                br.Close();

                // HReg and LReg form one 16-bit value that is loaded into every register pair of
                // both banks. Example: HReg 0x12 and LReg 0x34 give 0x1234.
                ushort pairValue = (ushort)(SPoints[song].HReg << 8 | SPoints[song].LReg);
                zx.BC = pairValue;
                zx.DE = pairValue;
                zx.HL = pairValue;
                zx.IX = pairValue;
                zx.IY = pairValue;
                zx.AF = pairValue;
                zx.BC1 = pairValue;
                zx.DE1 = pairValue;
                zx.HL1 = pairValue;
                zx.AF1 = pairValue;
                zx.SP = SPoints[song].Stack;




                zx.I = 3;
                bool parsewhole = false;

                minfo.frate = 50;
                minfo.frameCount = SongLength[song];
                uint cpuFreq = 3546900;
                int frameSize = 70908;


                // Songs that declare under 100 frames are run for up to 15000 frames, which is 300
                // seconds at 50 per second, and are then cut short by the silence check instead.
                if (minfo.frameCount < 100)
                {
                    parsewhole = true;
                    minfo.frameCount = 15000;//limin to 5 mins
                }


                fcount = minfo.frameCount;
                minfo.loopFrame = 0;
                minfo.chiptype = 0x5941;
                // Half the CPU clock, 1773450 Hz.
                minfo.freq = cpuFreq / 2;
                minfo.filled = true;
                // 16 bytes per frame, one for each AY register.
                Array.Resize(ref output, fcount * 16);
                outp = output;

                frame = 0;
                int waiter = 0;

                zx.cycleCounter = 0;


                // Each pass runs one frame of CPU time, records a snapshot if AY output has begun,
                // then raises the frame interrupt.
                while (frame < fcount)
                {
                    // Once output has started, the loop stops after 150 silent frames when a short
                    // song is parsed whole, and after 1000 otherwise. The else binds to the inner
                    // if.
                    noregs_counter++;
                    if (regs_start)
                        if (parsewhole && noregs_counter > 150)
                            break;
                        else if (noregs_counter > 1000)
                            break;

                    zx.Exec(frameSize);
                    if (regs_start)
                    {
                        regz.CopyTo(outp, frame * 16);
                        // In frames where register 13 wasn't written, its byte is set to 0xff.
                        // Masked values of 13 never exceed 0x0f, so 0xff can't be mistaken for a
                        // real write.
                        if (!r13changed)
                            outp[frame * 16 + 13] = 0xff; // wow, lame hack
                        else
                            r13changed = false;
                        frame++;
                    }

                    // Before the first AY write, either more than 100 beeper writes or 51 frames
                    // without AY output end parsing. This sets an error string and frameCount 0
                    // but still returns true, so callers must check those fields.
                    if (!regs_start)
                    {
                        if (speaker_cnt > 100)
                        {
                            minfo.error_string = "This player doesn't support playing using BEEPER only!";
                            minfo.frameCount = 0;
                            return true;
                        }
                        if (waiter++ == 50)
                        {
                            minfo.error_string = "Unable to play this file!";
                            minfo.frameCount = 0;
                            return true;
                        }
                    }


                    // When the CPU is halted, the rest of the frame is added to totalCounter and
                    // cycleCounter is reduced modulo 4. Otherwise, cycles run past frameSize carry
                    // into the next frame.
                    if (zx.halted)
                    {
                        zx.totalCounter += (frameSize - zx.cycleCounter);
                        zx.cycleCounter %= 4;
                    }
                    else
                        zx.cycleCounter -= frameSize;

                    zx.Irq();
                }


                // Trailing frames whose registers 8, 9 and 10 are all zero are trimmed. If none
                // remain, the NO FRAMES error is set and true is still returned.
                while ((frame > 0))
                {
                    bool isNop = true;
                    if (outp[(frame - 1) * 16 + 8] != 0)
                        isNop = false;
                    if (outp[(frame - 1) * 16 + 9] != 0)
                        isNop = false;
                    if (outp[(frame - 1) * 16 + 10] != 0)
                        isNop = false;
                    if (!isNop)
                    {
                        break;
                    }
                    frame--;
                }

                if (frame == 0)
                {
                    minfo.error_string = "Unable to play this file, NO FRAMES!";
                    return true;
                }

                minfo.frameCount = frame;


            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }
            return true;
        }

        public bool write(ref BinaryWriter bw, ref MusicInfo minfo)
        {
            return false;
        }

        //---------------------------
        public static void port_out(byte porth, byte portl, byte val)
        {
            // Before AY output starts, a write to low port byte 0xfe with bit 4 set is counted as
            // beeper use and goes no further.
            if (!regs_start && portl == 0xfe && (val & 0x10) != 0)
            {
                speaker_cnt++;
                return;
            }

            // AY ports have bit 1 of the low byte clear, and the top two bits of the high byte
            // pick the action. Example: port 0xBFFD masks to 0x80, a data write, and 0xFFFD masks
            // to 0xC0, a register select.
            if ((portl & 0x02) == 0x00)
            {
                if ((porth & 0xc0) == 0x80)//data rd
                {
                    if (AY_REG == 8 || AY_REG == 9 || AY_REG == 10)
                        if (val != 0) noregs_counter = 0;
                    if (!regs_start)
                    {


                        // The first data write starts recording and zeroes totalCounter, so logged
                        // timestamps count cycles from that write.
                        regs_start = true;
                        zx.totalCounter = 0;
                    }
                    val &= regs_mask[AY_REG];
                    // Only changed values are logged, except register 13, which is logged and
                    // flagged on every write.
                    if (AY_REG == 13 || (regz[AY_REG] != val))
                    {
                        ayregs.Add(zx.totalCounter, (ushort)(AY_REG | (val << 8)));
                        if (AY_REG == 13)
                            r13changed = true;
                    }
                    regz[AY_REG] = val;
                }
                else if ((porth & 0xc0) == 0xc0)//addr wr
                {
                    AY_REG = (byte)(val & 0x0f);
                }
            }
        }

        private static byte port_in(byte porth, byte portl)
        {
            // Reading the select port returns the shadow of the selected register when it is below
            // 14; any other read gives 0xFF.
            if ((portl & 0x02) == 0x00)
            {
                if ((porth & 0xc0) == 0xc0) //addr rd
                {
                    if (AY_REG < 14)
                        return regz[AY_REG];
                }
            }
            return 0xFF;
        }
    }

    /// <summary>
    /// One memory block: Code is its Z80 load address, Leng is its byte count after clipping, and
    /// Offs is its absolute offset in the file.
    /// </summary>
    public class offsets
    {
        public ushort Code, Leng;
        public short Offs;
    }

    /// <summary>
    /// Per-song start data: the register fill bytes, the stack pointer, the init and interrupt
    /// addresses, and the block list with its count.
    /// </summary>
    public struct TSongPoints
    {
        public byte HReg, LReg;
        public ushort Stack, Init, Inter;
        public int NumOfBlocks;
        public List<offsets> of;
    }
}
