/*
 * Renders a module file into a per-frame dump of 16 sound-chip registers by running it on an
 * emulated Z80. The file is loaded at 0x8000 and a bundled player at 0xF000, then one frame of
 * code runs per interrupt until the player sets bit 7 of 0xF00A or the frame limit is hit. Port
 * writes reach port_out, which updates the static register image regz that read copies into the
 * output after every frame. Trailing frames whose registers 8 to 10 are all zero are then dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using AYPlayer.Properties;
using System.Text.RegularExpressions;

namespace AYPlayer
{
    class FilePT
    {
        /// <summary>
        /// Output buffer that read writes one 16-byte block per frame into.
        /// </summary>
        private static byte[] outp;
        /// <summary>
        /// Current register image, rebuilt by read and written only by port_out.
        /// </summary>
        private static byte[] regz = null;
        private static Z80 zx;
        /// <summary>
        /// Register index last selected through port_out; a data write goes into this slot.
        /// </summary>
        private static byte AY_REG = 0;
        private static int frame = 0;
        /// <summary>
        /// Set when register 13 is written, so read can tell a real write apart from a value left
        /// over from an earlier frame.
        /// </summary>
        private static bool r13changed = false;
        /// <summary>
        /// Per-register bit masks applied before storing, so register 1 written as 0x3A is kept as
        /// 0x0A.
        /// </summary>
        private static byte[] regs_mask = {0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0x3F, 
                                    0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF};

        /// <summary>
        /// Returns false only on an IOException; other exceptions propagate, and a file that yields
        /// no frames still returns true with error_string set.
        /// </summary>
        public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo, byte pttype)
        {
            r13changed = false;
            AY_REG = 0;
            regz = new byte[16];
            minfo.clear();

            try
            {
                zx = new Z80();
                Z80.outb = new OutB(port_out);

                zx.Reset();
                for (int i = 0; i < 256; i++) { zx.memory[i] = 0xC9; }
                for (int i = 256; i < 0x4000; i++) { zx.memory[i] = 0xFF; }
                zx.memory[0x38] = 0xFB;
                byte[] temp = {0XF3,0xCD,0x00,0x00,0xED,0x56,0xFB,0x76,0xCD
                                 ,0x00,0x00,0x18,0xF7};
                temp.CopyTo(zx.memory, 0x00);
                zx.memory[9] = 0x05;
                zx.memory[0x0a] = 0xF0;
                zx.memory[2] = 0x00;
                zx.memory[3] = 0xF0;

                // Reads at most 0x6FFF bytes, ending at 0xEFFF, so the module never reaches the
                // player copied to 0xF000.
                br.Read(zx.memory, 0x8000, 0x6FFF);
                br.Close();

                minfo.loopFrame = 0;
                int modules = 0;
                Encoding enc = Encoding.Default;
                modules = zx.memory[0x8064];
                
                Resources.pt3player.CopyTo(zx.memory, 0xF000);
                zx.memory[0xf00a] = 1;
                minfo.Title = enc.GetString(zx.memory, 0x8000 + 0x1E, 32);
                minfo.Artist = enc.GetString(zx.memory, 0x8000 + 0x42, 32);
                minfo.Comments = enc.GetString(zx.memory, 0x8000, 14);
                
                // The cleanup passes strip runs of low control characters, trim trailing and
                // leading spaces, then collapse runs of spaces to one.
                Regex rex_pat = new Regex("[\\0-\\30]+");
                
                minfo.Title = rex_pat.Replace(minfo.Title, "");
                minfo.Artist = rex_pat.Replace(minfo.Artist, "");
                minfo.Comments = rex_pat.Replace(minfo.Comments, "");

                rex_pat = new Regex(" *$");

                minfo.Title = rex_pat.Replace(minfo.Title, "");
                minfo.Artist = rex_pat.Replace(minfo.Artist, "");
                minfo.Comments = rex_pat.Replace(minfo.Comments, "");

                rex_pat = new Regex("^ *");

                minfo.Title = rex_pat.Replace(minfo.Title, "");
                minfo.Artist = rex_pat.Replace(minfo.Artist, "");
                minfo.Comments = rex_pat.Replace(minfo.Comments, "");

                rex_pat = new Regex(" {2,}");

                minfo.Title = rex_pat.Replace(minfo.Title, " ");
                minfo.Artist = rex_pat.Replace(minfo.Artist, " ");
                minfo.Comments = rex_pat.Replace(minfo.Comments, " ");

                zx.SP = 0x8000;
                zx.PC = 0;
                zx.IM = 0;
                zx.IRQ = false;
                zx.I = 3;
                zx.R = 0;
                zx.cycleCounter = 0;                

                minfo.frate = 50;
                minfo.frameCount = 60000; // 20 Min
                uint z80freq = 3546900;

                // Cycles per frame: 3546900 / 50 = 70938.
                int cpuCycles = (int)z80freq / minfo.frate;

                minfo.chiptype = 0x5941;
                minfo.freq = z80freq / 2;
                minfo.filled = true;

                Array.Resize(ref output, minfo.frameCount * 16);
                outp = output;

                frame = 0;
                zx.cycleCounter = 0;
                bool first_loop = false;

                while (zx.memory[0xF00A] < 0x80 && frame < minfo.frameCount)
                {
                    // After each frame's run, register 13 is written as 0xFF unless the player
                    // changed it during that frame.
                    zx.Exec(0);
                    if (!first_loop && (zx.memory[0xf00a] & 0x40) != 0)
                    {
                        // Bit 6 of 0xF00A marks the loop point; it is recorded one frame earlier,
                        // clamped at 0, and only the first time.
                        minfo.loopFrame = frame > 0 ? frame - 1 : 0;
                        first_loop = true;
                    }
                    regz.CopyTo(outp, frame * 16);
                    if (!r13changed)
                        outp[frame * 16 + 13] = 0xff;
                    else
                        r13changed = false;
                    frame++;
                    // When halted, the rest of the frame counts as idle and only the sub-4
                    // remainder is kept; otherwise the overrun is carried into the next frame.
                    if (zx.halted)
                    {
                        zx.totalCounter += cpuCycles - zx.cycleCounter;
                        zx.cycleCounter %= 4;
                    }
                    else
                        zx.cycleCounter -= cpuCycles;
                    zx.Irq();
                }
                // Drops trailing frames while registers 8, 9 and 10 of the last frame are all
                // zero.
                while (frame > 0)
                {
                    bool fin = true;
                    if (outp[(frame - 1) * 16 + 8] != 0)
                        fin = false;
                    if (outp[(frame - 1) * 16 + 9] != 0)
                        fin = false;
                    if (outp[(frame - 1) * 16 + 10] != 0)
                        fin = false;
                    if (fin)
                        frame--;
                    else
                        break;
                }
                if (frame == 0)
                {
                    minfo.error_string = "Unable to play this file, NO FRAMES!";
                    minfo.frameCount = 0;
                    return true;
                }
                // A zero byte at 0x8064 or a loop point past the trimmed end resets the loop to
                // the start.
                if (modules == 0 || minfo.loopFrame >= frame)
                    minfo.loopFrame = 0;

                minfo.frameCount = frame;
            }
            catch (IOException)
            {
                minfo.error_string = "I/O Error!";
                return false;
            }

            return true;
        }

        public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
        {
            return false;
        }

        public static void port_out(byte porth, byte portl, byte val)
        {
            // Only ports with bit 1 of the low byte clear are decoded; the top two bits of the
            // high byte select a data write (10) or a register select (11).
            if ((portl & 2) == 0)
            {
                if ((porth & 0xC0) == 0x80)
                {
                    if (AY_REG == 13)
                        r13changed = true;
                    val &= regs_mask[AY_REG];
                    regz[AY_REG] = val;
                }
                else if ((porth & 0xC0) == 0xC0)
                {
                    // Only the low four bits are kept, so the index always falls within regz and
                    // regs_mask.
                    AY_REG = (byte)(val & 0x0F);
                }
            }
        }
    }
}
