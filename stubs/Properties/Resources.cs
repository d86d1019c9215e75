// Stand-in for the program's Z80 PT3 player routine (the pt3player resource that FilePT copies to
// 0xF000). No package serves one and a real player would outgrow FilePT, so this is a plain
// stand-in: its init (0xF000) returns at once, and its play (0xF005) sets bit 7 of the setup byte
// at 0xF00A, which says the tune has ended, and returns. 0xF00A itself holds no code.
namespace AYPlayer.Properties
{
    internal class Resources
    {
        internal static byte[] pt3player
        {
            get
            {
                return new byte[]
                {
                    0xC9,                   // F000 init: RET
                    0x00, 0x00, 0x00, 0x00,
                    0x18, 0x04,             // F005 play: JR F00B
                    0x00, 0x00, 0x00,
                    0x00,                   // F00A setup byte
                    0x21, 0x0A, 0xF0,       // F00B LD HL,F00A
                    0xCB, 0xFE,             // F00E SET 7,(HL)
                    0xC9                    // F010 RET
                };
            }
        }
    }
}
