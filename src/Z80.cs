/*
 * Interprets an 8-bit instruction set over a 65536-byte memory array, one opcode per pass of the
 * loop in Exec, and adds each instruction's cycle cost to cycleCounter and totalCounter. Registers
 * are public byte fields with 16-bit pair properties layered over them. Flags come from four
 * 256-entry tables, filled once by the static constructor, and from private arithmetic, shift and
 * block helpers. Port traffic leaves through the static outb and inb delegates, and portOut holds
 * back writes whose high port byte is 244 or 246. Irq raises a request and calls checkInterrupt at
 * once, and a pending Nmi is served in that same call.
 */
using System;

namespace AYPlayer;

/// <summary>
/// Holds one processor's registers, memory, counters and portOut latch as instance state. The flag
/// tables, the scratch temporaries and the two port delegates are static, so every instance shares
/// them. The interpreter reads and writes each public field directly, which lets a host inspect or
/// patch any register between Exec calls.
/// </summary>
public class Z80
{
    /// <summary>
    /// Read when checkInterrupt builds the mode 2 vector address and by LD A,I. LD I,A and Reset
    /// are its only writers.
    /// </summary>
    public byte I;          // interrupt vector
    /// <summary>
    /// LD R,A and Reset are its only writers and LD A,R is its only reader, so LD A,R returns
    /// whatever value was last stored there.
    /// </summary>
    public byte R;          // memory refresh
    /// <summary>
    /// Operand and destination of the 8-bit arithmetic and logic opcodes, and of addA, adcA, subA,
    /// sbcA, neg and daa. It is also the high byte of the AF property, which is why PUSH AF stores
    /// it at the higher stack address.
    /// </summary>
    public byte A;
    /// <summary>
    /// Flag byte whose bits are named by SF, ZF, HF, VPF, NF and CF below; many opcodes also copy
    /// bits 5 and 3 (XYF) from a result into it. Most instructions rebuild it from a table entry
    /// plus masked bits of its old value, rather than setting bits one at a time.
    /// </summary>
    public byte F;
    /// <summary>
    /// B and C form the BC pair. DJNZ counts down B alone, the block instructions decrement B and C
    /// together as one 16-bit counter, and the port opcodes pass B as the high port byte and C as
    /// the low one.
    /// </summary>
    public byte B;
    public byte C;
    /// <summary>
    /// D and E form DE. The block copies LDI, LDD, LDIR and lddr use it as the destination pointer
    /// and move it through the DE property.
    /// </summary>
    public byte D;
    public byte E;
    /// <summary>
    /// H and L give the address of every (HL) operand as (H&lt;&lt;8)|L. The HL property is the
    /// source pointer of the block instructions and the target of the 16-bit ADD, ADC and SBC
    /// forms.
    /// </summary>
    public byte H;
    public byte L;
    /// <summary>
    /// DD-prefixed opcodes such as LD IXH,nn and INC IXL address IXH and IXL one at a time. (IX+dd)
    /// addresses are built from them as (IXH&lt;&lt;8)+IXL plus a signed displacement.
    /// </summary>
    public byte IXH;
    public byte IXL;
    /// <summary>
    /// IYH and IYL serve the FD-prefixed opcodes in the same way. Most FD cases read the combined
    /// IY property instead of joining the halves by hand.
    /// </summary>
    public byte IYH;
    public byte IYL;
    /// <summary>
    /// None of the pair properties has storage of its own. The getter joins the high and low byte
    /// fields and the setter splits a value back, so BC=0x1234 leaves B=0x12 and C=0x34, and a
    /// write to B shows through BC at once.
    /// </summary>
    public ushort BC
    {
        get { return (ushort)((B<<8)|C); }
        set { B=(byte)(value>>8); C=(byte)value; }
    }
    public ushort DE
    {
        get { return (ushort)((D<<8)|E); }
        set { D=(byte)(value>>8); E=(byte)value; }
    }
    /// <summary>
    /// HL is a property, so HL++ and HL-- in the block instructions read the old value and store
    /// the adjusted one through the setter. In the default unchecked context ushort arithmetic
    /// keeps 16 bits, so the pointer wraps from 0xFFFF to 0 and back.
    /// </summary>
    public ushort HL
    {
        get { return (ushort)((H<<8)|L); }
        set { H=(byte)(value>>8); L=(byte)value; }
    }
    /// <summary>
    /// Whole-register views used by LD IX,nnnn, LD (nnnn),IX, EX (SP),IX, JP (IY) and the addIX and
    /// addIY helpers. Reset writes 0xFFFF through them, which sets both halves to 0xFF.
    /// </summary>
    public ushort IX
    {
        get { return (ushort)((IXH<<8)|IXL); }
        set { IXH=(byte)(value>>8); IXL=(byte)value; }
    }
    public ushort IY
    {
        get { return (ushort)((IYH<<8)|IYL); }
        set { IYH=(byte)(value>>8); IYL=(byte)value; }
    }
    /// <summary>
    /// AF puts A in the high byte and F in the low one, the same layout PUSH AF and POP AF use on
    /// the stack. That lets EX AF,AF' swap the pair with AF1 in one assignment each way.
    /// </summary>
    public ushort AF
    {
        get { return (ushort)((A<<8)|F); }
        set { A=(byte)(value>>8); F=(byte)value; }
    }
    /// <summary>
    /// The alternate set is stored as whole 16-bit words, with no byte fields, so no opcode can
    /// address a single alternate byte. EX AF,AF' and EXX exchange these words with the live pairs
    /// through the properties.
    /// </summary>
    public ushort AF1;      // alternative af
    public ushort BC1;      // alternative bc
    public ushort DE1;      // alternative de
    public ushort HL1;      // alternative hl
    /// <summary>
    /// Holds the address of the next byte to fetch. The interpreter advances it with PC++ as it
    /// reads the opcode and each operand, so when an instruction body runs it points just past
    /// everything already consumed.
    /// </summary>
    public ushort PC;       // program counter
    /// <summary>
    /// The stack grows downward. Pushes decrement SP before they store, pops read and then
    /// increment, and ushort arithmetic wraps both within 16 bits.
    /// </summary>
    public ushort SP;       // stack pointer
    /// <summary>
    /// The ED-prefixed IM opcodes set it to 0, 1, 2 or 3. checkInterrupt treats 2 as the vectored
    /// case and sends 0, 1 and 3 to address 0x0038. Reset does not change it.
    /// </summary>
    public byte IM;         // interrupt mode
    /// <summary>
    /// Gates maskable interrupts: checkInterrupt serves IRQ only while this is true. EI and DI set
    /// both flip-flops, an accepted NMI copies this one into IFF1 before clearing it, and RETN or
    /// RETI copies IFF1 back.
    /// </summary>
    public bool IFF0;       // status of iff0
    public bool IFF1;       // status of iff1
    /// <summary>
    /// Set by Irq. It is cleared when the request is accepted and also by EI, DI and Reset. A
    /// request that arrives while IFF0 is false stays set, but only the next Irq call looks at it
    /// again, since Exec never calls checkInterrupt.
    /// </summary>
    public bool IRQ;        // maskable interrupt request
    /// <summary>
    /// Set by Nmi and cleared only in checkInterrupt when the request is served. Reset leaves it
    /// unchanged.
    /// </summary>
    public bool NMI;        // non-maskable interrupt request
    /// <summary>
    /// Reset to zero at the start of each loop pass and added to both counters at the end, so it
    /// only ever holds one instruction's cost. The largest cost any case adds is 23, well inside a
    /// byte.
    /// </summary>
    public byte cycle;      // cicle time for memory & ports access
    /// <summary>
    /// Running total that Exec compares with its budget. Exec adds to it but never clears it, so it
    /// only comes back down through Reset or a host write. checkInterrupt also adds its
    /// interrupt-entry costs straight into it.
    /// </summary>
    public int cycleCounter;// actual cicle counter
    /// <summary>
    /// Like cycleCounter, but nothing uses it to stop execution. It grows by every executed
    /// instruction's cost and only Reset clears it. It does not include the entry costs that
    /// checkInterrupt adds.
    /// </summary>
    public int totalCounter;// total cicle counter
    /// <summary>
    /// Set by HALT, which also steps PC back onto its own opcode. While this is true and INTblocked
    /// is false, the Exec loop runs nothing. Only checkInterrupt and Reset clear it.
    /// </summary>
    public bool halted;     // halt state holder
    /// <summary>
    /// Set by EI, DI and the unhandled DD/FD second bytes. It makes the Exec loop run one more
    /// instruction even when the cycle budget is spent or the CPU is halted. Each loop pass clears
    /// it before fetching.
    /// </summary>
    public bool INTblocked;

    /// <summary>
    /// Static, so one handler serves every instance; portOut calls it for each write it does not
    /// hold back. It starts null, and invoking a null delegate throws, so it must be assigned
    /// before the first OUT-type opcode runs.
    /// </summary>
    public static OutB outb=null;
    /// <summary>
    /// Static input handler that portIn and portIn_A call with the high and low port bytes. Like
    /// outb it starts null and must be assigned before any IN-type opcode runs.
    /// </summary>
    public static InB inb=null;
    // Temp vars
    private static ushort tmp1;                     // temp word
    /// <summary>
    /// An int, so 16-bit sums keep bit 16 as the carry and differences can go negative. The flag
    /// formulas shift bits out of it before the value is narrowed back to a register.
    /// </summary>
    private static int result;                      // temp word
    /// <summary>
    /// Byte scratch for saved carries and swapped bytes. cpi, cpd, ini, inir, ind, indr, otir, otdr
    /// and portOut each declare a local of the same name, which hides this field inside them.
    /// </summary>
    private static byte tmp;                        // temp byte
    // Flags vector tables
    private static byte[] SZ=new byte[256];               // zero and sign flags
    /// <summary>
    /// SZ plus VPF when i has an even number of set bits. The logical, shift and rotate opcodes use
    /// this as their parity flag: SZP[0x03]=0x04, SZP[0x07]=0x00, SZP[0x00]=0x44.
    /// </summary>
    private static byte[] SZP=new byte[256];              // zero, sign and parity flags
    /// <summary>
    /// Flags after an 8-bit increment that produced i: the SZ bits, HF when the low nibble wrapped
    /// to 0, and VPF when i is 0x80, the one value reached by overflowing from 0x7F. The INC cases
    /// OR it with the old carry, which INC leaves alone.
    /// </summary>
    private static byte[] SZHV_inc=new byte[256];         // zero, sign, half carry and overflow when increase
    /// <summary>
    /// Flags after an 8-bit decrement that produced i: the SZ bits with NF, HF when the low nibble
    /// borrowed to 0xF, and VPF when i is 0x7F, the one value reached from 0x80.
    /// </summary>
    private static byte[] SZHV_dec=new byte[256];         // zero, sign, half carry and overflow when decrease
    // Flag bit positions
    private static byte SF=0x80;    // sign
    private static byte ZF=0x40;    // zero
    private static byte HF=0x10;    // half carry
    /// <summary>
    /// Parity/overflow bit. The logical and shift opcodes put parity here. addA, subA and their
    /// variants set it together with CF through CVPF. The block instructions use it to report a
    /// non-zero BC, and BIT sets it together with ZF.
    /// </summary>
    private static byte VPF=0x04;
    private static byte NF=0x02;    // subtract
    private static byte CF=0x01;    // carry
    // Flags groups
    private static byte CHF=(byte)(CF|HF);
    private static byte CVPF=(byte)(CF|VPF);
    private static byte HNF=(byte)(HF|NF);
    private static byte ZVPF=(byte)(ZF|VPF);
    private static byte SZVPF=(byte)(SF|ZF|VPF);
    private static byte SZCF=(byte)(SF|ZF|CF);
    private static byte SZHNF=(byte)(SF|ZF|HNF);
    /// <summary>
    /// Bits 5 and 3, which many opcodes copy from a result byte or a high byte. NXF and NYF below
    /// clear them one at a time.
    /// </summary>
    private static byte XYF=0x28;   // 5,3 bits
    // Negative flag bit positions
    private static byte NSF=0x7f;   // sign
    private static byte NZF=0xbf;   // zero
    private static byte NYF=0xdf;   // 5 bit
    private static byte NHF=0xef;   // half carry
    private static byte NXF=0xf7;   // 3 bit
    private static byte NVPF=0xfb;
    private static byte NNF=0xfd;   // subtract
    private static byte NCF=0xfe;   // carry
    // Negative flag groups
    private static byte NZNF=(byte)(NZF&NNF);
    private static byte NHNF=(byte)(NHF&NNF);
    private static byte NCHNF=(byte)(NCF&NHNF);
    private static byte NXYF=(byte)(NXF&NYF);
    /// <summary>
    /// Per-instance state for portOut. It holds the top two bits of a value written to a port with
    /// high byte 246 while it was empty, until a later write there with those bits clear. Reset
    /// does not touch it.
    /// </summary>
    private byte CPCswitch;
    /// <summary>
    /// Last value written to a port with high byte 244. portOut forwards it through outb when the
    /// switch is released.
    /// </summary>
    private byte CPCdata;

    /// <summary>
    /// Runs once before the class is first used, after all static field initializers, so the masks
    /// it reads already hold their values. For each byte it folds the bits with three XOR-and-shift
    /// steps until bit 0 is the XOR of all eight bits, which is 1 when an odd number of bits is
    /// set.
    /// </summary>
    static Z80()
    {
        for (short i = 0; i < 256; i++)
        {
            // Trace for i=0x03: f=0x03^0x00=0x03, then 0x03^(0x03>>2)=0x03, then 0x03^0x01=0x02.
            // Bit 0 is 0, so the parity is even.
            int f = i ^ (i>>4);
            f ^= (f>>2);
            f ^= (f>>1);
            // Shift binds tighter than ^, so this is ((f&1)<<2)^VPF. Odd parity gives 4^4=0 and
            // even parity gives 0^4=VPF.
            f = (f&1)<<2 ^ VPF;
            // Zero keeps only ZF; any other value keeps its own sign bit and bits 5 and 3.
            SZ[i] = (i!=0)?(byte)(i&(SF|XYF)):ZF;
            SZP[i] = (byte)(SZ[i] | f);
            SZHV_inc[i] = SZ[i];
            // Only 0x7F+1 overflows an increment, and it lands on 0x80.
            if (i == 0x80) SZHV_inc[i] |= VPF;
            // A low nibble of zero after an increment means a carry out of bit 3, for example
            // 0x0F+1=0x10.
            if ((i & 0x0F)==0) SZHV_inc[i] |= HF;
            // Every decrement result carries NF.
            SZHV_dec[i] = (byte)(SZ[i]| NF);
            // Only 0x80-1 overflows a decrement, and it lands on 0x7F.
            if (i == 0x7F) SZHV_dec[i] |= VPF;
            // A low nibble of 0xF after a decrement means a borrow into bit 3, for example
            // 0x10-1=0x0F.
            if ((i & 0x0F)==0x0F) SZHV_dec[i] |= HF;
        }
    }
    /// <summary>
    /// Instance-owned memory image, zero-filled at construction and public so a host can load code
    /// and data directly. The interpreter forms every address as a ushort or as (high&lt;&lt;8)|low
    /// from two bytes, so indexes stay inside the array.
    /// </summary>
    public byte[]memory=new byte[65536];
    /// <summary>
    /// Leaves every register at its default of zero. Reset supplies different starting values, with
    /// 0xFFFF in AF, AF1, SP, IX and IY.
    /// </summary>
    public Z80()
    {
    }

    /// <summary>
    /// Raises a maskable request and, between instructions, lets checkInterrupt serve it at once if
    /// IFF0 allows. Otherwise IRQ stays set. checkInterrupt also examines NMI, so a pending Nmi is
    /// served by this call as well.
    /// </summary>
    public void Irq()
    {
        IRQ=true;
        checkInterrupt();
    }

    /// <summary>
    /// Only records the request. Exec never looks at NMI, so the jump to 0x0066 happens inside
    /// checkInterrupt on the next Irq call.
    /// </summary>
    public void Nmi()
    {
        NMI=true;
    }

    /// <summary>
    /// Restores registers, flip-flops and counters for a fresh start. It leaves memory, IM, NMI and
    /// the portOut latch fields as they are.
    /// </summary>
    public void Reset()
    {
        PC=I=R=(byte)(HL1=0);
        BC=DE=HL=BC1=DE1=0;
        // With AF at 0xFFFF, A and F both read 0xFF until code loads them, and SP starts at the
        // top of memory.
        AF1=AF=SP=IY=IX=0xffff;
        // The same chained form zeroes cycle and cycleCounter together; totalCounter is cleared
        // separately.
        cycle=(byte)(cycleCounter=0);
        halted=false;
        INTblocked=IRQ=IFF0=IFF1=false;
        totalCounter=0;
    }

    /// <summary>
    /// Runs instructions until cycleCounter reaches the budget, or with a budget of 0 until HALT,
    /// so a budget of 0 only returns once the program halts. The budget is checked before each
    /// fetch, so the last instruction can overshoot: with cycles=100 and cycleCounter at 98, a CALL
    /// still runs and leaves 115. Interrupts are not polled here.
    /// </summary>
    public void Exec(int cycles)
    {
        // && binds tighter than ||, so the test reads ((budget left) && !halted) || INTblocked. An
        // instruction that sets INTblocked therefore gets one more instruction run after it,
        // whatever the budget or halted state.
        while((cycles==0 || cycleCounter<cycles) && !halted || INTblocked)
        {
            // Both per-instruction values start fresh each pass. An opcode that needs the next
            // instruction forced sets INTblocked again in its own case.
            cycle=0;
            INTblocked=false;
            // Scratch address used only by the FDCB group; the DDCB group uses the static tmp1
            // instead.
            ushort c;
            // Fetches and advances PC, so each case body sees PC pointing at its first operand
            // byte or at the next opcode.
            switch(memory[PC++])
            {
                case 0:                     // NOP
                    cycle+=4;
                    break;
                // Operands are little-endian: the first byte after the opcode goes to C and the
                // second to B.
                case 1:                     // LD BC,nnnn
                    cycle+=10;
                    C=memory[PC++];
                    B=memory[PC++];
                    break;
                // (B<<8)|C forms the address from the byte fields; the int index is at most
                // 0xFFFF, so it always fits memory.
                case 2:                     // LD (BC),A
                    cycle+=7;
                    memory[(B<<8)|C]=A;
                    break;
                // The 16-bit increment changes no flags. It works on the bytes and carries into B
                // when C wraps, so BC=0xFFFF becomes 0x0000.
                case 3:                     // INC BC
                    cycle+=6;
                    if(C==0xff)
                    {
                        B++;
                        C=0;
                    }
                    else
                    {
                        C++;
                    }
                    break;
                case 4:                     // INC B
                    cycle+=4;
                    // Only the old carry survives; the rest comes from SZHV_inc, indexed by the
                    // new value. For B=0x7F the result 0x80 sets S, H and P/V.
                    F=(byte)((F&CF)|SZHV_inc[++B]);
                    break;
                case 5:                     // DEC B
                    cycle+=4;
                    // For B=0x80 the result 0x7F sets bits 5 and 3, N, H and P/V, so F becomes
                    // 0x3E plus the old carry.
                    F=(byte)((F&CF)|SZHV_dec[--B]);
                    break;
                // The immediate byte is read and PC advances past it; the other LD r,nn cases
                // follow the same pattern.
                case 6:                     // LD B,nn
                    cycle+=7;
                    B=memory[PC++];
                    break;
                // Bit 7 is caught in tmp before the shift and fed into both bit 0 and the carry.
                // S, Z and P/V are kept, H and N are cleared, and bits 5 and 3 come from the new
                // A. A=0x81 becomes 0x03 with carry set.
                case 7:                     // RLCA
                    cycle+=4;
                    tmp=((A&0x80)!=0)?CF:(byte)0;
                    A=(byte)((A<<1)|tmp);
                    F=(byte)((F&SZVPF)|(A&XYF)|tmp);
                    break;
                // The swap goes through the AF property and the static tmp1, so A and F trade
                // places with the alternate word together.
                case 8:                     // EX AF,AF'
                    cycle+=4;
                    tmp1=AF;
                    AF=AF1;
                    AF1=tmp1;
                    break;
                // 16-bit add whose flags keep S, Z and P/V. Half-carry is bit 12 of
                // HL^result^operand moved down to bit 4, carry is bit 16 moved to bit 0, and bits
                // 5 and 3 come from the result's high byte. HL=0x0FFF plus BC=0x0001 gives 0x1000
                // with H set and carry clear.
                case 9:                     // ADD HL,BC
                    cycle+=11;
                    tmp1=(ushort)((B<<8)|C);
                    result=((H<<8)|L)+tmp1;
                    F=(byte)((F&SZVPF)|(((((H<<8)|L)^result^tmp1)>>8)&HF)|(result>>16)|((result>>8)&XYF));
                    // L and H are narrowed from the int result, dropping bit 16, which has already
                    // gone into the carry.
                    L=(byte)result;
                    H=(byte)(result>>8);
                    break;
                // Loads A from the address held in B and C; no flags change.
                case 10:                    // LD A,(BC)
                    cycle+=7;
                    A=memory[(B<<8)|C];
                    break;
                case 11:                    // DEC BC
                    cycle+=6;
                    // Mirror of INC BC: C wraps to 0xFF and borrows from B, so BC=0x0000 becomes
                    // 0xFFFF, with no flags changed.
                    if(C==0)
                    {
                        B--;
                        C=0xff;
                    }
                    else
                    {
                        C--;
                    }
                    break;
                case 12:                    // INC C
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++C]);
                    break;
                case 13:                    // DEC C
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--C]);
                    break;
                case 14:                    // LD C,nn
                    cycle+=7;
                    C=memory[PC++];
                    break;
                // tmp holds the old bit 0, which becomes both bit 7 and the carry: A=0x01 gives
                // 0x80 with carry set.
                case 15:                    // RRCA
                    cycle+=4;
                    tmp=(byte)(A&CF);
                    A=(byte)((A>>1)|(tmp<<7));
                    F=(byte)((F&SZVPF)|(A&XYF)|tmp);
                    break;
                // B is decremented without touching flags. A non-zero result takes the relative
                // jump for 13 cycles and zero falls through for 8. Entering with B=0 wraps to
                // 0xFF, so the loop runs 256 times.
                case 16:                    // DJNZ dd
                    cycle+=8;
                    if((B=(byte)(B-1))!=0)
                    {
                        cycle+=5;
                        // The displacement byte at PC is sign-extended through sbyte and added as
                        // a wrapping ushort. The PC++ that follows steps over the displacement, so
                        // the target is relative to the address after the two-byte instruction.
                        PC+=(ushort)(sbyte)memory[PC];
                    }
                    PC++;
                    break;
                case 17:                    // LD DE,nnnn
                    cycle+=10;
                    E=memory[PC++];
                    D=memory[PC++];
                    break;
                case 18:                    // LD (DE),A
                    cycle+=7;
                    memory[(D<<8)|E]=A;
                    break;
                case 19:                    // INC DE
                    cycle+=6;
                    if(E==0xff)
                    {
                        D++;
                        E=0;
                    }
                    else
                    {
                        E++;
                    }
                    break;
                case 20:                    // INC D
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++D]);
                    break;
                case 21:                    // DEC D
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--D]);
                    break;
                case 22:                    // LD D,nn
                    cycle+=7;
                    D=memory[PC++];
                    break;
                // The old bit 7 is saved in tmp before the shift and the previous carry enters bit
                // 0, so the carry moves through A like a ninth bit. A=0x80 with carry clear gives
                // 0x00 with carry set.
                case 23:                    // RLA
                    cycle+=4;
                    tmp=((A&0x80)!=0)?CF:(byte)0;
                    A=(byte)((A<<1)|(F&CF));
                    F=(byte)((F&SZVPF)|(A&XYF)|tmp);
                    break;
                // With JR at 0x8000, PC is 0x8001 on the displacement. 0xFE sign-extends to -2,
                // giving 0x7FFF, and the following PC++ yields 0x8000, so JR -2 jumps to itself.
                case 24:                    // JR dd
                    cycle+=12;
                    PC+=(ushort)(sbyte)memory[PC];
                    PC++;
                    break;
                case 25:                    // ADD HL,DE
                    cycle+=11;
                    tmp1=(ushort)((D<<8)|E);
                    result=((H<<8)|L)+tmp1;
                    F=(byte)((F&SZVPF)|(((((H<<8)|L)^result^tmp1)>>8)&HF)|(result>>16)|((result>>8)&XYF));
                    HL=(ushort)result;
                    break;
                case 26:                    // LD A,(DE)
                    cycle+=7;
                    A=memory[(D<<8)|E];
                    break;
                case 27:                    // DEC DE
                    cycle+=6;
                    if(E==0)
                    {
                        D--;
                        E=0xff;
                    }
                    else
                    {
                        E--;
                    }
                    break;
                case 28:                    // INC E
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++E]);
                    break;
                case 29:                    // DEC E
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--E]);
                    break;
                case 30:                    // LD E,nn
                    cycle+=7;
                    E=memory[PC++];
                    break;
                // The old bit 0 goes to the carry and the old carry into bit 7. A is rebuilt
                // before F is rewritten, so the old carry is still available when it is read.
                case 31:                    // RRA
                    cycle+=4;
                    tmp=(byte)(A&CF);
                    A=(byte)((A>>1)|((F&CF)<<7));
                    F=(byte)((F&SZVPF)|(A&XYF)|tmp);
                    break;
                // Conditional relative jumps cost 7 when not taken and 12 when taken. The PC++
                // after the if skips the displacement in both cases.
                case 32:                    // JR NZ,dd
                    cycle+=7;
                    if((F&ZF)==0)
                    {
                        cycle+=5;
                        PC+=(ushort)(sbyte)memory[PC];
                    }
                    PC++;
                    break;
                // Little-endian like LD BC: L receives the first operand byte and H the second.
                case 33:                    // LD HL,nnnn
                    cycle+=10;
                    L=memory[PC++];
                    H=memory[PC++];
                    break;
                // peekw(PC) reads the two-byte address operand, and pokew stores L there and H at
                // the next address. PC then steps over the operand, because peekw does not move
                // it.
                case 34:                    // LD (nnnn),HL
                    cycle+=16;
                    pokew(peekw(PC),(ushort)((H<<8)|L));
                    PC+=2;
                    break;
                // Same byte-wise 16-bit increment as INC BC, with no flag changes. Any (HL) access
                // that follows sees the new address.
                case 35:                    // INC HL
                    cycle+=6;
                    if(L==0xff)
                    {
                        H++;
                        L=0;
                    }
                    else
                    {
                        L++;
                    }
                    break;
                case 36:                    // INC H
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++H]);
                    break;
                case 37:                    // DEC H
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--H]);
                    break;
                case 38:                    // LD H,nn
                    cycle+=7;
                    H=memory[PC++];
                    break;
                // daa corrects A for BCD arithmetic. It reads the H, N and carry flags left by the
                // preceding instruction, so it must come directly after the add or subtract it
                // adjusts.
                case 39:                    // DAA
                    cycle+=4;
                    daa();
                    break;
                // Taken when Z is set, with the same 7/12 cycle split and displacement handling as
                // JR NZ.
                case 40:                    // JR Z,dd
                    cycle+=7;
                    if((F&ZF)!=0)
                    {
                        cycle+=5;
                        PC+=(ushort)(sbyte)memory[PC];
                    }
                    PC++;
                    break;
                // Doubles HL: tmp1 is a copy of HL used as the operand. HL=0x0800 gives 0x1000
                // with H set, and HL=0x8000 gives 0x0000 with carry set.
                case 41:                    // ADD HL,HL
                    cycle+=11;
                    tmp1=(ushort)((H<<8)|L);
                    result=((H<<8)|L)+tmp1;
                    F=(byte)((F&SZVPF)|(((((H<<8)|L)^result^tmp1)>>8)&HF)|(result>>16)|((result>>8)&XYF));
                    HL=(ushort)result;
                    break;
                // Double indirection: the operand is the address of the word to load, so peekw
                // runs twice.
                case 42:                    // LD HL,(nnnn)
                    cycle+=16;
                    HL=peekw(peekw(PC));
                    PC+=2;
                    break;
                // Byte-wise 16-bit decrement with no flag changes; HL=0x0000 wraps to 0xFFFF.
                case 43:                    // DEC HL
                    cycle+=6;
                    if(L==0)
                    {
                        H--;
                        L=0xff;
                    }
                    else
                    {
                        L--;
                    }
                    break;
                case 44:                    // INC L
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++L]);
                    break;
                case 45:                    // DEC L
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--L]);
                    break;
                case 46:                    // LD L,nn
                    cycle+=7;
                    L=memory[PC++];
                    break;
                // Inverts A bit by bit. S, Z, P/V and carry survive, H and N are set, and bits 5
                // and 3 come from the new A.
                case 47:                    // CPL
                    cycle+=4;
                    A=(byte)(A^0xff);
                    F=(byte)((F&(SZVPF|CF))|HNF|(A&XYF));
                    break;
                // Taken when carry is clear; same cost split and displacement handling as the
                // other JR forms.
                case 48:                    // JR NC,dd
                    cycle+=7;
                    if((F&CF)==0)
                    {
                        cycle+=5;
                        PC+=(ushort)(sbyte)memory[PC];
                    }
                    PC++;
                    break;
                case 49:                    // LD SP,nnnn
                    cycle+=10;
                    // Operands are evaluated left to right: memory[PC++] takes the low byte and
                    // advances PC, then memory[PC] takes the high byte, and the separate PC++
                    // steps past it.
                    SP=(ushort)(memory[PC++]|(memory[PC]<<8));
                    PC++;
                    break;
                case 50:                    // LD (nnnn),A
                    cycle+=13;
                    // Stores A at the absolute address in the operand; peekw leaves PC unchanged,
                    // hence the explicit +2.
                    memory[peekw(PC)]=A;
                    PC+=2;
                    break;
                // SP changes as a ushort with wrap-around and no flags; the same applies to DEC
                // SP.
                case 51:                    // INC SP
                    cycle+=6;
                    SP++;
                    break;
                case 52:                    // INC (HL)
                    cycle+=11;
                    // The increment happens in place in memory and the new value indexes the
                    // table, so (HL) gets the same flag treatment as a register.
                    F=(byte)((F&CF)|SZHV_inc[++memory[(H<<8)|L]]);
                    break;
                case 53:                    // DEC (HL)
                    cycle+=11;
                    F=(byte)((F&CF)|SZHV_dec[--memory[(H<<8)|L]]);
                    break;
                case 54:                    // LD (HL),nn
                    cycle+=10;
                    // The target address comes from H and L, and the right-hand side reads the
                    // immediate and advances PC; neither side changes the other's value.
                    memory[(H<<8)|L]=memory[PC++];
                    break;
                case 55:                    // SCF
                    cycle+=4;
                    // Sets carry. S, Z and P/V are kept, H and N are cleared, and bits 5 and 3
                    // come from A.
                    F=(byte)((F&SZVPF)|CF|(A&XYF));
                    break;
                // Taken when carry is set; same cost split as the other conditional relative
                // jumps.
                case 56:                    // JR C,dd
                    cycle+=7;
                    if((F&CF)!=0)
                    {
                        cycle+=5;
                        PC+=(ushort)(sbyte)memory[PC];
                    }
                    PC++;
                    break;
                case 57:                    // ADD HL,SP
                    cycle+=11;
                    // Same flag rule as ADD HL,BC with SP as the operand; SP is already a ushort,
                    // so it goes into the formula directly.
                    result=((H<<8)|L)+SP;
                    F=(byte)((F&SZVPF)|(((((H<<8)|L)^result^SP)>>8)&HF)|(result>>16)|((result>>8)&XYF));
                    HL=(ushort)result;
                    break;
                // Loads A from the absolute address in the operand and steps PC past it; no flags
                // change.
                case 58:                    // LD A,(nnnn)
                    cycle+=13;
                    A=memory[peekw(PC)];
                    PC+=2;
                    break;
                case 59:                    // DEC SP
                    cycle+=6;
                    SP--;
                    break;
                // INC A and DEC A share the register flag tables; only the carry from before
                // survives.
                case 60:                    // INC A
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_inc[++A]);
                    break;
                case 61:                    // DEC A
                    cycle+=4;
                    F=(byte)((F&CF)|SZHV_dec[--A]);
                    break;
                case 62:                    // LD A,nn
                    cycle+=7;
                    A=memory[PC++];
                    break;
                case 63:                    // CCF
                    cycle+=4;
                    // The old carry is shifted into the half-carry position and then the carry bit
                    // is flipped. With carry set, F ends with H set and carry clear; with carry
                    // clear, H is clear and carry set.
                    F=(byte)((((F&(SZVPF|CF))|(A&XYF))|((F<<4)&HF))^CF);
                    break;
                // Loading a register into itself changes nothing, so only the cost is counted; the
                // other same-register loads work the same way.
                case 64:                    // LD B,B
                    cycle+=4;
                    break;
                case 65:                    // LD B,C
                    cycle+=4;
                    B=C;
                    break;
                case 66:                    // LD B,D
                    cycle+=4;
                    B=D;
                    break;
                case 67:                    // LD B,E
                    cycle+=4;
                    B=E;
                    break;
                case 68:                    // LD B,H
                    cycle+=4;
                    B=H;
                    break;
                case 69:                    // LD B,L
                    cycle+=4;
                    B=L;
                    break;
                // Register-from-(HL) loads cost 7 and leave flags alone; the address is formed
                // from the current H and L.
                case 70:                    // LD B,(HL)
                    cycle+=7;
                    B=memory[(H<<8)|L];
                    break;
                case 71:                    // LD B,A
                    cycle+=4;
                    B=A;
                    break;
                case 72:                    // LD C,B
                    cycle+=4;
                    C=B;
                    break;
                case 73:                    // LD C,C
                    cycle+=4;
                    break;
                case 74:                    // LD C,D
                    cycle+=4;
                    C=D;
                    break;
                case 75:                    // LD C,E
                    cycle+=4;
                    C=E;
                    break;
                case 76:                    // LD C,H
                    cycle+=4;
                    C=H;
                    break;
                case 77:                    // LD C,L
                    cycle+=4;
                    C=L;
                    break;
                case 78:                    // LD C,(HL)
                    cycle+=7;
                    C=memory[(H<<8)|L];
                    break;
                case 79:                    // LD C,A
                    cycle+=4;
                    C=A;
                    break;
                case 80:                    // LD D,B
                    cycle+=4;
                    D=B;
                    break;
                case 81:                    // LD D,C
                    cycle+=4;
                    D=C;
                    break;
                case 82:                    // LD D,D
                    cycle+=4;
                    break;
                case 83:                    // LD D,E
                    cycle+=4;
                    D=E;
                    break;
                case 84:                    // LD D,H
                    cycle+=4;
                    D=H;
                    break;
                case 85:                    // LD D,L
                    cycle+=4;
                    D=L;
                    break;
                case 86:                    // LD D,(HL)
                    cycle+=7;
                    D=memory[(H<<8)|L];
                    break;
                case 87:                    // LD D,A
                    cycle+=4;
                    D=A;
                    break;
                case 88:                    // LD E,B
                    cycle+=4;
                    E=B;
                    break;
                case 89:                    // LD E,C
                    cycle+=4;
                    E=C;
                    break;
                case 90:                    // LD E,D
                    cycle+=4;
                    E=D;
                    break;
                case 91:                    // LD E,E
                    cycle+=4;
                    break;
                case 92:                    // LD E,H
                    cycle+=4;
                    E=H;
                    break;
                case 93:                    // LD E,L
                    cycle+=4;
                    E=L;
                    break;
                case 94:                    // LD E,(HL)
                    cycle+=7;
                    E=memory[(H<<8)|L];
                    break;
                case 95:                    // LD E,A
                    cycle+=4;
                    E=A;
                    break;
                case 96:                    // LD H,B
                    cycle+=4;
                    H=B;
                    break;
                case 97:                    // LD H,C
                    cycle+=4;
                    H=C;
                    break;
                case 98:                    // LD H,D
                    cycle+=4;
                    H=D;
                    break;
                case 99:                    // LD H,E
                    cycle+=4;
                    H=E;
                    break;
                case 100:                   // LD H,H
                    cycle+=4;
                    break;
                case 101:                   // LD H,L
                    cycle+=4;
                    H=L;
                    break;
                // The index is evaluated before the assignment, so the address uses the old H; H
                // then takes the loaded byte.
                case 102:                   // LD H,(HL)
                    cycle+=7;
                    H=memory[(H<<8)|L];
                    break;
                case 103:                   // LD H,A
                    cycle+=4;
                    H=A;
                    break;
                case 104:                   // LD L,B
                    cycle+=4;
                    L=B;
                    break;
                case 105:                   // LD L,C
                    cycle+=4;
                    L=C;
                    break;
                case 106:                   // LD L,D
                    cycle+=4;
                    L=D;
                    break;
                case 107:                   // LD L,E
                    cycle+=4;
                    L=E;
                    break;
                case 108:                   // LD L,H
                    cycle+=4;
                    L=H;
                    break;
                case 109:                   // LD L,L
                    cycle+=4;
                    break;
                // As with LD H,(HL), the address uses the old L before L is overwritten.
                case 110:                   // LD L,(HL)
                    cycle+=7;
                    L=memory[(H<<8)|L];
                    break;
                case 111:                   // LD L,A
                    cycle+=4;
                    L=A;
                    break;
                // Stores to (HL) cost 7 and change no flags.
                case 112:                   // LD (HL),B
                    cycle+=7;
                    memory[(H<<8)|L]=B;
                    break;
                case 113:                   // LD (HL),C
                    cycle+=7;
                    memory[(H<<8)|L]=C;
                    break;
                case 114:                   // LD (HL),D
                    cycle+=7;
                    memory[(H<<8)|L]=D;
                    break;
                case 115:                   // LD (HL),E
                    cycle+=7;
                    memory[(H<<8)|L]=E;
                    break;
                // Stores H at the address that H itself helps form; the stored byte equals the
                // high byte of its own address.
                case 116:                   // LD (HL),H
                    cycle+=7;
                    memory[(H<<8)|L]=H;
                    break;
                case 117:                   // LD (HL),L
                    cycle+=7;
                    memory[(H<<8)|L]=L;
                    break;
                // HALT steps PC back onto its own opcode and stops the loop by setting halted.
                // When an interrupt ends the halt, checkInterrupt sees the 0x76 byte at PC and
                // steps past it.
                case 118:                   // HALT
                    cycle+=4;
                    halted=true;
                    PC--;
                    break;
                case 119:                   // LD (HL),A
                    cycle+=7;
                    memory[(H<<8)|L]=A;
                    break;
                case 120:                   // LD A,B
                    cycle+=4;
                    A=B;
                    break;
                case 121:                   // LD A,C
                    cycle+=4;
                    A=C;
                    break;
                case 122:                   // LD A,D
                    cycle+=4;
                    A=D;
                    break;
                case 123:                   // LD A,E
                    cycle+=4;
                    A=E;
                    break;
                case 124:                   // LD A,H
                    cycle+=4;
                    A=H;
                    break;
                case 125:                   // LD A,L
                    cycle+=4;
                    A=L;
                    break;
                case 126:                   // LD A,(HL)
                    cycle+=7;
                    A=memory[(H<<8)|L];
                    break;
                case 127:                   // LD A,A
                    cycle+=4;
                    break;
                // The 8-bit arithmetic opcodes hand the work to addA, adcA, subA and sbcA, which
                // compute both the result and the flags. The case only adds the cost: 4 for a
                // register and 7 for (HL).
                case 128:                   // ADD A,B
                    cycle+=4;
                    addA(B);
                    break;
                case 129:                   // ADD A,C
                    cycle+=4;
                    addA(C);
                    break;
                case 130:                   // ADD A,D
                    cycle+=4;
                    addA(D);
                    break;
                case 131:                   // ADD A,E
                    cycle+=4;
                    addA(E);
                    break;
                case 132:                   // ADD A,H
                    cycle+=4;
                    addA(H);
                    break;
                case 133:                   // ADD A,L
                    cycle+=4;
                    addA(L);
                    break;
                // The (HL) operand is read before addA runs, so the helper never sees the address.
                case 134:                   // ADD A,(HL)
                    cycle+=7;
                    addA(memory[(H<<8)|L]);
                    break;
                case 135:                   // ADD A,A
                    cycle+=4;
                    addA(A);
                    break;
                // ADC forms pass the operand to adcA, which reads the carry from F itself.
                case 136:                   // ADC A,B
                    cycle+=4;
                    adcA(B);
                    break;
                case 137:                   // ADC A,C
                    cycle+=4;
                    adcA(C);
                    break;
                case 138:                   // ADC A,D
                    cycle+=4;
                    adcA(D);
                    break;
                case 139:                   // ADC A,E
                    cycle+=4;
                    adcA(E);
                    break;
                case 140:                   // ADC A,H
                    cycle+=4;
                    adcA(H);
                    break;
                case 141:                   // ADC A,L
                    cycle+=4;
                    adcA(L);
                    break;
                case 142:                   // ADC A,(HL)
                    cycle+=7;
                    adcA(memory[(H<<8)|L]);
                    break;
                case 143:                   // ADC A,A
                    cycle+=4;
                    adcA(A);
                    break;
                // SUB forms pass the operand to subA, which sets N and reports a borrow in carry
                // and P/V.
                case 144:                   // SUB B
                    cycle+=4;
                    subA(B);
                    break;
                case 145:                   // SUB C
                    cycle+=4;
                    subA(C);
                    break;
                case 146:                   // SUB D
                    cycle+=4;
                    subA(D);
                    break;
                case 147:                   // SUB E
                    cycle+=4;
                    subA(E);
                    break;
                case 148:                   // SUB H
                    cycle+=4;
                    subA(H);
                    break;
                case 149:                   // SUB L
                    cycle+=4;
                    subA(L);
                    break;
                case 150:                   // SUB (HL)
                    cycle+=7;
                    subA(memory[(H<<8)|L]);
                    break;
                case 151:                   // SUB A
                    cycle+=4;
                    subA(A);
                    break;
                // SBC forms pass the operand to sbcA, which subtracts the old carry as well.
                case 152:                   // SBC B
                    cycle+=4;
                    sbcA(B);
                    break;
                case 153:                   // SBC C
                    cycle+=4;
                    sbcA(C);
                    break;
                case 154:                   // SBC D
                    cycle+=4;
                    sbcA(D);
                    break;
                case 155:                   // SBC E
                    cycle+=4;
                    sbcA(E);
                    break;
                case 156:                   // SBC H
                    cycle+=4;
                    sbcA(H);
                    break;
                case 157:                   // SBC L
                    cycle+=4;
                    sbcA(L);
                    break;
                case 158:                   // SBC (HL)
                    cycle+=7;
                    sbcA(memory[(H<<8)|L]);
                    break;
                case 159:                   // SBC A
                    cycle+=4;
                    sbcA(A);
                    break;
                // AND sets half-carry, clears subtract and carry, and takes S, Z, parity and bits
                // 5 and 3 from SZP.
                case 160:                   // AND B
                    cycle+=4;
                    A&=B;
                    F=(byte)(SZP[A]|HF);
                    break;
                case 161:                   // AND C
                    cycle+=4;
                    A&=C;
                    F=(byte)(SZP[A]|HF);
                    break;
                case 162:                   // AND D
                    cycle+=4;
                    A&=D;
                    F=(byte)(SZP[A]|HF);
                    break;
                case 163:                   // AND E
                    cycle+=4;
                    A&=E;
                    F=(byte)(SZP[A]|HF);
                    break;
                case 164:                   // AND H
                    cycle+=4;
                    A&=H;
                    F=(byte)(SZP[A]|HF);
                    break;
                case 165:                   // AND L
                    cycle+=4;
                    A&=L;
                    F=(byte)(SZP[A]|HF);
                    break;
                // Same flag rule as the register ANDs, with the operand read from (HL) for 7
                // cycles.
                case 166:                   // AND (HL)
                    cycle+=7;
                    A&=memory[(H<<8)|L];
                    F=(byte)(SZP[A]|HF);
                    break;
                case 167:                   // AND A
                    cycle+=4;
                    F=(byte)(SZP[A]|HF);
                    break;
                // XOR and OR replace F with SZP alone, so H, N and carry end up clear.
                case 168:                   // XOR B
                    cycle+=4;
                    A^=B;
                    F=SZP[A];
                    break;
                case 169:                   // XOR C
                    cycle+=4;
                    A^=C;
                    F=SZP[A];
                    break;
                case 170:                   // XOR D
                    cycle+=4;
                    A^=D;
                    F=SZP[A];
                    break;
                case 171:                   // XOR E
                    cycle+=4;
                    A^=E;
                    F=SZP[A];
                    break;
                case 172:                   // XOR H
                    cycle+=4;
                    A^=H;
                    F=SZP[A];
                    break;
                case 173:                   // XOR L
                    cycle+=4;
                    A^=L;
                    F=SZP[A];
                    break;
                case 174:                   // XOR (HL)
                    cycle+=7;
                    A^=memory[(H<<8)|L];
                    F=SZP[A];
                    break;
                // A^A is always zero, so F becomes SZP[0]: Z and P/V set and everything else clear
                // (0x44).
                case 175:                   // XOR A
                    cycle+=4;
                    A^=A;
                    F=SZP[A];
                    break;
                case 176:                   // OR B
                    cycle+=4;
                    A|=B;
                    F=SZP[A];
                    break;
                case 177:                   // OR C
                    cycle+=4;
                    A|=C;
                    F=SZP[A];
                    break;
                case 178:                   // OR D
                    cycle+=4;
                    A|=D;
                    F=SZP[A];
                    break;
                case 179:                   // OR E
                    cycle+=4;
                    A|=E;
                    F=SZP[A];
                    break;
                case 180:                   // OR H
                    cycle+=4;
                    A|=H;
                    F=SZP[A];
                    break;
                case 181:                   // OR L
                    cycle+=4;
                    A|=L;
                    F=SZP[A];
                    break;
                case 182:                   // OR (HL)
                    cycle+=7;
                    A|=memory[(H<<8)|L];
                    F=SZP[A];
                    break;
                case 183:                   // OR A
                    cycle+=4;
                    F=SZP[A];
                    break;
                // Compare without storing. The int difference supplies S, Z and bits 5 and 3
                // through SZ, and bit 4 of A^result^B gives half-carry. For A=0x10 and B=0x01 the
                // difference is 0x0F and 0x10^0x0F^0x01=0x1E, so H is set. When B exceeds A, carry
                // and P/V are set together through CVPF.
                case 184:                   // CP B
                    cycle+=4;
                    result=A-B;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^B)&HF));
                    if(B>A) F|=CVPF;
                    break;
                case 185:                   // CP C
                    cycle+=4;
                    result=A-C;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^C)&HF));
                    if(C>A) F|=CVPF;
                    break;
                case 186:                   // CP D
                    cycle+=4;
                    result=A-D;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^D)&HF));
                    if(D>A) F|=CVPF;
                    break;
                case 187:                   // CP E
                    cycle+=4;
                    result=A-E;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^E)&HF));
                    if(E>A) F|=CVPF;
                    break;
                case 188:                   // CP H
                    cycle+=4;
                    result=A-H;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^H)&HF));
                    if(H>A) F|=CVPF;
                    break;
                case 189:                   // CP L
                    cycle+=4;
                    result=A-L;
                    F=(byte)(SZ[(byte)result]|NF|((A^result^L)&HF));
                    if(L>A) F|=CVPF;
                    break;
                // The (HL) form calls cpA, which uses the same formula as the inline register
                // compares above.
                case 190:                   // CP (HL)
                    cycle+=7;
                    cpA(memory[(H<<8)|L]);
                    break;
                // A-A is zero, so the flags are written directly: Z and N, nothing else.
                case 191:                   // CP A
                    cycle+=4;
                    F=(byte)(ZF|NF);
                    break;
                // Conditional returns cost 5 when skipped and 11 when taken.
                case 192:                   // RET NZ
                    cycle+=5;
                    if((F&ZF)==0)
                    {
                        cycle+=6;
                        // The two SP++ reads are evaluated left to right, so the byte at SP
                        // becomes the low half and the byte at SP+1 the high half.
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // POP reads the low byte first into C, then B, advancing SP by two; flags are
                // untouched.
                case 193:                   // POP BC
                    cycle+=10;
                    C=memory[SP++];
                    B=memory[SP++];
                    break;
                // JP cc costs 10 either way. On a jump the operand is read little-endian in place;
                // otherwise PC just skips its two bytes.
                case 194:                   // JP NZ, dddd
                    cycle+=10;
                    if((F&ZF)==0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                case 195:                   // JP dddd
                    cycle+=10;
                    // peekw reads the operand at PC and the result replaces PC outright, so there
                    // is no step past the operand.
                    PC=peekw(PC);
                    break;
                // A taken conditional call adds 7, reaching the same 17 as the unconditional CALL.
                case 196:                   // CALL NZ,dddd
                    cycle+=10;
                    if((F&ZF)==0)
                    {
                        cycle+=7;
                        SP-=2;
                        // The return address is PC+2, the byte after the operand. pokew pushes it
                        // low byte at SP and high at SP+1 before PC is loaded from the operand.
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // The push stores the high byte first at the higher address, which leaves the pair
                // little-endian on the stack, the layout POP and peekw read back.
                case 197:                   // PUSH BC
                    cycle+=11;
                    memory[--SP]=B;
                    memory[--SP]=C;
                    break;
                case 198:                   // ADD A,nn
                    cycle+=7;
                    addA(memory[PC++]);
                    break;
                // RST pushes a PC already advanced past its one-byte opcode, so the handler
                // returns to the next instruction. The eight RST cases differ only in the fixed
                // target.
                case 199:                   // RST 00
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0000;
                    break;
                // Returns when Z is set, with the same 5/11 cost split.
                case 200:                   // RET Z
                    cycle+=5;
                    if((F&ZF)!=0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // Unconditional return: the same little-endian pop as the conditional forms, for a
                // flat 10.
                case 201:                   // RET
                    cycle+=10;
                    PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    break;
                // Jumps when Z is set; the cost is 10 whether or not the jump is taken.
                case 202:                   // JP Z, dddd
                    cycle+=10;
                    if((F&ZF)!=0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // The CB group's base cost of 8 is added here for every sub-opcode. (HL) forms add
                // 7 more for 15, and BIT (HL) adds 4 for 12.
                case 203:                   // CB prefix
                    cycle+=8;
                    // The second byte selects the operation in its upper bits and the operand in
                    // its low three: 0 to 7 mean B, C, D, E, H, L, (HL) and A, and every group of
                    // eight below follows that order.
                    switch(memory[PC++])
                    {
                        // The rotate and shift helpers return the new byte and write all of F
                        // themselves, so each case just assigns the result back to its operand.
                        case 0:                        // RLC B
                            B=rlc(B);
                            break;
                        case 1:                        // RLC C
                            C=rlc(C);
                            break;
                        case 2:                        // RLC D
                            D=rlc(D);
                            break;
                        case 3:                        // RLC E
                            E=rlc(E);
                            break;
                        case 4:                        // RLC H
                            H=rlc(H);
                            break;
                        case 5:                        // RLC L
                            L=rlc(L);
                            break;
                        case 6:                        // RLC (HL)
                            // Read-modify-write on memory: the helper gets the byte and returns
                            // the rotated one, which goes back to the same (HL) address.
                            cycle+=7;
                            memory[(H<<8)|L]=rlc(memory[(H<<8)|L]);
                            break;
                        case 7:                        // RLC A
                            A=rlc(A);
                            break;
                        // rrc copies bit 0 into both bit 7 and carry.
                        case 8:                        // RRC B
                            B=rrc(B);
                            break;
                        case 9:                        // RRC C
                            C=rrc(C);
                            break;
                        case 10:                       // RRC D
                            D=rrc(D);
                            break;
                        case 11:                       // RRC E
                            E=rrc(E);
                            break;
                        case 12:                       // RRC H
                            H=rrc(H);
                            break;
                        case 13:                       // RRC L
                            L=rrc(L);
                            break;
                        case 14:                       // RRC (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=rrc(memory[(H<<8)|L]);
                            break;
                        case 15:                       // RRC A
                            A=rrc(A);
                            break;
                        // rl rotates through the carry, so the old carry enters bit 0.
                        case 16:                       // RL B
                            B=rl(B);
                            break;
                        case 17:                       // RL C
                            C=rl(C);
                            break;
                        case 18:                       // RL D
                            D=rl(D);
                            break;
                        case 19:                       // RL E
                            E=rl(E);
                            break;
                        case 20:                       // RL H
                            H=rl(H);
                            break;
                        case 21:                       // RL L
                            L=rl(L);
                            break;
                        case 22:                       // RL (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=rl(memory[(H<<8)|L]);
                            break;
                        case 23:                       // RL A
                            A=rl(A);
                            break;
                        // rr rotates through the carry the other way, so the old carry enters bit
                        // 7.
                        case 24:                       // RR B
                            B=rr(B);
                            break;
                        case 25:                       // RR C
                            C=rr(C);
                            break;
                        case 26:                       // RR D
                            D=rr(D);
                            break;
                        case 27:                       // RR E
                            E=rr(E);
                            break;
                        case 28:                       // RR H
                            H=rr(H);
                            break;
                        case 29:                       // RR L
                            L=rr(L);
                            break;
                        case 30:                       // RR (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=rr(memory[(H<<8)|L]);
                            break;
                        case 31:                       // RR A
                            A=rr(A);
                            break;
                        // sla shifts left with a zero entering bit 0.
                        case 32:                       // SLA B
                            B=sla(B);
                            break;
                        case 33:                       // SLA C
                            C=sla(C);
                            break;
                        case 34:                       // SLA D
                            D=sla(D);
                            break;
                        case 35:                       // SLA E
                            E=sla(E);
                            break;
                        case 36:                       // SLA H
                            H=sla(H);
                            break;
                        case 37:                       // SLA L
                            L=sla(L);
                            break;
                        case 38:                       // SLA (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=sla(memory[(H<<8)|L]);
                            break;
                        case 39:                       // SLA A
                            A=sla(A);
                            break;
                        // sra shifts right and keeps the sign bit.
                        case 40:                       // SRA B
                            B=sra(B);
                            break;
                        case 41:                       // SRA C
                            C=sra(C);
                            break;
                        case 42:                       // SRA D
                            D=sra(D);
                            break;
                        case 43:                       // SRA E
                            E=sra(E);
                            break;
                        case 44:                       // SRA H
                            H=sra(H);
                            break;
                        case 45:                       // SRA L
                            L=sra(L);
                            break;
                        case 46:                       // SRA (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=sra(memory[(H<<8)|L]);
                            break;
                        case 47:                       // SRA A
                            A=sra(A);
                            break;
                        // sll shifts left with a one entering bit 0.
                        case 48:                       // SLL B
                            B=sll(B);
                            break;
                        case 49:                       // SLL C
                            C=sll(C);
                            break;
                        case 50:                       // SLL D
                            D=sll(D);
                            break;
                        case 51:                       // SLL E
                            E=sll(E);
                            break;
                        case 52:                       // SLL H
                            H=sll(H);
                            break;
                        case 53:                       // SLL L
                            L=sll(L);
                            break;
                        case 54:                       // SLL (HL)
                            cycle+=7;
                            memory[(H<<8)|L]=sll(memory[(H<<8)|L]);
                            break;
                        case 55:                       // SLL A
                            A=sll(A);
                            break;
                        // SRL has no helper. Bit 0 goes to the carry, a zero enters bit 7, and F
                        // is rebuilt from SZP, so H and N end up clear. B=0x81 becomes 0x40 with
                        // carry set.
                        case 56:                       // SRL B
                            tmp=(byte)(B&CF);
                            B>>=1;
                            F=(byte)(SZP[B]|tmp);
                            break;
                        case 57:                       // SRL C
                            tmp=(byte)(C&CF);
                            C>>=1;
                            F=(byte)(SZP[C]|tmp);
                            break;
                        case 58:                       // SRL D
                            tmp=(byte)(D&CF);
                            D>>=1;
                            F=(byte)(SZP[D]|tmp);
                            break;
                        case 59:                       // SRL E
                            tmp=(byte)(E&CF);
                            E>>=1;
                            F=(byte)(SZP[E]|tmp);
                            break;
                        case 60:                       // SRL H
                            tmp=(byte)(H&CF);
                            H>>=1;
                            F=(byte)(SZP[H]|tmp);
                            break;
                        case 61:                       // SRL L
                            tmp=(byte)(L&CF);
                            L>>=1;
                            F=(byte)(SZP[L]|tmp);
                            break;
                        // The address goes into the static tmp1 once. The shift happens in place,
                        // and the flags are looked up from the stored result.
                        case 62:                       // SRL (HL)
                            cycle+=7;
                            tmp1=(ushort)((H<<8)|L);
                            tmp=(byte)(memory[tmp1]&CF);
                            memory[tmp1]>>=1;
                            F=(byte)(SZP[memory[tmp1]]|tmp);
                            break;
                        case 63:                       // SRL A
                            tmp=(byte)(A&CF);
                            A>>=1;
                            F=(byte)(SZP[A]|tmp);
                            break;
                        // BIT writes only flags; the constant is the mask of the bit under test,
                        // so the eight groups differ only in that constant.
                        case 64:                       // BIT 0,B
                            bit(0x01,B);
                            break;
                        case 65:                       // BIT 0,C
                            bit(0x01,C);
                            break;
                        case 66:                       // BIT 0,D
                            bit(0x01,D);
                            break;
                        case 67:                       // BIT 0,E
                            bit(0x01,E);
                            break;
                        case 68:                       // BIT 0,H
                            bit(0x01,H);
                            break;
                        case 69:                       // BIT 0,L
                            bit(0x01,L);
                            break;
                        // BIT (HL) adds 4 to the group's base 8, for 12 in total.
                        case 70:                       // BIT 0,(HL)
                            cycle+=4;
                            bit(0x01,memory[(H<<8)|L]);
                            break;
                        case 71:                       // BIT 0,A
                            bit(0x01,A);
                            break;
                        // Testing bit 1 or bit 2 can never set S or bits 5 and 3, because bit()
                        // copies those flags only from the masked value.
                        case 72:                       // BIT 1,B
                            bit(0x02,B);
                            break;
                        case 73:                       // BIT 1,C
                            bit(0x02,C);
                            break;
                        case 74:                       // BIT 1,D
                            bit(0x02,D);
                            break;
                        case 75:                       // BIT 1,E
                            bit(0x02,E);
                            break;
                        case 76:                       // BIT 1,H
                            bit(0x02,H);
                            break;
                        case 77:                       // BIT 1,L
                            bit(0x02,L);
                            break;
                        case 78:                       // BIT 1,(HL)
                            cycle+=4;
                            bit(0x02,memory[(H<<8)|L]);
                            break;
                        case 79:                       // BIT 1,A
                            bit(0x02,A);
                            break;
                        case 80:                       // BIT 2,B
                            bit(0x04,B);
                            break;
                        case 81:                       // BIT 2,C
                            bit(0x04,C);
                            break;
                        case 82:                       // BIT 2,D
                            bit(0x04,D);
                            break;
                        case 83:                       // BIT 2,E
                            bit(0x04,E);
                            break;
                        case 84:                       // BIT 2,H
                            bit(0x04,H);
                            break;
                        case 85:                       // BIT 2,L
                            bit(0x04,L);
                            break;
                        case 86:                       // BIT 2,(HL)
                            cycle+=4;
                            bit(0x04,memory[(H<<8)|L]);
                            break;
                        case 87:                       // BIT 2,A
                            bit(0x04,A);
                            break;
                        case 88:                       // BIT 3,B
                            bit(0x08,B);
                            break;
                        case 89:                       // BIT 3,C
                            bit(0x08,C);
                            break;
                        case 90:                       // BIT 3,D
                            bit(0x08,D);
                            break;
                        case 91:                       // BIT 3,E
                            bit(0x08,E);
                            break;
                        case 92:                       // BIT 3,H
                            bit(0x08,H);
                            break;
                        case 93:                       // BIT 3,L
                            bit(0x08,L);
                            break;
                        case 94:                       // BIT 3,(HL)
                            cycle+=4;
                            bit(0x08,memory[(H<<8)|L]);
                            break;
                        case 95:                       // BIT 3,A
                            bit(0x08,A);
                            break;
                        case 96:                       // BIT 4,B
                            bit(0x10,B);
                            break;
                        case 97:                       // BIT 4,C
                            bit(0x10,C);
                            break;
                        case 98:                       // BIT 4,D
                            bit(0x10,D);
                            break;
                        case 99:                       // BIT 4,E
                            bit(0x10,E);
                            break;
                        case 100:                      // BIT 4,H
                            bit(0x10,H);
                            break;
                        case 101:                      // BIT 4,L
                            bit(0x10,L);
                            break;
                        case 102:                      // BIT 4,(HL)
                            cycle+=4;
                            bit(0x10,memory[(H<<8)|L]);
                            break;
                        case 103:                      // BIT 4,A
                            bit(0x10,A);
                            break;
                        case 104:                      // BIT 5,B
                            bit(0x20,B);
                            break;
                        case 105:                      // BIT 5,C
                            bit(0x20,C);
                            break;
                        case 106:                      // BIT 5,D
                            bit(0x20,D);
                            break;
                        case 107:                      // BIT 5,E
                            bit(0x20,E);
                            break;
                        case 108:                      // BIT 5,H
                            bit(0x20,H);
                            break;
                        case 109:                      // BIT 5,L
                            bit(0x20,L);
                            break;
                        case 110:                      // BIT 5,(HL)
                            cycle+=4;
                            bit(0x20,memory[(H<<8)|L]);
                            break;
                        case 111:                      // BIT 5,A
                            bit(0x20,A);
                            break;
                        case 112:                      // BIT 6,B
                            bit(0x40,B);
                            break;
                        case 113:                      // BIT 6,C
                            bit(0x40,C);
                            break;
                        case 114:                      // BIT 6,D
                            bit(0x40,D);
                            break;
                        case 115:                      // BIT 6,E
                            bit(0x40,E);
                            break;
                        case 116:                      // BIT 6,H
                            bit(0x40,H);
                            break;
                        case 117:                      // BIT 6,L
                            bit(0x40,L);
                            break;
                        case 118:                      // BIT 6,(HL)
                            cycle+=4;
                            bit(0x40,memory[(H<<8)|L]);
                            break;
                        case 119:                      // BIT 6,A
                            bit(0x40,A);
                            break;
                        // Testing bit 7 can set S, because the masked value keeps bit 7.
                        case 120:                      // BIT 7,B
                            bit(0x80,B);
                            break;
                        case 121:                      // BIT 7,C
                            bit(0x80,C);
                            break;
                        case 122:                      // BIT 7,D
                            bit(0x80,D);
                            break;
                        case 123:                      // BIT 7,E
                            bit(0x80,E);
                            break;
                        case 124:                      // BIT 7,H
                            bit(0x80,H);
                            break;
                        case 125:                      // BIT 7,L
                            bit(0x80,L);
                            break;
                        case 126:                      // BIT 7,(HL)
                            cycle+=4;
                            bit(0x80,memory[(H<<8)|L]);
                            break;
                        case 127:                      // BIT 7,A
                            bit(0x80,A);
                            break;
                        // RES and SET change only the operand, never F. The constant is the
                        // complement of the bit mask for RES and the mask itself for SET.
                        case 128:                      // RES 0,B
                            B&=0xFE;
                            break;
                        case 129:                      // RES 0,C
                            C&=0xFE;
                            break;
                        case 130:                      // RES 0,D
                            D&=0xFE;
                            break;
                        case 131:                      // RES 0,E
                            E&=0xFE;
                            break;
                        case 132:                      // RES 0,H
                            H&=0xFE;
                            break;
                        case 133:                      // RES 0,L
                            L&=0xFE;
                            break;
                        // The (HL) form clears the bit in place in memory for 15 cycles in total.
                        case 134:                      // RES 0,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xFE;
                            break;
                        case 135:                      // RES 0,A
                            A&=0xFE;
                            break;
                        case 136:                      // RES 1,B
                            B&=0xFD;
                            break;
                        case 137:                      // RES 1,C
                            C&=0xFD;
                            break;
                        case 138:                      // RES 1,D
                            D&=0xFD;
                            break;
                        case 139:                      // RES 1,E
                            E&=0xFD;
                            break;
                        case 140:                      // RES 1,H
                            H&=0xFD;
                            break;
                        case 141:                      // RES 1,L
                            L&=0xFD;
                            break;
                        case 142:                      // RES 1,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xFD;
                            break;
                        case 143:                      // RES 1,A
                            A&=0xFD;
                            break;
                        case 144:                      // RES 2,B
                            B&=0xFB;
                            break;
                        case 145:                      // RES 2,C
                            C&=0xFB;
                            break;
                        case 146:                      // RES 2,D
                            D&=0xFB;
                            break;
                        case 147:                      // RES 2,E
                            E&=0xFB;
                            break;
                        case 148:                      // RES 2,H
                            H&=0xFB;
                            break;
                        case 149:                      // RES 2,L
                            L&=0xFB;
                            break;
                        case 150:                      // RES 2,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xFB;
                            break;
                        case 151:                      // RES 2,A
                            A&=0xFB;
                            break;
                        case 152:                      // RES 3,B
                            B&=0xF7;
                            break;
                        case 153:                      // RES 3,C
                            C&=0xF7;
                            break;
                        case 154:                      // RES 3,D
                            D&=0xF7;
                            break;
                        case 155:                      // RES 3,E
                            E&=0xF7;
                            break;
                        case 156:                      // RES 3,H
                            H&=0xF7;
                            break;
                        case 157:                      // RES 3,L
                            L&=0xF7;
                            break;
                        case 158:                      // RES 3,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xF7;
                            break;
                        case 159:                      // RES 3,A
                            A&=0xF7;
                            break;
                        case 160:                      // RES 4,B
                            B&=0xEF;
                            break;
                        case 161:                      // RES 4,C
                            C&=0xEF;
                            break;
                        case 162:                      // RES 4,D
                            D&=0xEF;
                            break;
                        case 163:                      // RES 4,E
                            E&=0xEF;
                            break;
                        case 164:                      // RES 4,H
                            H&=0xEF;
                            break;
                        case 165:                      // RES 4,L
                            L&=0xEF;
                            break;
                        case 166:                      // RES 4,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xEF;
                            break;
                        case 167:                      // RES 4,A
                            A&=0xEF;
                            break;
                        case 168:                      // RES 5,B
                            B&=0xDF;
                            break;
                        case 169:                      // RES 5,C
                            C&=0xDF;
                            break;
                        case 170:                      // RES 5,D
                            D&=0xDF;
                            break;
                        case 171:                      // RES 5,E
                            E&=0xDF;
                            break;
                        case 172:                      // RES 5,H
                            H&=0xDF;
                            break;
                        case 173:                      // RES 5,L
                            L&=0xDF;
                            break;
                        case 174:                      // RES 5,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xDF;
                            break;
                        case 175:                      // RES 5,A
                            A&=0xDF;
                            break;
                        case 176:                      // RES 6,B
                            B&=0xBF;
                            break;
                        case 177:                      // RES 6,C
                            C&=0xBF;
                            break;
                        case 178:                      // RES 6,D
                            D&=0xBF;
                            break;
                        case 179:                      // RES 6,E
                            E&=0xBF;
                            break;
                        case 180:                      // RES 6,H
                            H&=0xBF;
                            break;
                        case 181:                      // RES 6,L
                            L&=0xBF;
                            break;
                        case 182:                      // RES 6,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0xBF;
                            break;
                        case 183:                      // RES 6,A
                            A&=0xBF;
                            break;
                        case 184:                      // RES 7,B
                            B&=0x7F;
                            break;
                        case 185:                      // RES 7,C
                            C&=0x7F;
                            break;
                        case 186:                      // RES 7,D
                            D&=0x7F;
                            break;
                        case 187:                      // RES 7,E
                            E&=0x7F;
                            break;
                        case 188:                      // RES 7,H
                            H&=0x7F;
                            break;
                        case 189:                      // RES 7,L
                            L&=0x7F;
                            break;
                        case 190:                      // RES 7,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]&=0x7F;
                            break;
                        case 191:                      // RES 7,A
                            A&=0x7F;
                            break;
                        // SET ORs the bit into the operand without touching flags; (HL) forms
                        // again add 7 to the base 8.
                        case 192:                      // SET 0,B
                            B|=0x01;
                            break;
                        case 193:                      // SET 0,C
                            C|=0x01;
                            break;
                        case 194:                      // SET 0,D
                            D|=0x01;
                            break;
                        case 195:                      // SET 0,E
                            E|=0x01;
                            break;
                        case 196:                      // SET 0,H
                            H|=0x01;
                            break;
                        case 197:                      // SET 0,L
                            L|=0x01;
                            break;
                        case 198:                      // SET 0,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x01;
                            break;
                        case 199:                      // SET 0,A
                            A|=0x01;
                            break;
                        case 200:                      // SET 1,B
                            B|=0x02;
                            break;
                        case 201:                      // SET 1,C
                            C|=0x02;
                            break;
                        case 202:                      // SET 1,D
                            D|=0x02;
                            break;
                        case 203:                      // SET 1,E
                            E|=0x02;
                            break;
                        case 204:                      // SET 1,H
                            H|=0x02;
                            break;
                        case 205:                      // SET 1,L
                            L|=0x02;
                            break;
                        case 206:                      // SET 1,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x02;
                            break;
                        case 207:                      // SET 1,A
                            A|=0x02;
                            break;
                        case 208:                      // SET 2,B
                            B|=0x04;
                            break;
                        case 209:                      // SET 2,C
                            C|=0x04;
                            break;
                        case 210:                      // SET 2,D
                            D|=0x04;
                            break;
                        case 211:                      // SET 2,E
                            E|=0x04;
                            break;
                        case 212:                      // SET 2,H
                            H|=0x04;
                            break;
                        case 213:                      // SET 2,L
                            L|=0x04;
                            break;
                        case 214:                      // SET 2,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x04;
                            break;
                        case 215:                      // SET 2,A
                            A|=0x04;
                            break;
                        case 216:                      // SET 3,B
                            B|=0x08;
                            break;
                        case 217:                      // SET 3,C
                            C|=0x08;
                            break;
                        case 218:                      // SET 3,D
                            D|=0x08;
                            break;
                        case 219:                      // SET 3,E
                            E|=0x08;
                            break;
                        case 220:                      // SET 3,H
                            H|=0x08;
                            break;
                        case 221:                      // SET 3,L
                            L|=0x08;
                            break;
                        case 222:                      // SET 3,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x08;
                            break;
                        case 223:                      // SET 3,A
                            A|=0x08;
                            break;
                        case 224:                      // SET 4,B
                            B|=0x10;
                            break;
                        case 225:                      // SET 4,C
                            C|=0x10;
                            break;
                        case 226:                      // SET 4,D
                            D|=0x10;
                            break;
                        case 227:                      // SET 4,E
                            E|=0x10;
                            break;
                        case 228:                      // SET 4,H
                            H|=0x10;
                            break;
                        case 229:                      // SET 4,L
                            L|=0x10;
                            break;
                        case 230:                      // SET 4,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x10;
                            break;
                        case 231:                      // SET 4,A
                            A|=0x10;
                            break;
                        case 232:                      // SET 5,B
                            B|=0x20;
                            break;
                        case 233:                      // SET 5,C
                            C|=0x20;
                            break;
                        case 234:                      // SET 5,D
                            D|=0x20;
                            break;
                        case 235:                      // SET 5,E
                            E|=0x20;
                            break;
                        case 236:                      // SET 5,H
                            H|=0x20;
                            break;
                        case 237:                      // SET 5,L
                            L|=0x20;
                            break;
                        case 238:                      // SET 5,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x20;
                            break;
                        case 239:                      // SET 5,A
                            A|=0x20;
                            break;
                        case 240:                      // SET 6,B
                            B|=0x40;
                            break;
                        case 241:                      // SET 6,C
                            C|=0x40;
                            break;
                        case 242:                      // SET 6,D
                            D|=0x40;
                            break;
                        case 243:                      // SET 6,E
                            E|=0x40;
                            break;
                        case 244:                      // SET 6,H
                            H|=0x40;
                            break;
                        case 245:                      // SET 6,L
                            L|=0x40;
                            break;
                        case 246:                      // SET 6,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x40;
                            break;
                        case 247:                      // SET 6,A
                            A|=0x40;
                            break;
                        case 248:                      // SET 7,B
                            B|=0x80;
                            break;
                        case 249:                      // SET 7,C
                            C|=0x80;
                            break;
                        case 250:                      // SET 7,D
                            D|=0x80;
                            break;
                        case 251:                      // SET 7,E
                            E|=0x80;
                            break;
                        case 252:                      // SET 7,H
                            H|=0x80;
                            break;
                        case 253:                      // SET 7,L
                            L|=0x80;
                            break;
                        case 254:                      // SET 7,(HL)
                            cycle+=7;
                            memory[(H<<8)|L]|=0x80;
                            break;
                        case 255:                      // SET 7,A
                            A|=0x80;
                            break;
                    }
                    break;
                // Calls when Z is set: 17 cycles when taken, 10 when not, with the same push as
                // CALL NZ.
                case 204:                   // CALL Z,dddd
                    cycle+=10;
                    if((F&ZF)!=0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // The unconditional CALL charges its full 17 at once; the push and jump are the
                // same as in the conditional forms.
                case 205:                   // CALL dddd
                    cycle+=17;
                    SP-=2;
                    pokew(SP,(ushort)(PC+2));
                    PC=peekw(PC);
                    break;
                // Reads the immediate and advances PC before adcA runs, so the helper sees a plain
                // byte.
                case 206:                   // ADC A,nn
                    cycle+=7;
                    adcA(memory[PC++]);
                    break;
                // Same push-and-jump as RST 00, with target 0x0008.
                case 207:                   // RST 8
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0008;
                    break;
                // Returns when carry is clear.
                case 208:                   // RET NC
                    cycle+=5;
                    if((F&CF)==0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // Low byte into E first, then D; SP advances by two.
                case 209:                   // POP DE
                    cycle+=10;
                    E=memory[SP++];
                    D=memory[SP++];
                    break;
                // Jumps when carry is clear; the operand bytes are consumed either way.
                case 210:                   // JP NC, dddd
                    cycle+=10;
                    if((F&CF)==0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // The port number is split across two bytes: A goes as the high byte and the
                // immediate as the low byte, and A is also the value written.
                case 211:                   // OUT (nn),A
                    cycle+=11;
                    portOut(A,memory[PC++],A);
                    break;
                case 212:                   // CALL NC,dddd
                    cycle+=10;
                    if((F&CF)==0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // Same order as PUSH BC: D at the higher address, then E.
                case 213:                   // PUSH DE
                    cycle+=11;
                    memory[--SP]=D;
                    memory[--SP]=E;
                    break;
                // The immediate is read and PC advanced before subA runs.
                case 214:                   // SUB nn
                    cycle+=7;
                    subA(memory[PC++]);
                    break;
                case 215:                   // RST 10
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0010;
                    break;
                // Returns when carry is set.
                case 216:                   // RET C
                    cycle+=5;
                    if((F&CF)!=0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // Swaps BC, DE and HL with their alternates through the static tmp1. AF is not
                // involved and no flags change.
                case 217:                   // EXX
                    cycle+=4;
                    tmp1=(ushort)((B<<8)|C);
                    BC=BC1;
                    BC1=tmp1;
                    tmp1=(ushort)((D<<8)|E);
                    DE=DE1;
                    DE1=tmp1;
                    tmp1=HL;
                    HL=HL1;
                    HL1=tmp1;
                    break;
                // Jumps when carry is set.
                case 218:                   // JP C, dddd
                    cycle+=10;
                    if((F&CF)!=0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // Reads the port with A as the high byte and the immediate as the low byte.
                // portIn_A leaves F alone, unlike the ED IN r,(C) forms.
                case 219:                   // IN A,(nn)
                    cycle+=11;
                    A=portIn_A(memory[PC++]);
                    break;
                // Calls when carry is set; the cost split is the same as the other conditional
                // calls.
                case 220:                   // CALL C,dddd
                    cycle+=10;
                    if((F&CF)!=0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // No cost is added for the prefix here; each inner case charges the whole
                // instruction, for example 14 for LD IX,nnnn. The inner switch consumes the second
                // byte whatever its value.
                case 221:                   // DD Prefix
                    switch(memory[PC++])
                    {
                        // addIX applies the 16-bit add flag rule of ADD HL: S, Z and P/V are kept,
                        // half-carry comes from bit 12 and carry from bit 16.
                        case 9:                     // ADD IX,BC
                            cycle+=15;
                            addIX((ushort)((B<<8)|C));
                            break;
                        // Same as ADD IX,BC with DE as the operand.
                        case 25:                    // ADD IX,DE
                            cycle+=15;
                            addIX((ushort)((D<<8)|E));
                            break;
                        // peekw reads the immediate word and the IX setter splits it into the
                        // halves; PC then skips the operand.
                        case 33:                    // LD IX,nnnn
                            cycle+=14;
                            IX=peekw(PC);
                            PC+=2;
                            break;
                        // Stores IXL at the operand address and IXH at the next one, for 20
                        // cycles.
                        case 34:                    // LD (nnnn),IX
                            cycle+=20;
                            pokew(peekw(PC),(ushort)((IXH<<8)|IXL));
                            PC+=2;
                            break;
                        // 16-bit increment done on the bytes, carrying from IXL into IXH; flags
                        // are untouched.
                        case 35:                    // INC IX
                            cycle+=10;
                            if(IXL==0xff)
                            {
                                IXH++;
                                IXL=0;
                            }
                            else
                            {
                                IXL++;
                            }
                            break;
                        // 8-bit INC and DEC on one half of IX use the same tables as the plain
                        // register forms and keep only the old carry.
                        case 36:                    // INC IXH
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_inc[++IXH]);
                            break;
                        case 37:                    // DEC IXH
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_dec[--IXH]);
                            break;
                        case 38:                    // LD IXH,nn
                            cycle+=11;
                            IXH=memory[PC++];
                            break;
                        // addIX receives IX itself as the operand, so this doubles IX.
                        case 41:                    // ADD IX,IX
                            cycle+=15;
                            addIX((ushort)((IXH<<8)|IXL));
                            break;
                        // Double indirection, as in LD HL,(nnnn): the operand is the address of
                        // the word that is loaded.
                        case 42:                    // LD IX,(nnnn)
                            cycle+=20;
                            IX=peekw(peekw(PC));
                            PC+=2;
                            break;
                        // Byte-wise 16-bit decrement that borrows from IXH when IXL is 0; no flags
                        // change.
                        case 43:                    // DEC IX
                            cycle+=10;
                            if(IXL==0)
                            {
                                IXH--;
                                IXL=0xff;
                            }
                            else
                            {
                                IXL--;
                            }
                            break;
                        case 44:                    // INC IXL
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_inc[++IXL]);
                            break;
                        case 45:                    // DEC IXL
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_dec[--IXL]);
                            break;
                        case 46:                    // LD IXL,nn
                            cycle+=11;
                            IXL=memory[PC++];
                            break;
                        // The address is (IXH<<8)+IXL plus the signed displacement, cast to ushort
                        // so it wraps. IX=0x1000 with displacement 0x80 (-128) gives 0x0F80, and
                        // IX=0x0000 with 0xFF gives 0xFFFF. PC moves past the displacement while
                        // the address is formed.
                        case 52:                    // INC (IX+dd)
                            cycle+=23;
                            F=(byte)((F&CF)|SZHV_inc[++memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]]);
                            break;
                        // Same address formation as INC (IX+dd); the memory byte is decremented in
                        // place and indexes SZHV_dec.
                        case 53:                    // DEC (IX+dd)
                            cycle+=23;
                            F=(byte)((F&CF)|SZHV_dec[--memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]]);
                            break;
                        // Left-to-right evaluation matters here. The index expression reads the
                        // displacement and advances PC before the right side reads the immediate,
                        // matching the DD 36 dd nn byte order.
                        case 54:                    // LD (IX+dd),nn
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=memory[PC++];
                            break;
                        // SP goes into addIX as the operand; the 16-bit flag rule is the same.
                        case 57:                    // ADD IX,SP
                            cycle+=15;
                            addIX(SP);
                            break;
                        // The IX halves act as 8-bit registers in these loads, at 8 cycles each.
                        case 68:                    // LD B,IXH
                            cycle+=8;
                            B=IXH;
                            break;
                        case 69:                    // LD B,IXL
                            cycle+=8;
                            B=IXL;
                            break;
                        // Indexed loads cost 19 and change no flags; the displacement is consumed
                        // while the address is formed.
                        case 70:                    // LD B,(IX+dd)
                            cycle+=19;
                            B=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        case 76:                    // LD C,IXH
                            cycle+=8;
                            C=IXH;
                            break;
                        case 77:                    // LD C,IXL
                            cycle+=8;
                            C=IXL;
                            break;
                        case 78:                    // LD C,(IX+dd)
                            cycle+=19;
                            C=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        case 84:                    // LD D,IXH
                            cycle+=8;
                            D=IXH;
                            break;
                        case 85:                    // LD D,IXL
                            cycle+=8;
                            D=IXL;
                            break;
                        case 86:                    // LD D,(IX+dd)
                            cycle+=19;
                            D=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        case 92:                    // LD E,IXH
                            cycle+=8;
                            E=IXH;
                            break;
                        case 93:                    // LD E,IXL
                            cycle+=8;
                            E=IXL;
                            break;
                        case 94:                    // LD E,(IX+dd)
                            cycle+=19;
                            E=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        // Writes into one half of IX; the other half, and so the rest of IX, is
                        // unchanged.
                        case 96:                    // LD IXH,B
                            cycle+=8;
                            IXH=B;
                            break;
                        case 97:                    // LD IXH,C
                            cycle+=8;
                            IXH=C;
                            break;
                        case 98:                    // LD IXH,D
                            cycle+=8;
                            IXH=D;
                            break;
                        case 99:                    // LD IXH,E
                            cycle+=8;
                            IXH=E;
                            break;
                        // Loading IXH into itself does nothing but cost 8.
                        case 100:                   // LD IXH,IXH
                            cycle+=8;
                            break;
                        case 101:                   // LD IXH,IXL
                            cycle+=8;
                            IXH=IXL;
                            break;
                        // With an (IX+dd) operand the plain H and L are the destination, not IXH
                        // or IXL; the same holds for LD (IX+dd),H and LD (IX+dd),L below.
                        case 102:                   // LD H,(IX+dd)
                            cycle+=19;
                            H=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        case 103:                   // LD IXH,A
                            cycle+=8;
                            IXH=A;
                            break;
                        case 104:                   // LD IXL,B
                            cycle+=8;
                            IXL=B;
                            break;
                        case 105:                   // LD IXL,C
                            cycle+=8;
                            IXL=C;
                            break;
                        case 106:                   // LD IXL,D
                            cycle+=8;
                            IXL=D;
                            break;
                        case 107:                   // LD IXL,E
                            cycle+=8;
                            IXL=E;
                            break;
                        case 108:                   // LD IXL,IXH
                            cycle+=8;
                            IXL=IXH;
                            break;
                        case 109:                   // LD IXL,IXL
                            cycle+=8;
                            break;
                        case 110:                   // LD L,(IX+dd)
                            cycle+=19;
                            L=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        case 111:                   // LD IXL,A
                            cycle+=8;
                            IXL=A;
                            break;
                        // Stores a register at IX plus the displacement; the address wraps within
                        // 16 bits.
                        case 112:                   // LD (IX+dd),B
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=B;
                            break;
                        case 113:                   // LD (IX+dd),C
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=C;
                            break;
                        case 114:                   // LD (IX+dd),D
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=D;
                            break;
                        case 115:                   // LD (IX+dd),E
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=E;
                            break;
                        case 116:                   // LD (IX+dd),H
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=H;
                            break;
                        case 117:                   // LD (IX+dd),L
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=L;
                            break;
                        case 119:                   // LD (IX+dd),A
                            cycle+=19;
                            memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]=A;
                            break;
                        case 124:                   // LD A,IXH
                            cycle+=8;
                            A=IXH;
                            break;
                        case 125:                   // LD A,IXL
                            cycle+=8;
                            A=IXL;
                            break;
                        case 126:                   // LD A,(IX+dd)
                            cycle+=19;
                            A=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            break;
                        // The arithmetic helpers take the IX halves like any other byte operand.
                        case 132:                   // ADD A,IXH
                            cycle+=8;
                            addA(IXH);
                            break;
                        case 133:                   // ADD A,IXL
                            cycle+=8;
                            addA(IXL);
                            break;
                        // The displacement is read and PC advanced before addA sees the memory
                        // byte.
                        case 134:                   // ADD A,(IX+dd)
                            cycle+=19;
                            addA(memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]);
                            break;
                        case 140:                   // ADC A,IXH
                            cycle+=8;
                            adcA(IXH);
                            break;
                        case 141:                   // ADC A,IXL
                            cycle+=8;
                            adcA(IXL);
                            break;
                        case 142:                   // ADC A,(IX+dd)
                            cycle+=19;
                            adcA(memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]);
                            break;
                        case 148:                   // SUB IXH
                            cycle+=8;
                            subA(IXH);
                            break;
                        case 149:                   // SUB IXL
                            cycle+=8;
                            subA(IXL);
                            break;
                        case 150:                   // SUB (IX+dd)
                            cycle+=19;
                            subA(memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]);
                            break;
                        case 156:                   // SBC IXH
                            cycle+=8;
                            sbcA(IXH);
                            break;
                        case 157:                   // SBC IXL
                            cycle+=8;
                            sbcA(IXL);
                            break;
                        case 158:                   // SBC (IX+dd)
                            cycle+=19;
                            sbcA(memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]);
                            break;
                        // Same AND flag rule as the unprefixed forms: SZP plus half-carry.
                        case 164:                   // AND IXH
                            cycle+=8;
                            A&=IXH;
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 165:                   // AND IXL
                            cycle+=8;
                            A&=IXL;
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 166:                   // AND (IX+dd)
                            cycle+=19;
                            A&=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 172:                   // XOR IXH
                            cycle+=8;
                            A^=IXH;
                            F=SZP[A];
                            break;
                        case 173:                   // XOR IXL
                            cycle+=8;
                            A^=IXL;
                            F=SZP[A];
                            break;
                        case 174:                   // XOR (IX+dd)
                            cycle+=19;
                            A^=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            F=SZP[A];
                            break;
                        case 180:                   // OR IXH
                            cycle+=8;
                            A|=IXH;
                            F=SZP[A];
                            break;
                        case 181:                   // OR IXL
                            cycle+=8;
                            A|=IXL;
                            F=SZP[A];
                            break;
                        case 182:                   // OR (IX+dd)
                            cycle+=19;
                            A|=memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])];
                            F=SZP[A];
                            break;
                        // Inline compare with IXH as the operand, using the same flag rule as CP r
                        // in the unprefixed group.
                        case 188:                   // CP IXH
                            cycle+=8;
                            result=A-IXH;
                            F=(byte)(SZ[(byte)result]|NF|((A^result^IXH)&HF));
                            
                            if(IXH>A) F|=CVPF;
                            break;
                        case 189:                   // CP IXL
                            cycle+=8;
                            result=A-IXL;
                            F=(byte)(SZ[(byte)result]|NF|((A^result^IXL)&HF));
                            if(IXL>A) F|=CVPF;
                            break;
                        // The (IX+dd) compare goes through cpA, like CP (HL).
                        case 190:                   // CP (IX+dd)
                            cycle+=19;
                            cpA(memory[(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++])]);
                            break;
                        // The layout is DD CB dd op: the displacement comes before the sub-opcode,
                        // so the address is formed first into tmp1 and the next byte picks the
                        // operation. No cost is added before the sub-opcode; each one charges 23,
                        // or 20 for the BIT range 64 to 127.
                        case 203:               // DDCB Prefix
                            // tmp1 holds the address for the whole sub-opcode, so the read and the
                            // write-back use the same location even though PC has moved on.
                            tmp1=(ushort)((IXH<<8)+IXL+(sbyte)memory[PC++]);
                            switch(memory[PC++])
                            {
                                // Sub-opcodes whose low three bits name a register apply the
                                // operation to the memory byte, store it back and also leave a
                                // copy in that register. Code 6 in each group touches memory only.
                                case 0:                    // RLC B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=rlc(B);
                                    memory[tmp1]=B;
                                    break;
                                case 1:                    // RLC C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=rlc(C);
                                    memory[tmp1]=C;
                                    break;
                                case 2:                    // RLC D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=rlc(D);
                                    memory[tmp1]=D;
                                    break;
                                case 3:                    // RLC E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=rlc(E);
                                    memory[tmp1]=E;
                                    break;
                                case 4:                    // RLC H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=rlc(H);
                                    memory[tmp1]=H;
                                    break;
                                case 5:                    // RLC L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=rlc(L);
                                    memory[tmp1]=L;
                                    break;
                                // The memory-only form passes the byte straight to the helper and
                                // stores the return value back.
                                case 6:                    // RLC (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=rlc(memory[tmp1]);
                                    break;
                                case 7:                    // RLC A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=rlc(A);
                                    memory[tmp1]=A;
                                    break;
                                // RRC with a register copy follows the same load, rotate and store
                                // pattern as RLC above.
                                case 8:                    // RRC B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=rrc(B);
                                    memory[tmp1]=B;
                                    break;
                                case 9:                    // RRC C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=rrc(C);
                                    memory[tmp1]=C;
                                    break;
                                case 10:                   // RRC D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=rrc(D);
                                    memory[tmp1]=D;
                                    break;
                                case 11:                   // RRC E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=rrc(E);
                                    memory[tmp1]=E;
                                    break;
                                case 12:                   // RRC H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=rrc(H);
                                    memory[tmp1]=H;
                                    break;
                                case 13:                   // RRC L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=rrc(L);
                                    memory[tmp1]=L;
                                    break;
                                case 14:                   // RRC (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=rrc(memory[tmp1]);
                                    break;
                                case 15:                   // RRC A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=rrc(A);
                                    memory[tmp1]=A;
                                    break;
                                // rl reads the carry from F before setting it, so the old carry
                                // enters bit 0 of the memory byte.
                                case 16:                   // RL B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=rl(B);
                                    memory[tmp1]=B;
                                    break;
                                case 17:                   // RL C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=rl(C);
                                    memory[tmp1]=C;
                                    break;
                                case 18:                   // RL D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=rl(D);
                                    memory[tmp1]=D;
                                    break;
                                case 19:                   // RL E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=rl(E);
                                    memory[tmp1]=E;
                                    break;
                                case 20:                   // RL H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=rl(H);
                                    memory[tmp1]=H;
                                    break;
                                case 21:                   // RL L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=rl(L);
                                    memory[tmp1]=L;
                                    break;
                                case 22:                   // RL (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=rl(memory[tmp1]);
                                    break;
                                case 23:                   // RL A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=rl(A);
                                    memory[tmp1]=A;
                                    break;
                                case 24:                   // RR B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=rr(B);
                                    memory[tmp1]=B;
                                    break;
                                case 25:                   // RR C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=rr(C);
                                    memory[tmp1]=C;
                                    break;
                                case 26:                   // RR D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=rr(D);
                                    memory[tmp1]=D;
                                    break;
                                case 27:                   // RR E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=rr(E);
                                    memory[tmp1]=E;
                                    break;
                                case 28:                   // RR H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=rr(H);
                                    memory[tmp1]=H;
                                    break;
                                case 29:                   // RR L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=rr(L);
                                    memory[tmp1]=L;
                                    break;
                                case 30:                   // RR (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=rr(memory[tmp1]);
                                    break;
                                case 31:                   // RR A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=rr(A);
                                    memory[tmp1]=A;
                                    break;
                                // SLA forms set F from the shifted byte through the helper; the
                                // register copy does not change the flags.
                                case 32:                   // SLA B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=sla(B);
                                    memory[tmp1]=B;
                                    break;
                                case 33:                   // SLA C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=sla(C);
                                    memory[tmp1]=C;
                                    break;
                                case 34:                   // SLA D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=sla(D);
                                    memory[tmp1]=D;
                                    break;
                                case 35:                   // SLA E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=sla(E);
                                    memory[tmp1]=E;
                                    break;
                                case 36:                   // SLA H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=sla(H);
                                    memory[tmp1]=H;
                                    break;
                                case 37:                   // SLA L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=sla(L);
                                    memory[tmp1]=L;
                                    break;
                                case 38:                   // SLA (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=sla(memory[tmp1]);
                                    break;
                                case 39:                   // SLA A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=sla(A);
                                    memory[tmp1]=A;
                                    break;
                                case 40:                   // SRA B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=sra(B);
                                    memory[tmp1]=B;
                                    break;
                                case 41:                   // SRA C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=sra(C);
                                    memory[tmp1]=C;
                                    break;
                                case 42:                   // SRA D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=sra(D);
                                    memory[tmp1]=D;
                                    break;
                                case 43:                   // SRA E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=sra(E);
                                    memory[tmp1]=E;
                                    break;
                                case 44:                   // SRA H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=sra(H);
                                    memory[tmp1]=H;
                                    break;
                                case 45:                   // SRA L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=sra(L);
                                    memory[tmp1]=L;
                                    break;
                                case 46:                   // SRA (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=sra(memory[tmp1]);
                                    break;
                                case 47:                   // SRA A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=sra(A);
                                    memory[tmp1]=A;
                                    break;
                                // SLL forms shift a one into bit 0 of the memory byte.
                                case 48:                   // SLL B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    B=sll(B);
                                    memory[tmp1]=B;
                                    break;
                                case 49:                   // SLL C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    C=sll(C);
                                    memory[tmp1]=C;
                                    break;
                                case 50:                   // SLL D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    D=sll(D);
                                    memory[tmp1]=D;
                                    break;
                                case 51:                   // SLL E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    E=sll(E);
                                    memory[tmp1]=E;
                                    break;
                                case 52:                   // SLL H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    H=sll(H);
                                    memory[tmp1]=H;
                                    break;
                                case 53:                   // SLL L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    L=sll(L);
                                    memory[tmp1]=L;
                                    break;
                                case 54:                   // SLL (IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=sll(memory[tmp1]);
                                    break;
                                case 55:                   // SLL A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    A=sll(A);
                                    memory[tmp1]=A;
                                    break;
                                // The same inline SRL as the CB group, applied to the memory byte;
                                // the result goes to both B and memory.
                                case 56:                   // SRL B,(IX+dd)
                                    cycle+=23;
                                    B=memory[tmp1];
                                    tmp=(byte)(B&CF);
                                    B>>=1;
                                    F=(byte)(SZP[B]|tmp);
                                    memory[tmp1]=B;
                                    break;
                                case 57:                   // SRL C,(IX+dd)
                                    cycle+=23;
                                    C=memory[tmp1];
                                    tmp=(byte)(C&CF);
                                    C>>=1;
                                    F=(byte)(SZP[C]|tmp);
                                    memory[tmp1]=C;
                                    break;
                                case 58:                   // SRL D,(IX+dd)
                                    cycle+=23;
                                    D=memory[tmp1];
                                    tmp=(byte)(D&CF);
                                    D>>=1;
                                    F=(byte)(SZP[D]|tmp);
                                    memory[tmp1]=D;
                                    break;
                                case 59:                   // SRL E,(IX+dd)
                                    cycle+=23;
                                    E=memory[tmp1];
                                    tmp=(byte)(E&CF);
                                    E>>=1;
                                    F=(byte)(SZP[E]|tmp);
                                    memory[tmp1]=E;
                                    break;
                                case 60:                   // SRL H,(IX+dd)
                                    cycle+=23;
                                    H=memory[tmp1];
                                    tmp=(byte)(H&CF);
                                    H>>=1;
                                    F=(byte)(SZP[H]|tmp);
                                    memory[tmp1]=H;
                                    break;
                                case 61:                   // SRL L,(IX+dd)
                                    cycle+=23;
                                    L=memory[tmp1];
                                    tmp=(byte)(L&CF);
                                    L>>=1;
                                    F=(byte)(SZP[L]|tmp);
                                    memory[tmp1]=L;
                                    break;
                                // The shift happens in place at tmp1 and the flags come from the
                                // stored byte.
                                case 62:                   // SRL (IX+dd)
                                    cycle+=23;
                                    tmp=(byte)(memory[tmp1]&CF);
                                    memory[tmp1]>>=1;
                                    F=(byte)(SZP[memory[tmp1]]|tmp);
                                    break;
                                case 63:                   // SRL A,(IX+dd)
                                    cycle+=23;
                                    A=memory[tmp1];
                                    tmp=(byte)(A&CF);
                                    A>>=1;
                                    F=(byte)(SZP[A]|tmp);
                                    memory[tmp1]=A;
                                    break;
                                // BIT writes no register, so all eight register codes of each BIT
                                // group test the same memory bit. They share one body by falling
                                // through the case labels.
                                case 64:                   // BIT 0,(IX+dd)
                                case 65:
                                case 66:
                                case 67:
                                case 68:
                                case 69:
                                case 70:
                                case 71:
                                    cycle+=20;
                                    bit(0x01,memory[tmp1]);
                                    break;
                                case 72:                   // BIT 1,(IX+dd)
                                case 73:
                                case 74:
                                case 75:
                                case 76:
                                case 77:
                                case 78:
                                case 79:
                                    cycle+=20;
                                    bit(0x02,memory[tmp1]);
                                    break;
                                case 80:                   // BIT 2,(IX+dd)
                                case 81:
                                case 82:
                                case 83:
                                case 84:
                                case 85:
                                case 86:
                                case 87:
                                    cycle+=20;
                                    bit(0x04,memory[tmp1]);
                                    break;
                                case 88:                   // BIT 3,(IX+dd)
                                case 89:
                                case 90:
                                case 91:
                                case 92:
                                case 93:
                                case 94:
                                case 95:
                                    cycle+=20;
                                    bit(0x08,memory[tmp1]);
                                    break;
                                case 96:                   // BIT 4,(IX+dd)
                                case 97:
                                case 98:
                                case 99:
                                case 100:
                                case 101:
                                case 102:
                                case 103:
                                    cycle+=20;
                                    bit(0x10,memory[tmp1]);
                                    break;
                                case 104:                  // BIT 5,(IX+dd)
                                case 105:
                                case 106:
                                case 107:
                                case 108:
                                case 109:
                                case 110:
                                case 111:
                                    cycle+=20;
                                    bit(0x20,memory[tmp1]);
                                    break;
                                case 112:                  // BIT 6,(IX+dd)
                                case 113:
                                case 114:
                                case 115:
                                case 116:
                                case 117:
                                case 118:
                                case 119:
                                    cycle+=20;
                                    bit(0x40,memory[tmp1]);
                                    break;
                                case 120:                  // BIT 7,(IX+dd)
                                case 121:
                                case 122:
                                case 123:
                                case 124:
                                case 125:
                                case 126:
                                case 127:
                                    cycle+=20;
                                    bit(0x80,memory[tmp1]);
                                    break;
                                // RES and SET in this group write the modified byte to memory and,
                                // for register codes, to the register as well. No flags change.
                                case 128:                   // RES 0,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=B;
                                    break;
                                case 129:                   // RES 0,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=C;
                                    break;
                                case 130:                   // RES 0,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=D;
                                    break;
                                case 131:                   // RES 0,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=E;
                                    break;
                                case 132:                   // RES 0,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=H;
                                    break;
                                case 133:                   // RES 0,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=L;
                                    break;
                                // The memory-only RES form changes nothing but the byte at tmp1.
                                case 134:                   // RES 0,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xFE);
                                    break;
                                case 135:                   // RES 0,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xFE);
                                    memory[tmp1]=A;
                                    break;
                                case 136:                   // RES 1,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=B;
                                    break;
                                case 137:                   // RES 1,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=C;
                                    break;
                                case 138:                   // RES 1,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=D;
                                    break;
                                case 139:                   // RES 1,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=E;
                                    break;
                                case 140:                   // RES 1,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=H;
                                    break;
                                case 141:                   // RES 1,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=L;
                                    break;
                                case 142:                   // RES 1,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xFD);
                                    break;
                                case 143:                   // RES 1,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xFD);
                                    memory[tmp1]=A;
                                    break;
                                case 144:                   // RES 2,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=B;
                                    break;
                                case 145:                   // RES 2,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=C;
                                    break;
                                case 146:                   // RES 2,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=D;
                                    break;
                                case 147:                   // RES 2,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=E;
                                    break;
                                case 148:                   // RES 2,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=H;
                                    break;
                                case 149:                   // RES 2,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=L;
                                    break;
                                case 150:                   // RES 2,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xFB);
                                    break;
                                case 151:                   // RES 2,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xFB);
                                    memory[tmp1]=A;
                                    break;
                                case 152:                   // RES 3,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=B;
                                    break;
                                case 153:                   // RES 3,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=C;
                                    break;
                                case 154:                   // RES 3,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=D;
                                    break;
                                case 155:                   // RES 3,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=E;
                                    break;
                                case 156:                   // RES 3,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=H;
                                    break;
                                case 157:                   // RES 3,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=L;
                                    break;
                                case 158:                   // RES 3,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xF7);
                                    break;
                                case 159:                   // RES 3,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xF7);
                                    memory[tmp1]=A;
                                    break;
                                case 160:                   // RES 4,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=B;
                                    break;
                                case 161:                   // RES 4,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=C;
                                    break;
                                case 162:                   // RES 4,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=D;
                                    break;
                                case 163:                   // RES 4,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=E;
                                    break;
                                case 164:                   // RES 4,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=H;
                                    break;
                                case 165:                   // RES 4,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=L;
                                    break;
                                case 166:                   // RES 4,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xEF);
                                    break;
                                case 167:                   // RES 4,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xEF);
                                    memory[tmp1]=A;
                                    break;
                                case 168:                   // RES 5,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=B;
                                    break;
                                case 169:                   // RES 5,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=C;
                                    break;
                                case 170:                   // RES 5,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=D;
                                    break;
                                case 171:                   // RES 5,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=E;
                                    break;
                                case 172:                   // RES 5,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=H;
                                    break;
                                case 173:                   // RES 5,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=L;
                                    break;
                                case 174:                   // RES 5,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xDF);
                                    break;
                                case 175:                   // RES 5,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xDF);
                                    memory[tmp1]=A;
                                    break;
                                case 176:                   // RES 6,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=B;
                                    break;
                                case 177:                   // RES 6,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=C;
                                    break;
                                case 178:                   // RES 6,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=D;
                                    break;
                                case 179:                   // RES 6,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=E;
                                    break;
                                case 180:                   // RES 6,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=H;
                                    break;
                                case 181:                   // RES 6,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=L;
                                    break;
                                case 182:                   // RES 6,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0xBF);
                                    break;
                                case 183:                   // RES 6,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0xBF);
                                    memory[tmp1]=A;
                                    break;
                                case 184:                   // RES 7,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=B;
                                    break;
                                case 185:                   // RES 7,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=C;
                                    break;
                                case 186:                   // RES 7,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=D;
                                    break;
                                case 187:                   // RES 7,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=E;
                                    break;
                                case 188:                   // RES 7,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=H;
                                    break;
                                case 189:                   // RES 7,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=L;
                                    break;
                                case 190:                   // RES 7,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]&0x7F);
                                    break;
                                case 191:                   // RES 7,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]&0x7F);
                                    memory[tmp1]=A;
                                    break;
                                // SET with a register code sets the bit in memory and leaves the
                                // same byte in B.
                                case 192:                   // SET 0,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=B;
                                    break;
                                case 193:                   // SET 0,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=C;
                                    break;
                                case 194:                   // SET 0,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=D;
                                    break;
                                case 195:                   // SET 0,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=E;
                                    break;
                                case 196:                   // SET 0,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=H;
                                    break;
                                case 197:                   // SET 0,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=L;
                                    break;
                                case 198:                   // SET 0,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x01);
                                    break;
                                case 199:                   // SET 0,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x01);
                                    memory[tmp1]=A;
                                    break;
                                case 200:                   // SET 1,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=B;
                                    break;
                                case 201:                   // SET 1,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=C;
                                    break;
                                case 202:                   // SET 1,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=D;
                                    break;
                                case 203:                   // SET 1,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=E;
                                    break;
                                case 204:                   // SET 1,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=H;
                                    break;
                                case 205:                   // SET 1,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=L;
                                    break;
                                case 206:                   // SET 1,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x02);
                                    break;
                                case 207:                   // SET 1,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x02);
                                    memory[tmp1]=A;
                                    break;
                                case 208:                   // SET 2,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=B;
                                    break;
                                case 209:                   // SET 2,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=C;
                                    break;
                                case 210:                   // SET 2,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=D;
                                    break;
                                case 211:                   // SET 2,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=E;
                                    break;
                                case 212:                   // SET 2,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=H;
                                    break;
                                case 213:                   // SET 2,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=L;
                                    break;
                                case 214:                   // SET 2,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x04);
                                    break;
                                case 215:                   // SET 2,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x04);
                                    memory[tmp1]=A;
                                    break;
                                case 216:                   // SET 3,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=B;
                                    break;
                                case 217:                   // SET 3,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=C;
                                    break;
                                case 218:                   // SET 3,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=D;
                                    break;
                                case 219:                   // SET 3,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=E;
                                    break;
                                case 220:                   // SET 3,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=H;
                                    break;
                                case 221:                   // SET 3,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=L;
                                    break;
                                case 222:                   // SET 3,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x08);
                                    break;
                                case 223:                   // SET 3,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x08);
                                    memory[tmp1]=A;
                                    break;
                                case 224:                   // SET 4,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=B;
                                    break;
                                case 225:                   // SET 4,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=C;
                                    break;
                                case 226:                   // SET 4,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=D;
                                    break;
                                case 227:                   // SET 4,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=E;
                                    break;
                                case 228:                   // SET 4,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=H;
                                    break;
                                case 229:                   // SET 4,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=L;
                                    break;
                                case 230:                   // SET 4,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x10);
                                    break;
                                case 231:                   // SET 4,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x10);
                                    memory[tmp1]=A;
                                    break;
                                case 232:                   // SET 5,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=B;
                                    break;
                                case 233:                   // SET 5,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=C;
                                    break;
                                case 234:                   // SET 5,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=D;
                                    break;
                                case 235:                   // SET 5,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=E;
                                    break;
                                case 236:                   // SET 5,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=H;
                                    break;
                                case 237:                   // SET 5,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=L;
                                    break;
                                case 238:                   // SET 5,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x20);
                                    break;
                                case 239:                   // SET 5,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x20);
                                    memory[tmp1]=A;
                                    break;
                                case 240:                   // SET 6,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=B;
                                    break;
                                case 241:                   // SET 6,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=C;
                                    break;
                                case 242:                   // SET 6,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=D;
                                    break;
                                case 243:                   // SET 6,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=E;
                                    break;
                                case 244:                   // SET 6,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=H;
                                    break;
                                case 245:                   // SET 6,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=L;
                                    break;
                                case 246:                   // SET 6,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x40);
                                    break;
                                case 247:                   // SET 6,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x40);
                                    memory[tmp1]=A;
                                    break;
                                case 248:                   // SET 7,B,(IX+dd)
                                    cycle+=23;
                                    B=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=B;
                                    break;
                                case 249:                   // SET 7,C,(IX+dd)
                                    cycle+=23;
                                    C=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=C;
                                    break;
                                case 250:                   // SET 7,D,(IX+dd)
                                    cycle+=23;
                                    D=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=D;
                                    break;
                                case 251:                   // SET 7,E,(IX+dd)
                                    cycle+=23;
                                    E=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=E;
                                    break;
                                case 252:                   // SET 7,H,(IX+dd)
                                    cycle+=23;
                                    H=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=H;
                                    break;
                                case 253:                   // SET 7,L,(IX+dd)
                                    cycle+=23;
                                    L=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=L;
                                    break;
                                case 254:                   // SET 7,(IX+dd)
                                    cycle+=23;
                                    memory[tmp1]=(byte)(memory[tmp1]|0x80);
                                    break;
                                case 255:                   // SET 7,A,(IX+dd)
                                    cycle+=23;
                                    A=(byte)(memory[tmp1]|0x80);
                                    memory[tmp1]=A;
                                    break;
                            }
                            break;
                        // POP IX reads IXL first, then IXH, advancing SP by two.
                        case 225:                  // POP IX
                            cycle+=14;
                            IXL=memory[SP++];
                            IXH=memory[SP++];
                            break;
                        // Swaps IX with the word on top of the stack without moving SP. The old IX
                        // is saved in tmp1, the stack word is loaded into IX, then the saved value
                        // is written back.
                        case 227:                  // EX (SP),IX
                            cycle+=23;
                            tmp1=(ushort)((IXH<<8)|IXL);
                            IX=peekw(SP);
                            pokew(SP,tmp1);
                            break;
                        // Same push order as the register pairs: IXH at the higher address, then
                        // IXL.
                        case 229:                  // PUSH IX
                            cycle+=15;
                            memory[--SP]=IXH;
                            memory[--SP]=IXL;
                            break;
                        // JP (IX) loads PC from IX itself, not from memory at IX.
                        case 233:                  // JP (IX)
                            cycle+=8;
                            PC=(ushort)((IXH<<8)|IXL);
                            break;
                        // Copies IX into SP for 10 cycles; flags are untouched.
                        case 249:                  // LD SP,IX
                            cycle+=10;
                            SP=(ushort)((IXH<<8)|IXL);
                            break;
                        // Unhandled second bytes, including a second DD or FD, cost 4 and set
                        // INTblocked, so the loop runs at least one more instruction before Exec
                        // can return.
                        case 221:                  // DD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                        case 253:                  // DD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                        // Any other second byte lands here; like the two cases above, it has
                        // already been consumed along with the prefix.
                        default:                   // DD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                    }
                    break;
                // Reads the immediate and advances PC before sbcA subtracts it and the carry.
                case 222:                   // SBC A,nn
                    cycle+=7;
                    sbcA(memory[PC++]);
                    break;
                case 223:                   // RST 18
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0018;
                    break;
                // Parity/overflow conditions test VPF: PO means clear and PE means set.
                case 224:                   // RET PO
                    cycle+=5;
                    if((F&VPF)==0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // L is popped first, then H.
                case 225:                   // POP HL
                    cycle+=10;
                    L=memory[SP++];
                    H=memory[SP++];
                    break;
                // Jumps when VPF is clear; the operand is consumed either way.
                case 226:                   // JP PO, dddd
                    cycle+=10;
                    if((F&VPF)==0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // The exchange with the stack top leaves SP unchanged. HL's old value waits in
                // tmp1 while peekw loads the stack word.
                case 227:                   // EX (SP),HL
                    cycle+=19;
                    tmp1=(ushort)((H<<8)|L);
                    HL=peekw(SP);
                    pokew(SP,tmp1);
                    break;
                // Calls when VPF is clear, with the usual 17/10 cost split.
                case 228:                   // CALL PO,dddd
                    cycle+=10;
                    if((F&VPF)==0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // H goes to the higher address and L to the lower.
                case 229:                   // PUSH HL
                    cycle+=11;
                    memory[--SP]=H;
                    memory[--SP]=L;
                    break;
                // AND with an immediate uses the same flag rule as the register forms.
                case 230:                   // AND nn
                    cycle+=7;
                    A&=memory[PC++];
                    F=(byte)(SZP[A]|HF);
                    break;
                case 231:                   // RST 20
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0020;
                    break;
                // Returns when VPF is set.
                case 232:                   // RET PE
                    cycle+=5;
                    if((F&VPF)!=0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // JP (HL) loads PC from HL itself, not from memory at HL.
                case 233:                   // JP (HL)
                    cycle+=4;
                    PC=(ushort)((H<<8)|L);
                    break;
                case 234:                   // JP PE, dddd
                    cycle+=10;
                    if((F&VPF)!=0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // Swaps the pairs byte by byte through the static tmp; no flags change.
                case 235:                   // EX DE,HL
                    cycle+=4;
                    tmp=D;
                    D=H;
                    H=tmp;
                    tmp=E;
                    E=L;
                    L=tmp;
                    break;
                // Calls when VPF is set.
                case 236:                   // CALL PE,dddd
                    cycle+=10;
                    if((F&VPF)!=0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // As with DD and FD, the inner cases charge the whole instruction. Any second byte
                // not listed costs 8 and does nothing beyond consuming both bytes.
                case 237:                   // ED Prefix
                    switch(memory[PC++])
                    {
                        // portIn passes B as the high port byte and C as the low one and returns
                        // the byte read. It sets S, Z, parity and bits 5 and 3 from that byte and
                        // keeps only the old carry.
                        case 0x40:                        // IN B,(C)
                            cycle+=12;
                            B=portIn(B,C);
                            break;
                        // OUT (C),r uses the full BC as the port and sends the register. The
                        // portOut handling of high bytes 244 and 246 applies here as it does to
                        // every OUT.
                        case 0x41:                        // OUT (C),B
                            cycle+=12;
                            portOut(B,C,B);
                            break;
                        // sbcHL subtracts the pair plus the carry from HL and rebuilds every flag.
                        case 0x42:                        // SBC HL,BC
                            cycle+=15;
                            sbcHL((ushort)((B<<8)|C));
                            break;
                        // Stores C at the operand address and B at the next one.
                        case 0x43:                        // LD (nnnn),BC
                            cycle+=20;
                            pokew(peekw(PC),(ushort)((B<<8)|C));
                            PC+=2;
                            break;
                        // All eight NEG encodings in this group call the same helper.
                        case 0x44:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        // Pops PC low byte first and copies IFF1 back into IFF0, restoring the
                        // enable state saved when an NMI was accepted. The RETI case below does
                        // exactly the same.
                        case 0x45:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        // IM settings take effect in checkInterrupt the next time an interrupt is
                        // accepted.
                        case 0x46:                        // IM 0
                            cycle+=8;
                            IM=0;
                            break;
                        case 0x47:                        // LD I,A
                            cycle+=9;
                            I=A;
                            break;
                        case 0x48:                        // IN C,(C)
                            cycle+=12;
                            C=portIn(B,C);
                            break;
                        case 0x49:                        // OUT (C),C
                            cycle+=12;
                            portOut(B,C,C);
                            break;
                        // adcHL adds the pair plus the carry to HL, with a full set of 16-bit
                        // flags.
                        case 0x4A:                        // ADC HL,BC
                            cycle+=15;
                            adcHL((ushort)((B<<8)|C));
                            break;
                        // Double indirection through the BC setter, which splits the loaded word
                        // into B and C.
                        case 0x4B:                        // LD BC,(nnnn)
                            cycle+=20;
                            BC=peekw(peekw(PC));
                            PC+=2;
                            break;
                        case 0x4C:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x4D:                        // RETI
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        // Mode 3 has no branch of its own in checkInterrupt and is handled there
                        // together with modes 0 and 1.
                        case 0x4E:                        // IM 3
                            cycle+=8;
                            IM=3;
                            break;
                        // Stores A in R; no flags change.
                        case 0x4F:                        // LD R,A
                            cycle+=9;
                            R=A;
                            break;
                        case 0x50:                        // IN D,(C)
                            cycle+=12;
                            D=portIn(B,C);
                            break;
                        case 0x51:                        // OUT (C),D
                            cycle+=12;
                            portOut(B,C,D);
                            break;
                        case 0x52:                        // SBC HL,DE
                            cycle+=15;
                            sbcHL((ushort)((D<<8)|E));
                            break;
                        case 0x53:                        // LD (nnnn),DE
                            cycle+=20;
                            pokew(peekw(PC),(ushort)((D<<8)|E));
                            PC+=2;
                            break;
                        case 0x54:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x55:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x56:                        // IM 1
                            cycle+=8;
                            IM=1;
                            break;
                        case 0x57:                        // LD A,I
                            cycle+=9;
                            A=I;
                            F=(byte)((F&CF)|SZ[A]|(A&XYF));
                            if(IFF1)
                            {
                                F|=VPF;
                            }
                            break;
                        case 0x58:                        // IN E,(C)
                            cycle+=12;
                            E=portIn(B,C);
                            break;
                        case 0x59:                        // OUT (C),E
                            cycle+=12;
                            portOut(B,C,E);
                            break;
                        case 0x5A:                        // ADC HL,DE
                            cycle+=15;
                            adcHL((ushort)((D<<8)|E));
                            break;
                        case 0x5B:                        // LD DE,(nnnn)
                            cycle+=20;
                            DE=peekw(peekw(PC));
                            PC+=2;
                            break;
                        case 0x5C:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x5D:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x5E:                        // IM 2
                            cycle+=8;
                            IM=2;
                            break;
                        case 0x5F:                        // LD A,R
                            cycle+=9;
                            A=R;
                            F=(byte)((F&CF)|SZ[A]|(A&XYF));
                            if(IFF1)
                            {
                                F|=VPF;
                            }
                            break;
                        case 0x60:                        // IN H,(C)
                            cycle+=12;
                            H=portIn(B,C);
                            break;
                        case 0x61:                        // OUT (C),H
                            cycle+=12;
                            portOut(B,C,H);
                            break;
                        // sbcHL with HL as the operand leaves 0x0000 with carry clear, or 0xFFFF
                        // with carry set when the old carry was 1.
                        case 0x62:                        // SBC HL,HL
                            cycle+=15;
                            sbcHL((ushort)((H<<8)|L));
                            break;
                        case 0x63:                        // LD (nnnn),HL
                            cycle+=20;
                            pokew(peekw(PC),(ushort)((H<<8)|L));
                            PC+=2;
                            break;
                        case 0x64:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x65:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x66:                        // IM 0
                            cycle+=8;
                            IM=0;
                            break;
                        // rrd rotates nibbles between A and (HL); see the helper for a worked
                        // example.
                        case 0x67:                        // RRD
                            cycle+=18;
                            rrd();
                            break;
                        case 0x68:                        // IN L,(C)
                            cycle+=12;
                            L=portIn(B,C);
                            break;
                        case 0x69:                        // OUT (C),L
                            cycle+=12;
                            portOut(B,C,L);
                            break;
                        case 0x6A:                        // ADC HL,HL
                            cycle+=15;
                            adcHL((ushort)((H<<8)|L));
                            break;
                        case 0x6B:                        // LD HL,(nnnn)
                            cycle+=20;
                            HL=peekw(peekw(PC));
                            PC+=2;
                            break;
                        case 0x6C:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x6D:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x6E:                        // IM 3
                            cycle+=8;
                            IM=3;
                            break;
                        // rld rotates nibbles the other way.
                        case 0x6F:                        // RLD
                            cycle+=18;
                            rld();
                            break;
                        // The byte read is discarded; only the flags that portIn sets from it
                        // survive.
                        case 0x70:                        // IN F,(C)
                            cycle+=12;
                            portIn(B,C);
                            break;
                        // Sends zero to the port held in BC.
                        case 0x71:                        // OUT (C),0
                            cycle+=12;
                            portOut(B,C,0);
                            break;
                        case 0x72:                        // SBC HL,SP
                            cycle+=15;
                            sbcHL(SP);
                            break;
                        case 0x73:                        // LD (nnnn),SP
                            cycle+=20;
                            pokew(peekw(PC),SP);
                            PC+=2;
                            break;
                        case 0x74:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x75:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x76:                        // IM 1
                            cycle+=8;
                            IM=1;
                            break;
                        case 0x78:                        // IN A,(C)
                            cycle+=12;
                            A=portIn(B,C);
                            break;
                        case 0x79:                        // OUT (C),A
                            cycle+=12;
                            portOut(B,C,A);
                            break;
                        case 0x7A:                        // ADC HL,SP
                            cycle+=15;
                            adcHL(SP);
                            break;
                        // Loads SP from the word at the operand address, for 20 cycles.
                        case 0x7B:                        // LD SP,(nnnn)
                            cycle+=20;
                            SP=peekw(peekw(PC));
                            PC+=2;
                            break;
                        case 0x7C:                        // NEG
                            cycle+=8;
                            neg();
                            break;
                        case 0x7D:                        // RETN
                            cycle+=14;
                            PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                            IFF0=IFF1;
                            break;
                        case 0x7E:                        // IM 2
                            cycle+=8;
                            IM=2;
                            break;
                        // One copy step: the byte at HL goes to DE, both pointers advance through
                        // their properties, and BC is decremented as bytes. S, Z and carry
                        // survive, while H, N, P/V and bits 5 and 3 are cleared before P/V is set
                        // again for a non-zero BC. Starting with BC=0 wraps it to 0xFFFF, leaving
                        // P/V set.
                        case 0xA0:                        // LDI
                            cycle+=16;
                            // The left index is evaluated first, so DE is read and advanced before
                            // HL. Both wrap at 0xFFFF.
                            memory[DE++]=memory[HL++];
                            F&=SZCF;
                            if(C==0)
                            {
                                B--;
                            }
                            C--;
                            if(B!=0 || C!=0)
                            {
                                F|=VPF;
                            }
                            break;
                        // cpi compares A with (HL), advances HL and counts BC down.
                        case 0xA1:                        // CPI
                            cycle+=16;
                            cpi();
                            break;
                        // ini reads a port into (HL) and counts B down.
                        case 0xA2:                        // INI
                            cycle+=16;
                            ini();
                            break;
                        // The byte is read from HL before B is decremented. The decrement's flags
                        // are set, and the port gets the already decremented B as its high byte.
                        case 0xA3:                        // OUTI
                            cycle+=16;
                            tmp=memory[HL++];
                            F=(byte)((F&CF)|SZHV_dec[--B]);
                            portOut(B,C,tmp);
                            // Only S, Z and bits 5 and 3 from the decrement survive; bit 7 of the
                            // byte sent, shifted right by six, becomes NF.
                            F=(byte)((F&NCHNF&NVPF)|((tmp&SF)>>6));
                            break;
                        // Same as LDI with both pointers moving down.
                        case 0xA8:                        // LDD
                            cycle+=16;
                            memory[DE--]=memory[HL--];
                            F&=SZCF;
                            if(C==0)
                            {
                                B--;
                            }
                            C--;
                            if(B!=0 || C!=0)
                            {
                                F|=VPF;
                            }
                            break;
                        // cpd compares A with (HL) while moving HL down.
                        case 0xA9:                        // CPD
                            cycle+=16;
                            cpd();
                            break;
                        // ind reads a port into (HL) while moving HL down.
                        case 0xAA:                        // IND
                            cycle+=16;
                            ind();
                            break;
                        // Same as OUTI, except that HL moves down after the byte is read.
                        case 0xAB:                        // OUTD
                            cycle+=16;
                            tmp=memory[HL--];
                            F=(byte)((F&CF)|SZHV_dec[--B]);
                            portOut(B,C,tmp);
                            F=(byte)((F&NCHNF&NVPF)|((tmp&SF)>>6));
                            break;
                        // Each pass copies a single byte, so the budget check in Exec runs between
                        // passes. A long copy can stop part-way through and resume on the next
                        // Exec call. With BC=0 on entry the counter wraps, and 65536 bytes are
                        // copied.
                        case 0xB0:                        // LDIR
                            cycle+=16;
                            memory[DE++]=memory[HL++];
                            F&=SZCF;
                            if(C==0)
                            {
                                B--;
                            }
                            C--;
                            if(B!=0 || C!=0)
                            {
                                F|=VPF;
                                // The instruction repeats by moving PC back onto the ED B0 opcode,
                                // at a cost of 21 per pass. The last pass skips these 5, for 16.
                                PC-=2;
                                cycle+=5;
                            }
                            break;
                        // cpir repeats cpi by rewinding PC, one comparison per loop pass.
                        case 0xB1:                        // CPIR
                            cycle+=16;
                            cpir();
                            break;
                        // inir repeats while B is non-zero, one byte per pass.
                        case 0xB2:                        // INIR
                            cycle+=16;
                            inir();
                            break;
                        // otir repeats while B is non-zero, one byte per pass.
                        case 0xB3:                        // OTIR
                            cycle+=16;
                            otir();
                            break;
                        // lddr carries out the backward copy and its own repeat.
                        case 0xB8:                        // LDDR
                            cycle+=16;
                            lddr();
                            break;
                        case 0xB9:                        // CPDR
                            cycle+=16;
                            cpdr();
                            break;
                        case 0xBA:                        // INDR
                            cycle+=16;
                            indr();
                            break;
                        // otdr is the backward form of otir.
                        case 0xBB:                        // OTDR
                            cycle+=16;
                            otdr();
                            break;
                        // Unlisted ED sub-opcodes, such as 0x77 and 0x7F, cost 8 and have no other
                        // effect.
                        default : // NOP
                            cycle+=8;
                            break;
                    }
                    break;
                // XOR with an immediate uses SZP alone, so H, N and carry end up clear.
                case 238:                   // XOR nn
                    cycle+=7;
                    A^=memory[PC++];
                    F=SZP[A];
                    break;
                case 239:                   // RST 28
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0028;
                    break;
                // The sign conditions test SF: P means clear and M means set.
                case 240:                   // RET P
                    cycle+=5;
                    if((F&SF)==0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // POP AF loads F from the lower address and A from the higher, so whatever byte
                // was pushed reaches F unchanged.
                case 241:                   // POP AF
                    cycle+=10;
                    F=memory[SP++];
                    A=memory[SP++];
                    break;
                // Jumps when the sign flag is clear.
                case 242:                   // JP P, dddd
                    cycle+=10;
                    if((F&SF)==0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // Clears both flip-flops and drops any pending IRQ. INTblocked forces the next
                // instruction to run before Exec can return.
                case 243:                   // DI
                    cycle+=4;
                    IFF0=IFF1=false;
                    IRQ=false;
                    INTblocked=true;
                    break;
                case 244:                   // CALL P,dddd
                    cycle+=10;
                    if((F&SF)==0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // A goes to the higher address and F to the lower, the order POP AF reads back.
                case 245:                   // PUSH AF
                    cycle+=11;
                    memory[--SP]=A;
                    memory[--SP]=F;
                    break;
                // OR with an immediate sets flags from SZP only.
                case 246:                   // OR nn
                    cycle+=7;
                    A|=memory[PC++];
                    F=SZP[A];
                    break;
                case 247:                   // RST 30
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0030;
                    break;
                // Returns when the sign flag is set.
                case 248:                   // RET M
                    cycle+=5;
                    if((F&SF)!=0)
                    {
                        cycle+=6;
                        PC=(ushort)(memory[SP++]|(memory[SP++]<<8));
                    }
                    break;
                // Copies HL into SP for 6 cycles.
                case 249:                   // LD SP,HL
                    cycle+=6;
                    SP=(ushort)((H<<8)|L);
                    break;
                // Jumps when the sign flag is set.
                case 250:                   // JP M, dddd
                    cycle+=10;
                    if((F&SF)!=0)
                    {
                        PC=(ushort)(memory[PC++]|(memory[PC]<<8));
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // Enables interrupts, discards any request already pending and sets INTblocked, so
                // the next instruction runs before Exec returns. With IFF0 now true, a later Irq
                // call is accepted at once by checkInterrupt.
                case 251:                   // EI
                    cycle+=4;
                    IFF0=IFF1=true;
                    IRQ=false;
                    INTblocked=true;
                    break;
                // Calls when the sign flag is set.
                case 252:                   // CALL M,dddd
                    cycle+=10;
                    if((F&SF)!=0)
                    {
                        cycle+=7;
                        SP-=2;
                        pokew(SP,(ushort)(PC+2));
                        PC=peekw(PC);
                    }
                    else
                    {
                        PC+=2;
                    }
                    break;
                // FD mirrors the DD group with IY in place of IX. Most cases use the IY property
                // instead of joining IYH and IYL by hand.
                case 253:                   // FD Prefix
                    switch(memory[PC++])
                    {
                        case 9:                     // ADD IY,BC
                            cycle+=15;
                            addIY((ushort)((B<<8)|C));
                            break;
                        case 25:                    // ADD IY,DE
                            cycle+=15;
                            addIY((ushort)((D<<8)|E));
                            break;
                        case 33:                    // LD IY,nnnn
                            cycle+=14;
                            // peekw reads the immediate word and the IY setter splits it into IYH
                            // and IYL.
                            IY=peekw(PC);
                            PC+=2;
                            break;
                        case 34:                    // LD (nnnn),IY
                            cycle+=20;
                            pokew(peekw(PC),IY);
                            PC+=2;
                            break;
                        // Byte-wise 16-bit increment, carrying from IYL into IYH, with no flag
                        // changes.
                        case 35:                    // INC IY
                            cycle+=10;
                            if(IYL==0xff)
                            {
                                IYH++;
                                IYL=0;
                            }
                            else
                            {
                                IYL++;
                            }
                            break;
                        // Uses the 8-bit INC table on IYH, keeping only the old carry.
                        case 36:                    // INC IYH
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_inc[++IYH]);
                            break;
                        case 37:                    // DEC IYH
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_dec[--IYH]);
                            break;
                        case 38:                    // LD IYH,nn
                            cycle+=11;
                            IYH=memory[PC++];
                            break;
                        // addIY receives IY itself, so this doubles IY with the 16-bit add flag
                        // rule.
                        case 41:                    // ADD IY,IY
                            cycle+=15;
                            addIY(IY);
                            break;
                        case 42:                    // LD IY,(nnnn)
                            cycle+=20;
                            IY=peekw(peekw(PC));
                            PC+=2;
                            break;
                        case 43:                    // DEC IY
                            cycle+=10;
                            if(IYL==0)
                            {
                                IYH--;
                                IYL=0xff;
                            }
                            else
                            {
                                IYL--;
                            }
                            break;
                        case 44:                    // INC IYL
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_inc[++IYL]);
                            break;
                        case 45:                    // DEC IYL
                            cycle+=8;
                            F=(byte)((F&CF)|SZHV_dec[--IYL]);
                            break;
                        case 46:                    // LD IYL,nn
                            cycle+=11;
                            IYL=memory[PC++];
                            break;
                        case 52:                    // INC (IY+dd)
                            cycle+=23;
                            // IY plus the signed displacement is cast to ushort and wraps within
                            // 64K, as in the DD forms.
                            F=(byte)((F&CF)|SZHV_inc[++memory[(ushort)(IY+(sbyte)memory[PC++])]]);
                            break;
                        case 53:                    // DEC (IY+dd)
                            cycle+=23;
                            F=(byte)((F&CF)|SZHV_dec[--memory[(ushort)(IY+(sbyte)memory[PC++])]]);
                            break;
                        case 54:                    // LD (IY+dd),nn
                            cycle+=19;
                            // Same left-to-right evaluation as LD (IX+dd),nn: the displacement
                            // first, then the immediate.
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=memory[PC++];
                            break;
                        case 57:                    // ADD IY,SP
                            cycle+=15;
                            addIY(SP);
                            break;
                        // The IY halves act as 8-bit registers in these loads, at 8 cycles each.
                        case 68:                    // LD B,IYH
                            cycle+=8;
                            B=IYH;
                            break;
                        case 69:                    // LD B,IYL
                            cycle+=8;
                            B=IYL;
                            break;
                        // Indexed loads through IY cost 19 and change no flags.
                        case 70:                    // LD B,(IY+dd)
                            cycle+=19;
                            B=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 76:                    // LD C,IYH
                            cycle+=8;
                            C=IYH;
                            break;
                        case 77:                    // LD C,IYL
                            cycle+=8;
                            C=IYL;
                            break;
                        case 78:                    // LD C,(IY+dd)
                            cycle+=19;
                            C=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 84:                    // LD D,IYH
                            cycle+=8;
                            D=IYH;
                            break;
                        case 85:                    // LD D,IYL
                            cycle+=8;
                            D=IYL;
                            break;
                        case 86:                    // LD D,(IY+dd)
                            cycle+=19;
                            D=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 92:                    // LD E,IYH
                            cycle+=8;
                            E=IYH;
                            break;
                        case 93:                    // LD E,IYL
                            cycle+=8;
                            E=IYL;
                            break;
                        case 94:                    // LD E,(IY+dd)
                            cycle+=19;
                            E=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 96:                    // LD IYH,B
                            cycle+=8;
                            IYH=B;
                            break;
                        case 97:                    // LD IYH,C
                            cycle+=8;
                            IYH=C;
                            break;
                        case 98:                    // LD IYH,D
                            cycle+=8;
                            IYH=D;
                            break;
                        case 99:                    // LD IYH,E
                            cycle+=8;
                            IYH=E;
                            break;
                        case 100:                    // LD IYH,IYH
                            cycle+=8;
                            break;
                        case 101:                    // LD IYH,IYL
                            cycle+=8;
                            IYH=IYL;
                            break;
                        case 102:                    // LD H,(IY+dd)
                            cycle+=19;
                            H=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 103:                    // LD IYH,A
                            cycle+=8;
                            IYH=A;
                            break;
                        case 104:                    // LD IYL,B
                            cycle+=8;
                            IYL=B;
                            break;
                        case 105:                    // LD IYL,C
                            cycle+=8;
                            IYL=C;
                            break;
                        case 106:                    // LD IYL,D
                            cycle+=8;
                            IYL=D;
                            break;
                        case 107:                    // LD IYL,E
                            cycle+=8;
                            IYL=E;
                            break;
                        case 108:                    // LD IYL,IYH
                            cycle+=8;
                            IYL=IYH;
                            break;
                        case 109:                    // LD IYL,IYL
                            cycle+=8;
                            break;
                        case 110:                    // LD L,(IY+dd)
                            cycle+=19;
                            L=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        case 111:                    // LD IYL,A
                            cycle+=8;
                            IYL=A;
                            break;
                        // Stores through IY plus displacement, wrapping within 16 bits.
                        case 112:                    // LD (IY+dd),B
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=B;
                            break;
                        case 113:                    // LD (IY+dd),C
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=C;
                            break;
                        case 114:                    // LD (IY+dd),D
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=D;
                            break;
                        case 115:                    // LD (IY+dd),E
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=E;
                            break;
                        case 116:                    // LD (IY+dd),H
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=H;
                            break;
                        case 117:                    // LD (IY+dd),L
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=L;
                            break;
                        case 119:                    // LD (IY+dd),A
                            cycle+=19;
                            memory[(ushort)(IY+(sbyte)memory[PC++])]=A;
                            break;
                        case 124:                    // LD A,IYH
                            cycle+=8;
                            A=IYH;
                            break;
                        case 125:                    // LD A,IYL
                            cycle+=8;
                            A=IYL;
                            break;
                        case 126:                    // LD A,(IY+dd)
                            cycle+=19;
                            A=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            break;
                        // The IY halves feed addA like any other byte.
                        case 132:                    // ADD A,IYH
                            cycle+=8;
                            addA(IYH);
                            break;
                        case 133:                    // ADD A,IYL
                            cycle+=8;
                            addA(IYL);
                            break;
                        case 134:                    // ADD A,(IY+dd)
                            cycle+=19;
                            addA(memory[(ushort)(IY+(sbyte)memory[PC++])]);
                            break;
                        case 140:                    // ADC A,IYH
                            cycle+=8;
                            adcA(IYH);
                            break;
                        case 141:                    // ADC A,IYL
                            cycle+=8;
                            adcA(IYL);
                            break;
                        case 142:                    // ADC A,(IY+dd)
                            cycle+=19;
                            adcA(memory[(ushort)(IY+(sbyte)memory[PC++])]);
                            break;
                        case 148:                    // SUB IYH
                            cycle+=8;
                            subA(IYH);
                            break;
                        case 149:                    // SUB IYL
                            cycle+=8;
                            subA(IYL);
                            break;
                        case 150:                    // SUB (IY+dd)
                            cycle+=19;
                            subA(memory[(ushort)(IY+(sbyte)memory[PC++])]);
                            break;
                        case 156:                    // SBC IYH
                            cycle+=8;
                            sbcA(IYH);
                            break;
                        case 157:                    // SBC IYL
                            cycle+=8;
                            sbcA(IYL);
                            break;
                        case 158:                    // SBC (IY+dd)
                            cycle+=19;
                            sbcA(memory[(ushort)(IY+(sbyte)memory[PC++])]);
                            break;
                        case 164:                    // AND IYH
                            cycle+=8;
                            A&=IYH;
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 165:                    // AND IYL
                            cycle+=8;
                            A&=IYL;
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 166:                    // AND (IY+dd)
                            cycle+=19;
                            A&=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            F=(byte)(SZP[A]|HF);
                            break;
                        case 172:                    // XOR IYH
                            cycle+=8;
                            A^=IYH;
                            F=SZP[A];
                            break;
                        case 173:                    // XOR IYL
                            cycle+=8;
                            A^=IYL;
                            F=SZP[A];
                            break;
                        case 174:                    // XOR (IY+dd)
                            cycle+=19;
                            A^=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            F=SZP[A];
                            break;
                        case 180:                    // OR IYH
                            cycle+=8;
                            A|=IYH;
                            F=SZP[A];
                            break;
                        case 181:                    // OR IYL
                            cycle+=8;
                            A|=IYL;
                            F=SZP[A];
                            break;
                        case 182:                    // OR (IY+dd)
                            cycle+=19;
                            A|=memory[(ushort)(IY+(sbyte)memory[PC++])];
                            F=SZP[A];
                            break;
                        // Inline compare with the same flag rule as CP r.
                        case 188:                    // CP IYH
                            cycle+=8;
                            result=A-IYH;
                            F=(byte)(SZ[(byte)result]|NF|((A^result^IYH)&HF));
                            if(IYH>A) F|=CVPF;
                            break;
                        case 189:                    // CP IYL
                            cycle+=8;
                            result=A-IYL;
                            F=(byte)(SZ[(byte)result]|NF|((A^result^IYL)&HF));
                            if(IYL>A) F|=CVPF;
                            break;
                        // The (IY+dd) compare goes through cpA.
                        case 190:                    // CP (IY+dd)
                            cycle+=19;
                            cpA(memory[(ushort)(IY+(sbyte)memory[PC++])]);
                            break;
                        // The same FD CB dd op layout as DDCB; the address goes into the
                        // loop-local c rather than tmp1.
                        case 203:                    // FDCB Prefix
                            // c is computed before the sub-opcode byte is fetched, so PC passes
                            // the displacement first.
                            c=(ushort)(IY+(sbyte)memory[PC++]);
                            switch(memory[PC++])
                            {
                                // As in DDCB, register codes store the result to memory and also
                                // leave a copy in the named register.
                                case 0:                        // RLC B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=rlc(B);
                                    memory[c]=B;
                                    break;
                                case 1:                        // RLC C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=rlc(C);
                                    memory[c]=C;
                                    break;
                                case 2:                        // RLC D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=rlc(D);
                                    memory[c]=D;
                                    break;
                                case 3:                        // RLC E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=rlc(E);
                                    memory[c]=E;
                                    break;
                                case 4:                        // RLC H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=rlc(H);
                                    memory[c]=H;
                                    break;
                                case 5:                        // RLC L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=rlc(L);
                                    memory[c]=L;
                                    break;
                                case 6:                        // RLC (IY+dd)
                                    cycle+=23;
                                    memory[c]=rlc(memory[c]);
                                    break;
                                case 7:                        // RLC A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=rlc(A);
                                    memory[c]=A;
                                    break;
                                case 8:                        // RRC B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=rrc(B);
                                    memory[c]=B;
                                    break;
                                case 9:                        // RRC C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=rrc(C);
                                    memory[c]=C;
                                    break;
                                case 10:                       // RRC D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=rrc(D);
                                    memory[c]=D;
                                    break;
                                case 11:                       // RRC E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=rrc(E);
                                    memory[c]=E;
                                    break;
                                case 12:                       // RRC H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=rrc(H);
                                    memory[c]=H;
                                    break;
                                case 13:                       // RRC L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=rrc(L);
                                    memory[c]=L;
                                    break;
                                case 14:                       // RRC (IY+dd)
                                    cycle+=23;
                                    memory[c]=rrc(memory[c]);
                                    break;
                                case 15:                       // RRC A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=rrc(A);
                                    memory[c]=A;
                                    break;
                                case 16:                       // RL B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=rl(B);
                                    memory[c]=B;
                                    break;
                                case 17:                       // RL C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=rl(C);
                                    memory[c]=C;
                                    break;
                                case 18:                       // RL D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=rl(D);
                                    memory[c]=D;
                                    break;
                                case 19:                       // RL E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=rl(E);
                                    memory[c]=E;
                                    break;
                                case 20:                       // RL H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=rl(H);
                                    memory[c]=H;
                                    break;
                                case 21:                       // RL L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=rl(L);
                                    memory[c]=L;
                                    break;
                                case 22:                       // RL (IY+dd)
                                    cycle+=23;
                                    memory[c]=rl(memory[c]);
                                    break;
                                case 23:                       // RL A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=rl(A);
                                    memory[c]=A;
                                    break;
                                case 24:                       // RR B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=rr(B);
                                    memory[c]=B;
                                    break;
                                case 25:                       // RR C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=rr(C);
                                    memory[c]=C;
                                    break;
                                case 26:                       // RR D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=rr(D);
                                    memory[c]=D;
                                    break;
                                case 27:                       // RR E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=rr(E);
                                    memory[c]=E;
                                    break;
                                case 28:                       // RR H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=rr(H);
                                    memory[c]=H;
                                    break;
                                case 29:                       // RR L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=rr(L);
                                    memory[c]=L;
                                    break;
                                case 30:                       // RR (IY+dd)
                                    cycle+=23;
                                    memory[c]=rr(memory[c]);
                                    break;
                                case 31:                       // RR A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=rr(A);
                                    memory[c]=A;
                                    break;
                                case 32:                       // SLA B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=sla(B);
                                    memory[c]=B;
                                    break;
                                case 33:                       // SLA C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=sla(C);
                                    memory[c]=C;
                                    break;
                                case 34:                       // SLA D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=sla(D);
                                    memory[c]=D;
                                    break;
                                case 35:                       // SLA E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=sla(E);
                                    memory[c]=E;
                                    break;
                                case 36:                       // SLA H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=sla(H);
                                    memory[c]=H;
                                    break;
                                case 37:                       // SLA L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=sla(L);
                                    memory[c]=L;
                                    break;
                                case 38:                       // SLA (IY+dd)
                                    cycle+=23;
                                    memory[c]=sla(memory[c]);
                                    break;
                                case 39:                       // SLA A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=sla(A);
                                    memory[c]=A;
                                    break;
                                case 40:                       // SRA B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=sra(B);
                                    memory[c]=B;
                                    break;
                                case 41:                       // SRA C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=sra(C);
                                    memory[c]=C;
                                    break;
                                case 42:                       // SRA D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=sra(D);
                                    memory[c]=D;
                                    break;
                                case 43:                       // SRA E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=sra(E);
                                    memory[c]=E;
                                    break;
                                case 44:                       // SRA H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=sra(H);
                                    memory[c]=H;
                                    break;
                                case 45:                       // SRA L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=sra(L);
                                    memory[c]=L;
                                    break;
                                case 46:                       // SRA (IY+dd)
                                    cycle+=23;
                                    memory[c]=sra(memory[c]);
                                    break;
                                case 47:                       // SRA A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=sra(A);
                                    memory[c]=A;
                                    break;
                                case 48:                       // SLL B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    B=sll(B);
                                    memory[c]=B;
                                    break;
                                case 49:                       // SLL C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    C=sll(C);
                                    memory[c]=C;
                                    break;
                                case 50:                       // SLL D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    D=sll(D);
                                    memory[c]=D;
                                    break;
                                case 51:                       // SLL E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    E=sll(E);
                                    memory[c]=E;
                                    break;
                                case 52:                       // SLL H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    H=sll(H);
                                    memory[c]=H;
                                    break;
                                case 53:                       // SLL L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    L=sll(L);
                                    memory[c]=L;
                                    break;
                                case 54:                       // SLL (IY+dd)
                                    cycle+=23;
                                    memory[c]=sll(memory[c]);
                                    break;
                                case 55:                       // SLL A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    A=sll(A);
                                    memory[c]=A;
                                    break;
                                case 56:                       // SRL B,(IY+dd)
                                    cycle+=23;
                                    B=memory[c];
                                    tmp=(byte)(B&CF);
                                    B>>=1;
                                    F=(byte)(SZP[B]|tmp);
                                    memory[c]=B;
                                    break;
                                case 57:                       // SRL C,(IY+dd)
                                    cycle+=23;
                                    C=memory[c];
                                    tmp=(byte)(C&CF);
                                    C>>=1;
                                    F=(byte)(SZP[C]|tmp);
                                    memory[c]=C;
                                    break;
                                case 58:                       // SRL D,(IY+dd)
                                    cycle+=23;
                                    D=memory[c];
                                    tmp=(byte)(D&CF);
                                    D>>=1;
                                    F=(byte)(SZP[D]|tmp);
                                    memory[c]=D;
                                    break;
                                case 59:                       // SRL E,(IY+dd)
                                    cycle+=23;
                                    E=memory[c];
                                    tmp=(byte)(E&CF);
                                    E>>=1;
                                    F=(byte)(SZP[E]|tmp);
                                    memory[c]=E;
                                    break;
                                case 60:                       // SRL H,(IY+dd)
                                    cycle+=23;
                                    H=memory[c];
                                    tmp=(byte)(H&CF);
                                    H>>=1;
                                    F=(byte)(SZP[H]|tmp);
                                    memory[c]=H;
                                    break;
                                case 61:                       // SRL L,(IY+dd)
                                    cycle+=23;
                                    L=memory[c];
                                    tmp=(byte)(L&CF);
                                    L>>=1;
                                    F=(byte)(SZP[L]|tmp);
                                    memory[c]=L;
                                    break;
                                // In-place shift of the memory byte; the flags are looked up from
                                // the stored result.
                                case 62:                       // SRL (IY+dd)
                                    cycle+=23;
                                    tmp=(byte)(memory[c]&CF);
                                    memory[c]>>=1;
                                    F=(byte)(SZP[memory[c]]|tmp);
                                    break;
                                case 63:                       // SRL A,(IY+dd)
                                    cycle+=23;
                                    A=memory[c];
                                    tmp=(byte)(A&CF);
                                    A>>=1;
                                    F=(byte)(SZP[A]|tmp);
                                    memory[c]=A;
                                    break;
                                // All eight register codes test the same memory bit, sharing one
                                // body through the fall-through labels.
                                case 64:                    // BIT 0,(IY+dd)
                                case 65:
                                case 66:
                                case 67:
                                case 68:
                                case 69:
                                case 70:
                                case 71:
                                    cycle+=20;
                                    bit(0x01,memory[c]);
                                    break;
                                case 72:                    // BIT 1,(IY+dd)
                                case 73:
                                case 74:
                                case 75:
                                case 76:
                                case 77:
                                case 78:
                                case 79:
                                    cycle+=20;
                                    bit(0x02,memory[c]);
                                    break;
                                case 80:                    // BIT 2,(IY+dd)
                                case 81:
                                case 82:
                                case 83:
                                case 84:
                                case 85:
                                case 86:
                                case 87:
                                    cycle+=20;
                                    bit(0x04,memory[c]);
                                    break;
                                case 88:                    // BIT 3,(IY+dd)
                                case 89:
                                case 90:
                                case 91:
                                case 92:
                                case 93:
                                case 94:
                                case 95:
                                    cycle+=20;
                                    bit(0x08,memory[c]);
                                    break;
                                case 96:                    // BIT 4,(IY+dd)
                                case 97:
                                case 98:
                                case 99:
                                case 100:
                                case 101:
                                case 102:
                                case 103:
                                    cycle+=20;
                                    bit(0x10,memory[c]);
                                    break;
                                case 104:                    // BIT 5,(IY+dd)
                                case 105:
                                case 106:
                                case 107:
                                case 108:
                                case 109:
                                case 110:
                                case 111:
                                    cycle+=20;
                                    bit(0x20,memory[c]);
                                    break;
                                case 112:                    // BIT 6,(IY+dd)
                                case 113:
                                case 114:
                                case 115:
                                case 116:
                                case 117:
                                case 118:
                                case 119:
                                    cycle+=20;
                                    bit(0x40,memory[c]);
                                    break;
                                case 120:                    // BIT 7,(IY+dd)
                                case 121:
                                case 122:
                                case 123:
                                case 124:
                                case 125:
                                case 126:
                                case 127:
                                    cycle+=20;
                                    bit(0x80,memory[c]);
                                    break;
                                // RES with a register code clears the bit in memory and leaves the
                                // same byte in the register, with no flag change.
                                case 128:                        // RES 0,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xFE);
                                    memory[c]=B;
                                    break;
                                case 129:                        // RES 0,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xFE);
                                    memory[c]=C;
                                    break;
                                case 130:                        // RES 0,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xFE);
                                    memory[c]=D;
                                    break;
                                case 131:                        // RES 0,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xFE);
                                    memory[c]=E;
                                    break;
                                case 132:                        // RES 0,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xFE);
                                    memory[c]=H;
                                    break;
                                case 133:                        // RES 0,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xFE);
                                    memory[c]=L;
                                    break;
                                case 134:                        // RES 0,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xFE);
                                    break;
                                case 135:                        // RES 0,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xFE);
                                    memory[c]=A;
                                    break;
                                case 136:                        // RES 1,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xFD);
                                    memory[c]=B;
                                    break;
                                case 137:                        // RES 1,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xFD);
                                    memory[c]=C;
                                    break;
                                case 138:                        // RES 1,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xFD);
                                    memory[c]=D;
                                    break;
                                case 139:                        // RES 1,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xFD);
                                    memory[c]=E;
                                    break;
                                case 140:                        // RES 1,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xFD);
                                    memory[c]=H;
                                    break;
                                case 141:                        // RES 1,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xFD);
                                    memory[c]=L;
                                    break;
                                case 142:                        // RES 1,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xFD);
                                    break;
                                case 143:                        // RES 1,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xFD);
                                    memory[c]=A;
                                    break;
                                case 144:                        // RES 2,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xFB);
                                    memory[c]=B;
                                    break;
                                case 145:                        // RES 2,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xFB);
                                    memory[c]=C;
                                    break;
                                case 146:                        // RES 2,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xFB);
                                    memory[c]=D;
                                    break;
                                case 147:                        // RES 2,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xFB);
                                    memory[c]=E;
                                    break;
                                case 148:                        // RES 2,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xFB);
                                    memory[c]=H;
                                    break;
                                case 149:                        // RES 2,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xFB);
                                    memory[c]=L;
                                    break;
                                case 150:                        // RES 2,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xFB);
                                    break;
                                case 151:                        // RES 2,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xFB);
                                    memory[c]=A;
                                    break;
                                case 152:                        // RES 3,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xF7);
                                    memory[c]=B;
                                    break;
                                case 153:                        // RES 3,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xF7);
                                    memory[c]=C;
                                    break;
                                case 154:                        // RES 3,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xF7);
                                    memory[c]=D;
                                    break;
                                case 155:                        // RES 3,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xF7);
                                    memory[c]=E;
                                    break;
                                case 156:                        // RES 3,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xF7);
                                    memory[c]=H;
                                    break;
                                case 157:                        // RES 3,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xF7);
                                    memory[c]=L;
                                    break;
                                case 158:                        // RES 3,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xF7);
                                    break;
                                case 159:                        // RES 3,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xF7);
                                    memory[c]=A;
                                    break;
                                case 160:                        // RES 4,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xEF);
                                    memory[c]=B;
                                    break;
                                case 161:                        // RES 4,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xEF);
                                    memory[c]=C;
                                    break;
                                case 162:                        // RES 4,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xEF);
                                    memory[c]=D;
                                    break;
                                case 163:                        // RES 4,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xEF);
                                    memory[c]=E;
                                    break;
                                case 164:                        // RES 4,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xEF);
                                    memory[c]=H;
                                    break;
                                case 165:                        // RES 4,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xEF);
                                    memory[c]=L;
                                    break;
                                case 166:                        // RES 4,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xEF);
                                    break;
                                case 167:                        // RES 4,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xEF);
                                    memory[c]=A;
                                    break;
                                case 168:                        // RES 5,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xDF);
                                    memory[c]=B;
                                    break;
                                case 169:                        // RES 5,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xDF);
                                    memory[c]=C;
                                    break;
                                case 170:                        // RES 5,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xDF);
                                    memory[c]=D;
                                    break;
                                case 171:                        // RES 5,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xDF);
                                    memory[c]=E;
                                    break;
                                case 172:                        // RES 5,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xDF);
                                    memory[c]=H;
                                    break;
                                case 173:                        // RES 5,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xDF);
                                    memory[c]=L;
                                    break;
                                case 174:                        // RES 5,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xDF);
                                    break;
                                case 175:                        // RES 5,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xDF);
                                    memory[c]=A;
                                    break;
                                case 176:                        // RES 6,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0xBF);
                                    memory[c]=B;
                                    break;
                                case 177:                        // RES 6,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0xBF);
                                    memory[c]=C;
                                    break;
                                case 178:                        // RES 6,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0xBF);
                                    memory[c]=D;
                                    break;
                                case 179:                        // RES 6,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0xBF);
                                    memory[c]=E;
                                    break;
                                case 180:                        // RES 6,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0xBF);
                                    memory[c]=H;
                                    break;
                                case 181:                        // RES 6,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0xBF);
                                    memory[c]=L;
                                    break;
                                case 182:                        // RES 6,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0xBF);
                                    break;
                                case 183:                        // RES 6,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0xBF);
                                    memory[c]=A;
                                    break;
                                case 184:                        // RES 7,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]&0x7F);
                                    memory[c]=B;
                                    break;
                                case 185:                        // RES 7,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]&0x7F);
                                    memory[c]=C;
                                    break;
                                case 186:                        // RES 7,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]&0x7F);
                                    memory[c]=D;
                                    break;
                                case 187:                        // RES 7,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]&0x7F);
                                    memory[c]=E;
                                    break;
                                case 188:                        // RES 7,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]&0x7F);
                                    memory[c]=H;
                                    break;
                                case 189:                        // RES 7,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]&0x7F);
                                    memory[c]=L;
                                    break;
                                case 190:                        // RES 7,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]&0x7F);
                                    break;
                                case 191:                        // RES 7,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]&0x7F);
                                    memory[c]=A;
                                    break;
                                // SET with a register code writes the modified byte to both memory
                                // and the register.
                                case 192:                        // SET 0,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x01);
                                    memory[c]=B;
                                    break;
                                case 193:                        // SET 0,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x01);
                                    memory[c]=C;
                                    break;
                                case 194:                        // SET 0,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x01);
                                    memory[c]=D;
                                    break;
                                case 195:                        // SET 0,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x01);
                                    memory[c]=E;
                                    break;
                                case 196:                        // SET 0,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x01);
                                    memory[c]=H;
                                    break;
                                case 197:                        // SET 0,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x01);
                                    memory[c]=L;
                                    break;
                                case 198:                        // SET 0,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x01);
                                    break;
                                case 199:                        // SET 0,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x01);
                                    memory[c]=A;
                                    break;
                                case 200:                        // SET 1,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x02);
                                    memory[c]=B;
                                    break;
                                case 201:                        // SET 1,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x02);
                                    memory[c]=C;
                                    break;
                                case 202:                        // SET 1,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x02);
                                    memory[c]=D;
                                    break;
                                case 203:                        // SET 1,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x02);
                                    memory[c]=E;
                                    break;
                                case 204:                        // SET 1,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x02);
                                    memory[c]=H;
                                    break;
                                case 205:                        // SET 1,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x02);
                                    memory[c]=L;
                                    break;
                                case 206:                        // SET 1,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x02);
                                    break;
                                case 207:                        // SET 1,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x02);
                                    memory[c]=A;
                                    break;
                                case 208:                        // SET 2,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x04);
                                    memory[c]=B;
                                    break;
                                case 209:                        // SET 2,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x04);
                                    memory[c]=C;
                                    break;
                                case 210:                        // SET 2,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x04);
                                    memory[c]=D;
                                    break;
                                case 211:                        // SET 2,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x04);
                                    memory[c]=E;
                                    break;
                                case 212:                        // SET 2,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x04);
                                    memory[c]=H;
                                    break;
                                case 213:                        // SET 2,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x04);
                                    memory[c]=L;
                                    break;
                                case 214:                        // SET 2,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x04);
                                    break;
                                case 215:                        // SET 2,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x04);
                                    memory[c]=A;
                                    break;
                                case 216:                        // SET 3,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x08);
                                    memory[c]=B;
                                    break;
                                case 217:                        // SET 3,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x08);
                                    memory[c]=C;
                                    break;
                                case 218:                        // SET 3,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x08);
                                    memory[c]=D;
                                    break;
                                case 219:                        // SET 3,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x08);
                                    memory[c]=E;
                                    break;
                                case 220:                        // SET 3,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x08);
                                    memory[c]=H;
                                    break;
                                case 221:                        // SET 3,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x08);
                                    memory[c]=L;
                                    break;
                                case 222:                        // SET 3,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x08);
                                    break;
                                case 223:                        // SET 3,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x08);
                                    memory[c]=A;
                                    break;
                                case 224:                        // SET 4,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x10);
                                    memory[c]=B;
                                    break;
                                case 225:                        // SET 4,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x10);
                                    memory[c]=C;
                                    break;
                                case 226:                        // SET 4,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x10);
                                    memory[c]=D;
                                    break;
                                case 227:                        // SET 4,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x10);
                                    memory[c]=E;
                                    break;
                                case 228:                        // SET 4,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x10);
                                    memory[c]=H;
                                    break;
                                case 229:                        // SET 4,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x10);
                                    memory[c]=L;
                                    break;
                                case 230:                        // SET 4,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x10);
                                    break;
                                case 231:                        // SET 4,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x10);
                                    memory[c]=A;
                                    break;
                                case 232:                        // SET 5,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x20);
                                    memory[c]=B;
                                    break;
                                case 233:                        // SET 5,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x20);
                                    memory[c]=C;
                                    break;
                                case 234:                        // SET 5,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x20);
                                    memory[c]=D;
                                    break;
                                case 235:                        // SET 5,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x20);
                                    memory[c]=E;
                                    break;
                                case 236:                        // SET 5,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x20);
                                    memory[c]=H;
                                    break;
                                case 237:                        // SET 5,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x20);
                                    memory[c]=L;
                                    break;
                                case 238:                        // SET 5,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x20);
                                    break;
                                case 239:                        // SET 5,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x20);
                                    memory[c]=A;
                                    break;
                                case 240:                        // SET 6,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x40);
                                    memory[c]=B;
                                    break;
                                case 241:                        // SET 6,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x40);
                                    memory[c]=C;
                                    break;
                                case 242:                        // SET 6,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x40);
                                    memory[c]=D;
                                    break;
                                case 243:                        // SET 6,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x40);
                                    memory[c]=E;
                                    break;
                                case 244:                        // SET 6,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x40);
                                    memory[c]=H;
                                    break;
                                case 245:                        // SET 6,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x40);
                                    memory[c]=L;
                                    break;
                                case 246:                        // SET 6,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x40);
                                    break;
                                case 247:                        // SET 6,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x40);
                                    memory[c]=A;
                                    break;
                                case 248:                        // SET 7,B,(IY+dd)
                                    cycle+=23;
                                    B=(byte)(memory[c]|0x80);
                                    memory[c]=B;
                                    break;
                                case 249:                        // SET 7,C,(IY+dd)
                                    cycle+=23;
                                    C=(byte)(memory[c]|0x80);
                                    memory[c]=C;
                                    break;
                                case 250:                        // SET 7,D,(IY+dd)
                                    cycle+=23;
                                    D=(byte)(memory[c]|0x80);
                                    memory[c]=D;
                                    break;
                                case 251:                        // SET 7,E,(IY+dd)
                                    cycle+=23;
                                    E=(byte)(memory[c]|0x80);
                                    memory[c]=E;
                                    break;
                                case 252:                        // SET 7,H,(IY+dd)
                                    cycle+=23;
                                    H=(byte)(memory[c]|0x80);
                                    memory[c]=H;
                                    break;
                                case 253:                        // SET 7,L,(IY+dd)
                                    cycle+=23;
                                    L=(byte)(memory[c]|0x80);
                                    memory[c]=L;
                                    break;
                                case 254:                        // SET 7,(IY+dd)
                                    cycle+=23;
                                    memory[c]=(byte)(memory[c]|0x80);
                                    break;
                                case 255:                        // SET 7,A,(IY+dd)
                                    cycle+=23;
                                    A=(byte)(memory[c]|0x80);
                                    memory[c]=A;
                                    break;
                            }
                            break;
                        // IYL is popped first, then IYH.
                        case 225:                  // POP IY
                            cycle+=14;
                            IYL=memory[SP++];
                            IYH=memory[SP++];
                            break;
                        // Swaps IY with the stack top through tmp1, leaving SP unchanged.
                        case 227:                  // EX (SP),IY
                            cycle+=23;
                            tmp1=IY;
                            IY=peekw(SP);
                            pokew(SP,tmp1);
                            break;
                        case 229:                  // PUSH IY
                            cycle+=15;
                            memory[--SP]=IYH;
                            memory[--SP]=IYL;
                            break;
                        // Loads PC from IY itself.
                        case 233:                  // JP (IY)
                            cycle+=8;
                            PC=IY;
                            break;
                        // Copies IY into SP for 10 cycles.
                        case 249:                  // LD SP,IY
                            cycle+=10;
                            SP=IY;
                            break;
                        case 221:                  // FD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                        case 253:                  // FD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                        // Unhandled bytes after FD cost 4 and set INTblocked, as in the DD group.
                        default:                   // FD Nothing
                            cycle+=4;
                            INTblocked=true;
                            break;
                    }
                    break;
                // Compare with an immediate through cpA; PC moves past the operand first.
                case 254:                   // CP nn
                    cycle+=7;
                    cpA(memory[PC++]);
                    break;
                // Same push-and-jump as the other RST cases, with target 0x0038, the address
                // checkInterrupt also uses for modes 0, 1 and 3.
                case 255:                   // RST 38
                    cycle+=11;
                    SP-=2;
                    pokew(SP,PC);
                    PC=0x0038;
                    break;
            }
            // Both counters advance by the instruction's own cost once it completes.
            // Interrupt-entry costs are added in checkInterrupt and never reach totalCounter.
            cycleCounter+=cycle;
            totalCounter+=cycle;
        }
    }

    /// <summary>
    /// Decimal adjust. Builds a correction t of 0x06 for the low digit and 0x60 for the high one,
    /// applies it with addA or subA according to NF, then replaces carry and P/V. Example: A=0x0F
    /// after 0x09+0x06 with H and N clear gets t=0x06 and becomes 0x15, the BCD for 15.
    /// </summary>
    private void daa()
    {
        byte a = A;
        byte t = 0;
        // c and f both start as the old carry; f ends up as the new carry bit.
        int c = F&CF;
        int f = c;
        // The low digit needs correcting when the earlier instruction carried out of bit 3 or when
        // the digit exceeds 9.
        if ((F&HF)!=0 || (a&0xf)>9)
        {
            t|=6;
        }
        // The high digit needs correcting after an earlier carry, when A is above 0x9F, or when A
        // is above 0x8F with a low digit above 9, because the low correction then pushes the high
        // digit past 9.
        if (c==1 || a>0x9f || ((a&0xf)>9 && a>0x8f))
        {
            t|=0x60;
            f=1;
        }
        if (a>0x99)
        {
            f=1;
        }
        // NF from the earlier instruction picks the direction. addA leaves NF clear and subA sets
        // it, so NF comes out unchanged.
        if ((F&NF)!=0)
        {
            subA(t);
        }
        else
        {
            addA(t);
        }
        // F here is what addA or subA produced. Carry and P/V are cleared, the computed carry f
        // goes in, and P/V is then set from the parity of the adjusted A.
        F = (byte)((F&NCF&NVPF)|f);
        if ((SZP[A]&VPF)!=0)
        {
            F|=VPF;
        }
    }

    /// <summary>
    /// Compare without storing: flags as for subA, with CVPF set when value exceeds A. A=0x05
    /// against 0x05 gives Z and N only.
    /// </summary>
    private void cpA(byte value)
    {
        result=A-value;
        F=(byte)(SZ[(byte)result]|NF|((A^result^value)&HF));
        if(value>A)
        {
            F|=CVPF;
        }
    }

    /// <summary>
    /// The int sum keeps bit 8 for the carry test, and half-carry is bit 4 of A^sum^value. A=0xFF
    /// plus 0x01 gives sum 0x100: Z, H, carry and P/V are set and A becomes 0x00. NF ends up clear
    /// because F is rebuilt without it.
    /// </summary>
    private void addA(byte value)
    {
        int sum=A+value;
        F=(byte)(SZ[(byte)sum]|((A^sum^value)&HF));
        if ((sum&0x100)!=0)
        {
            F|=CVPF;
        }
        A=(byte)sum;
    }

    /// <summary>
    /// Same as addA with the old carry added in, read before F is overwritten. A=0xFF plus 0x00
    /// with carry 1 gives 0x100, so A becomes 0 with Z, H, carry and P/V set.
    /// </summary>
    private void adcA(byte value)
    {
        int carry=F&CF;
        int sum=A+value+carry;
        F=(byte)(SZ[(byte)sum]|((A^sum^value)&HF));
        if ((sum&0x100)!=0)
        {
            F|=CVPF;
        }
        A=(byte)sum;
    }

    /// <summary>
    /// The int difference goes negative on a borrow, and value greater than A sets carry and P/V.
    /// A=0x00 minus 0x01 gives -1, so A becomes 0xFF with S, H, N, carry, P/V and bits 5 and 3 set.
    /// </summary>
    private void subA(byte value)
    {
        int diff=A-value;
        F=(byte)(SZ[(byte)diff]|NF|((A^diff^value)&HF));
        if (value>A)
        {
            F|=CVPF;
        }
        A=(byte)diff;
    }

    /// <summary>
    /// Borrow is judged on the full difference including the old carry. A=0x05, value 0x05 and
    /// carry 1 give -1, so A becomes 0xFF with carry and P/V set even though value did not exceed
    /// A.
    /// </summary>
    private void sbcA(byte value)
    {
        int carry=F&CF;
        int diff=A-value-carry;
        F=(byte)(SZ[(byte)diff]|NF|((A^diff^value)&HF));
        if (diff<0)
        {
            F|=CVPF;
        }
        A=(byte)diff;
    }

    /// <summary>
    /// Negates A as 0-A in int arithmetic, so any non-zero A gives a negative value and sets carry
    /// and P/V. A=0x01 gives 0xFF with S, H, N and carry; A=0x00 gives 0x00 with Z and N only.
    /// </summary>
    private void neg()
    {
        int value=-A;
        F=(byte)(SZ[(byte)value]|NF|((value^A)&HF));
        if (value<0)
        {
            F|=CVPF;
        }
        A=(byte)value;
    }

    /// <summary>
    /// 16-bit add into IX. S, Z and P/V are kept, half-carry comes from bit 12 through
    /// (IX^result^value)&gt;&gt;8, carry from bit 16, and bits 5 and 3 from the high byte.
    /// IX=0xFFFF plus 1 gives 0x0000 with carry and half-carry set, and the zero flag stays as it
    /// was.
    /// </summary>
    private void addIX(ushort value)
    {
        result=IX+value;
        F=(byte)((F&SZVPF)|(((IX^result^value)>>8)&HF)|(result>>16)|((result>>8)&XYF));
        IX=(ushort)result;
    }

    /// <summary>
    /// The same rule as addIX, applied to IY.
    /// </summary>
    private void addIY(ushort value)
    {
        result=IY+value;
        F=(byte)((F&SZVPF)|(((IY^result^value)>>8)&HF)|(result>>16)|((result>>8)&XYF));
        IY=(ushort)result;
    }

    /// <summary>
    /// 16-bit subtract with borrow. The int result goes negative on a borrow, and an arithmetic
    /// shift of a negative int gives -1, so (result&gt;&gt;16)&amp;CF sets the carry. HL=0x0000
    /// minus 0x0001 gives 0xFFFF with carry, S, N and H set.
    /// </summary>
    private void sbcHL(ushort value)
    {
        tmp1=(ushort)((H<<8)|L);
        result=tmp1-value-(F&CF);
        tmp=(byte)(result>>8);
        // Overflow is set when the operands have different signs and the result's sign differs
        // from HL's; >>13 moves bit 15 down to bit 2. HL still holds the old value here, since it
        // is assigned only afterwards. HL=0x8000 minus 0x0001 gives 0x7FFF with P/V set.
        F=(byte)((((tmp1^result^value)>>8)&HF)|NF|((result>>16)&CF)|(tmp&SF)|(((result&0xffff)==0)?ZF:0)|((((value^HL)&(HL^result))&0x8000)>>13)|(tmp&XYF));
        HL=(ushort)result;
    }

    /// <summary>
    /// 16-bit add with carry. The high byte tmp supplies S and bits 5 and 3, the zero test covers
    /// all 16 bits, and bit 16 becomes the carry.
    /// </summary>
    private void adcHL(ushort value)
    {
        tmp1=(ushort)((H<<8)|L);
        int r=tmp1+value+(F&CF);
        tmp=(byte)(r>>8);
        // Overflow is set when value and HL share a sign (the XOR with 0x8000 inverts that test)
        // and the result's sign differs from value's. HL=0x7FFF plus 0x0001 gives 0x8000 with P/V
        // and S set.
        F=(byte)((((tmp1^r^value)>>8)&HF)|((r>>16)&CF)|(tmp&SF)|(((r&0xffff)==0)?ZF:0)|((((value^HL^0x8000)&(value^r))&0x8000)>>13)|(tmp&XYF));
        HL=(ushort)r;
    }

    /// <summary>
    /// Shift left: bit 7 goes to carry and a zero enters bit 0. F is rebuilt from SZP, so H and N
    /// end up clear; 0x80 becomes 0x00 with Z, P/V and carry set.
    /// </summary>
    private byte sla(byte value)
    {
        tmp=((value&0x80)!=0)?CF:(byte)0;
        value<<=1;
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Like sla but a one enters bit 0: 0x80 becomes 0x01 with carry set, and P/V is clear because
    /// the parity is odd.
    /// </summary>
    private byte sll(byte value)
    {
        tmp=((value&0x80)!=0)?CF:(byte)0;
        value=(byte)((value<<1)|0x01);
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Arithmetic right shift: bit 0 goes to carry and the sign bit is copied back into bit 7. 0x81
    /// becomes 0xC0 with S, carry and P/V set, since two bits are set and the parity is even.
    /// </summary>
    private byte sra(byte value)
    {
        tmp=(byte)(value&CF);
        value=(byte)((value>>1)|(value&SF));
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Rotate left through carry. The old carry is read from F before F is rewritten and enters bit
    /// 0, while bit 7 leaves into the new carry. 0x80 with carry set gives 0x01 with carry set.
    /// </summary>
    private byte rl(byte value)
    {
        tmp=((value&0x80)!=0)?CF:(byte)0;
        value=(byte)((value<<1)|(F&CF));
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Rotate right through carry: 0x01 with carry clear gives 0x00 with Z, P/V and carry set.
    /// </summary>
    private byte rr(byte value)
    {
        tmp=(byte)(value&CF);
        value=(byte)((value>>1)|((F&CF)<<7));
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Rotate left with bit 7 copied to both bit 0 and carry: 0x81 gives 0x03 with carry set and
    /// P/V set for even parity.
    /// </summary>
    private byte rlc(byte value)
    {
        tmp=((value&0x80)!=0)?CF:(byte)0;
        value=(byte)((value<<1)|(tmp));
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Rotate right with bit 0 copied to both bit 7 and carry: 0x01 gives 0x80 with S and carry
    /// set.
    /// </summary>
    private byte rrc(byte value)
    {
        tmp=(byte)(value&CF);
        value=(byte)((value>>1)|(tmp<<7));
        F=(byte)(SZP[value]|tmp);
        return value;
    }

    /// <summary>
    /// Rotates nibbles left through A's low digit and (HL): memory 0x12 with A=0x34 becomes memory
    /// 0x24 and A=0x31. The locals hide the static tmp1. F keeps carry and takes S, Z and parity
    /// from the new A.
    /// </summary>
    private void rld()
    {
        byte tmp1,tmp2;
        tmp1=tmp2=memory[(H<<8)|L];
        tmp2=(byte)((tmp2<<4)|(A&0x0f));
        A=(byte)((A&0xf0)|(tmp1>>4));
        memory[(H<<8)|L]=tmp2;
        F=(byte)((F&CF)|SZP[A]);
    }

    /// <summary>
    /// Rotates the other way: memory 0x12 with A=0x34 becomes memory 0x41 and A=0x32. The byte cast
    /// drops the bits shifted above bit 7.
    /// </summary>
    private void rrd()
    {
        byte tmp1,tmp2;
        tmp1=tmp2=memory[(H<<8)|L];
        tmp2=(byte)((tmp2>>4)|(A<<4));
        A=(byte)((A&0xf0)|(tmp1&0x0f));
        memory[(H<<8)|L]=tmp2;
        F=(byte)((F&CF)|SZP[A]);
    }

    /// <summary>
    /// Tests one bit. Carry is kept, H is set and N cleared, and S and bits 5 and 3 are copied from
    /// the masked value only, so they can be set only when the tested bit is 7, 5 or 3 and is one.
    /// A zero bit sets Z and P/V together. bit(0x80,0x80) gives S and H; bit(0x01,0xFE) gives Z,
    /// P/V and H.
    /// </summary>
    private void bit(byte bitval,byte value)
    {
        tmp=(byte)(value&bitval);
        F=(byte)((F&CF)|HF|(tmp&(SF|XYF)));
        if(tmp==0)
        {
            F|=ZVPF;
        }
    }

    /// <summary>
    /// One backward copy step with the same flag rules as LDD, plus the repeat while BC is
    /// non-zero.
    /// </summary>
    private void lddr()
    {
        // DE is read and decremented before HL, and each wraps from 0x0000 to 0xFFFF.
        memory[DE--]=memory[HL--];
        F&=SZCF;
        if(C==0)
        {
            B--;
        }
        C--;
        // P/V reports whether BC is still non-zero after this step.
        if(B!=0 || C!=0)
        {
            F|=VPF;
        }
        // The loop repeats by moving PC back onto the two-byte ED B8 opcode. The 5 T-states added
        // here make a repeating pass cost 21, and the last pass 16.
        if(BC!=0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// The local tmp hides the static one and saves the carry before cpA overwrites F, so the
    /// comparison cannot change the carry.
    /// </summary>
    private void cpi()
    {
        byte tmp=(byte)(F&CF);
        // The compared byte is kept for the bit 5 and 3 calculation, because HL has already moved
        // on.
        byte tmp2=memory[HL++];
        cpA(tmp2);
        // BC counts down as bytes: C borrows from B when it is 0, so BC=0x0000 becomes 0xFFFF.
        if(C==0)
        {
            B--;
        }
        C--;
        // cpA's sign, zero, half-carry and subtract flags are kept here. Its carry, P/V and 5/3
        // bits are cleared and the saved carry is put back.
        F=(byte)((F&SZHNF)|tmp);
        // P/V reports whether BC is still non-zero after the decrement.
        if(B!=0 || C!=0)
        {
            F|=VPF;
        }
        else
        {
            F&=NVPF;
        }
        // Bits 5 and 3 come from A minus the byte minus the new half-carry; shifting left by 2
        // moves bit 3 of that value into bit 5 and bit 1 into bit 3. A=0x10 against 0x01 sets H,
        // the value is 0x0E, and both bits end up set.
        F|=(byte)((((A-tmp2-((F&HF)>>4))<<2)&XYF));
    }

    /// <summary>
    /// The repeat works like lddr and the block I/O loops: PC moves back two bytes onto the opcode
    /// with 5 extra cycles, so each comparison is a separate pass of the Exec loop.
    /// </summary>
    private void cpir()
    {
        // cpir repeats while BC is non-zero and stops early on a match, when the zero flag is set.
        cpi();
        // A match sets Z through cpA, which ends the repeat even with BC still non-zero.
        if((B!=0 || C!=0) && (F&ZF)==0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Backward twin of cpi: the same flags, but HL is decremented after the byte is read.
    /// </summary>
    private void cpd()
    {
        byte tmp=(byte)(F&CF);
        byte tmp2=memory[HL--];
        cpA(tmp2);
        if(C==0)
        {
            B--;
        }
        C--;
        F=(byte)((F&SZHNF)|tmp);
        if(B!=0 || C!=0)
        {
            F|=VPF;
        }
        else
        {
            F&=NVPF;
        }
        F|=(byte)((((A-tmp2-((F&HF)>>4))<<2)&XYF));
    }

    /// <summary>
    /// Repeats cpd while BC is non-zero and the last comparison did not match, rewinding PC onto
    /// the two-byte opcode for 21 cycles per repeated pass.
    /// </summary>
    private void cpdr()
    {
        cpd();
        if((B!=0 || C!=0) && (F&ZF)==0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Reads the port with high byte B before its decrement and low byte C, stores the byte at HL
    /// and advances HL. The decrement of B overwrites the flags portIn set straight away.
    /// </summary>
    private void ini()
    {
        byte tmp=portIn(B,C);
        F=(byte)((F&CF)|SZHV_dec[--B]);
        memory[HL++]=tmp;
        // Keeps S, Z and bits 5 and 3 from the B decrement and sets N from bit 7 of the input
        // byte.
        F=(byte)((F&NCHNF&NVPF)|((tmp&SF)>>6));
        // Carry and half-carry are both set when the byte plus C+1 (kept to 8 bits) exceeds 0xFF.
        // Input 0xF0 with C=0x20 gives 0xF0+0x21=0x111, so both are set.
        if((tmp+((C+1)&0xff))>0xff)
        {
            F|=(byte)(CF|HF);
        }
        // P/V takes the parity of the low three bits of that same sum XORed with the decremented
        // B.
        if((SZP[((tmp+((C+1)&0xff))&7)^B]&VPF)!=0)
        {
            F|=VPF;
        }
        // Bits 5 and 3 come from the input byte plus A, shifted left by 2.
        F|=(byte)(((tmp+A)<<2)&XYF);
    }

    /// <summary>
    /// Repeating input. B-- passes the old B as the port's high byte and decrements afterwards, and
    /// F is rebuilt from scratch, with Z only when B reached zero. While B is non-zero, PC is
    /// rewound onto the opcode and 5 cycles are added, so each byte takes its own pass.
    /// </summary>
    private void inir()
    {
        byte tmp=portIn(B--,C);
        memory[HL++]=tmp;
        // F starts from scratch here, so the previous carry and sign are discarded.
        F=(B==0)?ZF:(byte)0;
        if((tmp+((C+1)&0xff))>0xff)
        {
            F|=CHF;
        }
        // Parity of the low three bits of byte plus C+1, XORed with the new B, goes into P/V.
        F|=(byte)(SZP[((tmp+((C+1)&0xff))&7)^B]&VPF);
        if((tmp&0x80)!=0)
        {
            F|=NF;
        }
        F|=(byte)(((tmp+A)<<2)&XYF);
        if(B!=0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Decrementing twin of ini: HL moves down and the carry sum uses C-1 instead of C+1. Bits 5
    /// and 3 keep the values from the B decrement.
    /// </summary>
    private void ind()
    {
        byte tmp=portIn(B,C);
        F=(byte)((F&CF)|SZHV_dec[--B]);
        memory[HL--]=tmp;
        F=(byte)((F&NCHNF&NVPF)|((tmp&SF)>>6));
        if((tmp+((C-1)&0xff))>0xff)
        {
            F|=(byte)(CF|HF);
        }
        if((SZP[((tmp+((C-1)&0xff))&7)^B]&VPF)!=0)
        {
            F|=VPF;
        }
    }

    /// <summary>
    /// Repeating form of ind: the old B is the port's high byte, HL moves down, the flags are
    /// rebuilt from scratch, and PC rewinds while B is non-zero.
    /// </summary>
    private void indr()
    {
        byte tmp=portIn(B--,C);
        memory[HL--]=tmp;
        // Z is the only flag that depends on B directly; the others come from the byte and C-1.
        F=(B==0)?ZF:(byte)0;
        if((tmp+((C-1)&0xff))>0xff)
        {
            F|=CHF;
        }
        F|=(byte)(SZP[((tmp+((C-1)&0xff))&7)^B]&VPF);
        if((tmp&0x80)!=0)
        {
            F|=NF;
        }
        F|=(byte)(((tmp+A)<<2)&XYF);
        if(B!=0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Repeating output. The byte at HL is read and HL advanced, then B is decremented before
    /// portOut, so the port's high byte is the new B. The flag sums use the already advanced L:
    /// byte 0xF0 with new L=0x20 gives 0x110, which sets carry and half-carry.
    /// </summary>
    private void otir()
    {
        byte tmp=memory[HL++];
        // Entering with B=1 sends one byte with high port byte 0 and stops; B=0 wraps to 0xFF and
        // sends 256 bytes.
        portOut(--B,C,tmp);
        F=(B==0)?ZF:(byte)0;
        if((tmp+L)>0xff)
        {
            F|=CHF;
        }
        // P/V comes from the parity of the low three bits of byte plus L, XORed with the new B.
        F|=(byte)(SZP[((tmp+L)&7)^B]&VPF);
        if((tmp&0x80)!=0)
        {
            F|=NF;
        }
        // The rewind lands PC back on the ED prefix, so the next Exec pass runs the whole opcode
        // again.
        if(B!=0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Backward twin of otir: HL moves down after the read, and the L in the flag sums is the
    /// already decremented value.
    /// </summary>
    private void otdr()
    {
        byte tmp=memory[HL--];
        portOut(--B,C,tmp);
        F=(B==0)?ZF:(byte)0;
        if((tmp+L)>0xff)
        {
            F|=CHF;
        }
        if((tmp&0x80)!=0)
        {
            F|=NF;
        }
        // The same P/V rule as otir; it comes after the N test here, which does not change the
        // result because each line ORs in separate bits.
        F|=(byte)(SZP[((tmp+L)&7)^B]&VPF);
        if(B!=0)
        {
            PC-=2;
            cycle+=5;
        }
    }

    /// <summary>
    /// Routes writes by the high port byte alone. High byte 244 latches the value in CPCdata. High
    /// byte 246 records the value's top two bits in CPCswitch if it is empty; a later write there
    /// with those bits clear forwards CPCdata to outb as high 0xFF, low 0xFD for a recorded 0xC0,
    /// or high 0xBF, low 0xFD for 0x80, then empties the switch.
    /// </summary>
    private void portOut(byte porth, byte portl, byte value)
    {
        if(porth==244)
        {
            CPCdata=value;
        }
        else if(porth==246)
        {
            // Only bits 7 and 6 of the value matter to the switch; the low six bits are ignored.
            byte tmp=(byte)(value&0xc0);
            // An empty switch takes the new top bits, which may be zero and leave it empty. While
            // it holds a value, writes with non-zero top bits are ignored.
            if(CPCswitch==0)
            {
                CPCswitch=tmp;
            }
            else
            {
                // Worked sequence: value 0x07 to high byte 244, then 0xC0 to 246, then 0x00 to 246
                // calls outb(0xFF, 0xFD, 0x07) and clears the switch. A recorded 0x40 is released
                // without any call.
                if(tmp==0)
                {
                    if(CPCswitch==0xc0)
                    {
                        // The parameters are reused to carry the forwarded port; the 246 and its
                        // low byte are not passed on.
                        porth=0xff;
                        portl=0xfd;
                        outb(porth,portl,CPCdata);
                    }
                    else if(CPCswitch==0x80)
                    {
                        porth=0xbf;
                        portl=0xfd;
                        outb(porth,portl,CPCdata);
                    }
                    // The switch empties after any write with clear top bits while it held a
                    // value, whether or not anything was forwarded.
                    CPCswitch=0;
                }
            }
        }
        else
        {
            // Every other high byte passes straight through to outb with its low byte and value.
            outb(porth,portl,value);
        }
    }

    /// <summary>
    /// Reads through inb and sets S, Z, parity and bits 5 and 3 from the byte, keeping only the old
    /// carry.
    /// </summary>
    private byte portIn(byte porth,byte portl)
    {
        byte value=inb(porth,portl);
        // & binds tighter than |, so the old F is masked down to its carry before the table entry
        // is ORed in.
        F=(byte)(F&CF|SZP[value]);
        return value;
    }

    /// <summary>
    /// Used only by IN A,(nn): A forms the high port byte and no flags change.
    /// </summary>
    private byte portIn_A(byte port)
    {
        return inb(A,port);
    }

    /// <summary>
    /// Public byte accessors for hosts; the ushort parameter keeps every address inside the 64K
    /// array.
    /// </summary>
    public byte peekb(ushort add)
    {
        return memory[add];
    }

    public void pokeb(ushort add, byte value)
    {
        memory[add]=value;
    }

    /// <summary>
    /// Reads a little-endian word. add++ wraps within 16 bits, so a word at 0xFFFF takes its high
    /// byte from address 0x0000.
    /// </summary>
    public ushort peekw(ushort add)
    {
        return (ushort)(memory[add++]|(memory[add]<<8));
    }

    /// <summary>
    /// Writes the low byte at add and the high byte at add+1, wrapping the same way peekw does.
    /// CALL, RST and interrupt entry use it to push return addresses.
    /// </summary>
    public void pokew(ushort add, ushort value)
    {
        memory[add++]=(byte)value;
        memory[add]=(byte)(value>>8);
    }

    /// <summary>
    /// Serves a pending NMI first, otherwise a maskable request when IFF0 is set. Accepting the NMI
    /// clears IFF0, so a request raised at the same time stays pending. Entry pushes PC, loads the
    /// handler address and adds the cost to cycleCounter.
    /// </summary>
    private void checkInterrupt()
    {
        // Nothing happens unless an NMI is pending or a maskable request meets an enabled IFF0.
        if((IFF0 && IRQ) || NMI)
        {
            // HALT left PC on its own 0x76 opcode. Stepping past it makes the pushed return
            // address the instruction after HALT and ends the halted state.
            if(memory[PC]==0x76)
            {
                PC++;
                halted=false;
            }
            // NMI entry saves IFF0 into IFF1 for RETN, disables maskable interrupts, pushes PC and
            // jumps to 0x0066, charging 11.
            if(NMI)
            {
                IFF1=IFF0;
                NMI=IFF0=false;
                SP-=2;
                pokew(SP,PC);
                PC=0x0066;
                // The cost goes straight into cycleCounter, not into cycle or totalCounter.
                cycleCounter+=11;
            }
            // Tested again after the NMI block: an accepted NMI has cleared IFF0, so this block
            // does not run in the same call.
            if(IFF0 && IRQ)
            {
                IFF0=IFF1=false;
                IRQ=false;
                // Modes 0, 1 and 3 all push PC and jump to 0x0038 for 13; mode 2 charges 19.
                switch(IM)
                {
                    case 0:
                    case 1:
                    case 3:
                        SP-=2;
                        pokew(SP,PC);
                        PC=0x0038;
                        // The request has already been cleared above, so a second Irq is needed
                        // for another entry.
                        cycleCounter+=13;
                        break;
                    case 2:
                        SP-=2;
                        pokew(SP,PC);
                        // Mode 2 reads the handler address from the word at (I<<8)|0xFF. With
                        // I=0x3F the low byte comes from 0x3FFF and the high byte from 0x4000.
                        PC=peekw((ushort)((I<<8)|0xff));
                        cycleCounter+=19;
                        break;
                }
            }
        }
    }
}
