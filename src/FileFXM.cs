/*
 * Converts an FXM module into a stream of 16-byte register frames, one per tick, by simulating
 * three channels over the whole file held in the static buffer. read loads the file, checks the
 * header and relocates the three start pointers by the base address. On each tick, a channel whose
 * Note_Skip_Counter has run out goes through FXM_PatternInterpreter; any other channel goes
 * through FXM_GetRegisters, which steps its sample and ornament. Both methods update a channel
 * struct passed by ref and share buffer, flength, address, Noise_Base and regz. Frames go into
 * output, which grows in 0x1000-byte steps, until the third channel jumps back to its start or
 * 30000 frames exist.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace AYPlayer
{
	/// <summary>
	/// Per-channel playback state, passed by ref so both routines update the caller's copy; every
	/// pointer field holds a file offset, that is, a stored pointer minus address.
	/// </summary>
	struct FXM_Channel_Parameters
	{
		public ushort Address_In_Pattern;
		public ushort OrnamentPointer;
		public ushort SamplePointer;
		public ushort Point_In_Sample;
		public ushort Point_In_Ornament;
		/// <summary>
		/// Return stack: 0x81 pushes one return offset, 0x82 pushes a count and loop-body pair,
		/// 0x83 and 0x89 pop.
		/// </summary>
		public ushort[] Stek;
		public ushort PrevAddr;
		public int Note;
		public int Note_Skip_Counter;
		public byte Amplitude;
		public byte Volume;
		public int Transposit;
		public byte FXM_Mixer;
		public int Sample_Tik_Counter;
		public ushort Ton;
  		public bool b2e;
  		/// <summary>
  		/// Set by ornament byte 130 and cleared by 131 or a new note; when set, ornament steps move
  		/// Note through the table, otherwise they are added to Ton directly.
  		/// </summary>
  		public bool b3e;
  		/// <summary>
  		/// Set when a 0x80 jump lands on the channel's start offset; read stops on the third
  		/// channel's flag.
  		/// </summary>
  		public bool finished;
 		/// <summary>
 		/// 0x8A sets b0e and clears b1e, 0x8B clears both; a note restarts the sample only while
 		/// b1e is false and then copies b0e into it, so after 0x8A only the first note restarts the
 		/// sample.
 		/// </summary>
 		public bool b0e;
  		public bool b1e;	
	}
class FileFXM
{
	/// <summary>
	/// Maps a note index to the Ton value for the tone registers; 84 entries, so 0x53 is the
	/// highest valid index and the code clamps to it.
	/// </summary>
	private static ushort[] FXM_Table = {
  0x0FBF, 0x0EDC, 0x0E07, 0x0D3D, 0x0C7F, 0x0BCC, 0x0B22, 0x0A82, 0x09EB, 0x095D, 0x08D6,
  0x0857, 0x07DF, 0x076E, 0x0703, 0x069F, 0x0640, 0x05E6, 0x0591, 0x0541, 0x04F6, 0x04AE,
  0x046B, 0x042C, 0x03F0, 0x03B7, 0x0382, 0x034F, 0x0320, 0x02F3, 0x02C8, 0x02A1, 0x027B,
  0x0257, 0x0236, 0x0216, 0x01F8, 0x01DC, 0x01C1, 0x01A8, 0x0190, 0x0179, 0x0164, 0x0150,
  0x013D, 0x012C, 0x011B, 0x010B, 0x00FC, 0x00EE, 0x00E0, 0x00D4, 0x00C8, 0x00BD, 0x00B2,
  0x00A8, 0x009F, 0x0096, 0x008D, 0x0085, 0x007E, 0x0077, 0x0070, 0x006A, 0x0064, 0x005E,
  0x0059, 0x0054, 0x004F, 0x004B, 0x0047, 0x0043, 0x003F, 0x003B, 0x0038, 0x0035, 0x0032,
  0x002F, 0x002D, 0x002A, 0x0028, 0x0025, 0x0023, 0x0021

};
		/// <summary>
		/// buffer holds the whole file; regz is the frame being built, reused across ticks, so a
		/// register not written in a tick keeps its last value.
		/// </summary>
		private static byte[] buffer, regz=null;
		private static byte Noise_Base;
		/// <summary>
		/// File offset equals stored pointer minus address; read sets address to the header base
		/// word minus 6, so a pointer equal to the base word maps to offset 6.
		/// </summary>
		private static ushort address;
		private static int flength;
		private static ushort initA, initB, initC;

/// <summary>
/// Runs one tick for a channel between pattern rows: steps the sample when its tick counter
/// expires, takes one ornament step while the channel has a tone, then refreshes the noise register
/// and the amplitude.
/// </summary>
private void FXM_GetRegisters(ref FXM_Channel_Parameters chan)
{
byte a,c=0;

 if (--chan.Sample_Tik_Counter==0) 
  {     /* Skip value */
     while (true) 
      { if (chan.Point_In_Sample >= flength) break;
       a =buffer[chan.Point_In_Sample++];
       // Bytes 0..29 set Volume and are followed by a tick-count byte; e.g. 10 then 3 holds volume
       // 10 for 3 ticks.
       if(a <= 29)
	{/* Set volume */
          chan.Volume = a;
          chan.Sample_Tik_Counter =buffer[chan.Point_In_Sample++];
          break;
        }
       // 50..65 set volume 0..15 for one tick; e.g. 55 gives volume 5.
       if((a >=50)&&(a <=65))
        { /* Quick set volume */
          chan.Volume = (byte)(a - 50); chan.Sample_Tik_Counter = 1;
         break;
        }
       // 128 jumps to the relocated pointer in the next word and reads again from there.
       if(a == 128) 
         {
           chan.Point_In_Sample = (ushort)(BitConverter.ToUInt16(buffer,chan.Point_In_Sample)-address);
           continue;
         }
         // Any other byte is consumed and leaves Volume and the counter unchanged.
         break;
        }//end while
    }

   // With Ton 0 (a rest, or a note clamped past 0x53) the ornament is frozen.
   if(chan.Ton!=0)
    if(chan.b2e == false)
     {
      bool ornament_end = false;
      while (true) 
       {

       // Running off the end of the file flags the ornament as ended, so no step is applied this
       // tick.
       if(chan.Point_In_Ornament >= flength) { ornament_end = true; break; }
        c=buffer[chan.Point_In_Ornament++];
        // Control bytes read another byte: 128 jumps, 130/131 switch note or tone mode, and 132
        // toggles bits 0 and 3 of the mixer.
        if(c ==128)      
         { chan.Point_In_Ornament = (ushort)(BitConverter.ToUInt16(buffer, chan.Point_In_Ornament)-address);
          continue;
         }
        if(c ==130) 
          {
           chan.b3e=true; 
           continue;
          }
        else  
         if(c ==131) 
          {
           chan.b3e=false; 
           continue;
          }
           else
           if(c == 132) 
            {
              chan.FXM_Mixer ^= 0x09; 
              continue;
            }
   
        break;
       } //end while
 
             if(!ornament_end)
             {
              // In note mode the signed byte shifts Note; e.g. Note 0x50 plus 5 gives 0x55, which
              // exceeds 0x53, so Note becomes 0x53 and Ton 0.
              if(chan.b3e)
               { chan.Note += (sbyte)c;
                 if(chan.Note > 0x53) 
                  { chan.Note = 0x53;
                    chan.Ton = 0;
                   }
                   else 
                    { if(chan.Note < 0) chan.Note = 0;
                      chan.Ton = FXM_Table[chan.Note];
                    }
               }
              else 
 	       {
                 // Otherwise the signed byte is added to Ton and a result with the top bit set
                 // becomes 0; e.g. Ton 3 plus -5 wraps to 0xFFFE and is cleared.
                 chan.Ton = (ushort)(chan.Ton + (sbyte)c);
                 if ((short)(chan.Ton) < 0) chan.Ton = 0;
	       }
             }
     }//end if
      // Noise_Base is shared, so regz[6] follows the latest noise command of any channel.
      regz [6]= (byte)(Noise_Base & 0x1F);
    
      chan.b2e = false;
      // Only the low four bits of Volume reach the output, and a toneless channel outputs
      // amplitude 0.
      if(chan.Ton != 0) chan.Amplitude = (byte)(chan.Volume & 0x0F);
	else chan.Amplitude = 0;
  
}//end subroutine

/// <summary>
/// Executes pattern commands for one channel until a note or rest ends the row; init_addr is the
/// channel's start offset, used for end detection. A read that would pass flength returns with the
/// channel as is.
/// </summary>
private void FXM_PatternInterpreter(ref FXM_Channel_Parameters chan,int init_addr)
  {
  byte a;
   while(true) 
    {
	if(chan.Address_In_Pattern >= flength) return;
    a=buffer[chan.Address_In_Pattern++];
    // 0x00 is a rest; 0x01..0x54 give Note a-1 plus Transposit, e.g. a=0x10 with Transposit 2
    // gives Note 0x11.
    if(a <= 0x54) /* New note */ 
     {
      if(a !=0) 
    	{ chan.Note = (sbyte)(a - 1 + chan.Transposit);
          if((sbyte)chan.Note>0x53) 
              { chan.Note = 0x53;
                 chan.Ton = 0;
               }
           else 
              { if(chan.Note < 0) chan.Note = 0;
                 chan.Ton = FXM_Table[chan.Note];
                }
        chan.b3e = false;
	}
      else chan.Ton = 0;

	if(chan.Address_In_Pattern >= flength) return;      
      // Row length byte minus one: read decrements the counter each tick and calls back once it
      // drops below zero, so a length of 4 stores 3 and the row lasts 4 ticks; a length of 0
      // stores 255.
      chan.Note_Skip_Counter =(byte)( buffer[chan.Address_In_Pattern++]-1);
      chan.Point_In_Ornament = chan.OrnamentPointer;
      // Restarting a sample reads its first byte as Volume and its second as the tick count.
      if(chan.b1e == false)
       {
        chan.b1e = chan.b0e;
        chan.Point_In_Sample = chan.SamplePointer;
        if(chan.Point_In_Sample >= flength) return;
        chan.Volume = buffer[chan.Point_In_Sample++]; 
        // A tick count lying past the end of the file is taken as 1.
        if(chan.Point_In_Sample >= flength) chan.Sample_Tik_Counter = 1;
        else chan.Sample_Tik_Counter = buffer[chan.Point_In_Sample++];
        regz[6]= (byte)(Noise_Base & 0x1F);

        chan.b2e = false;
        if(chan.Ton != 0) chan.Amplitude = (byte)(chan.Volume & 0x0F);
        else chan.Amplitude = 0;
        
       }
      else
       {
         // With the sample kept running, this tick is processed like any other between rows.
         FXM_GetRegisters(ref chan);
        }
      return;
     }
    // 0x80 jumps; it sets finished when the target is init_addr and differs from PrevAddr, the
    // latest 0x81 or 0x83 target, which starts as the start offset.
    if(a==0x80)
     {
	if(chan.Address_In_Pattern+1 >= flength) return;
      chan.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer,chan.Address_In_Pattern)-address);
       if(chan.Address_In_Pattern != chan.PrevAddr)
          if(init_addr == chan.Address_In_Pattern)
             chan.finished = true;

      continue;
     }
   // The return offset skips the 2-byte pointer; 0x89 pops it.
   if(a==0x81) 
    {
      Array.Resize<ushort>(ref chan.Stek,chan.Stek.Length+1);
      chan.Stek[chan.Stek.Length-1] = (ushort)(chan.Address_In_Pattern+2);

	if(chan.Address_In_Pattern+1 >= flength) return;
      chan.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer,chan.Address_In_Pattern)-address);
      chan.PrevAddr = chan.Address_In_Pattern;
      continue;
    }
   // Pushes the repeat count from the next byte and the offset of the loop body.
   if(a==0x82) 
    {
	Array.Resize<ushort>(ref chan.Stek,chan.Stek.Length+2);
	chan.Stek[chan.Stek.Length-2] = buffer[chan.Address_In_Pattern++];
      	chan.Stek[chan.Stek.Length-1] = chan.Address_In_Pattern;
      continue;		
    }
   // Decrements the count and jumps back while it is non-zero, else drops the pair; a count of 3
   // runs the body three times.
   if(a ==0x83) 
     {
 	chan.Stek[chan.Stek.Length-2]-=1;
      	if(chan.Stek[chan.Stek.Length-2]!=0) 
		{
      		chan.Address_In_Pattern = 	chan.Stek[chan.Stek.Length-1];
		chan.PrevAddr = chan.Address_In_Pattern;
		}
      	else Array.Resize<ushort>(ref chan.Stek,chan.Stek.Length-2);

	continue;		
     }
   // Sets the shared noise base to the low five bits of the next byte.
   if(a ==0x84) 
    {
	if(chan.Address_In_Pattern >= flength) break;
	Noise_Base = (byte)(buffer[chan.Address_In_Pattern++]&0x1F);
 	continue;
     }
    if(a == 0x85) 
     {
	if(chan.Address_In_Pattern >= flength) break;
      	chan.FXM_Mixer = buffer[chan.Address_In_Pattern++];
     continue;
     }
    if(a == 0x86)
     {
	if(chan.Address_In_Pattern+1 >= flength) break;
      	// 0x86 and 0x87 only store relocated pointers; they take effect at the next note.
      	chan.OrnamentPointer = (ushort)(BitConverter.ToUInt16(buffer,chan.Address_In_Pattern)-address);
      	chan.Address_In_Pattern += 2;
       	continue;
     }
    if(a == 0x87) 
    {
	if(chan.Address_In_Pattern+1 >= flength) break;	
      chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer,chan.Address_In_Pattern)-address);
      chan.Address_In_Pattern += 2;
      continue;
    }
    if(a == 0x88) 
    {
	if(chan.Address_In_Pattern >= flength) break;
      chan.Transposit= (sbyte)(buffer[chan.Address_In_Pattern++]);
      continue;
    }
    if(a == 0x89) 
    {
        // Returns to the offset pushed by the last 0x81 call.
        chan.Address_In_Pattern = chan.Stek[chan.Stek.Length-1];
        Array.Resize<ushort>(ref chan.Stek,chan.Stek.Length-1);
      continue;
    }
    if(a == 0x8A)
      {
      chan.b0e = true;
      chan.b1e = false;
	continue;
      }
    if(a ==0x8B)
      { 	
       chan.b0e = false;
       chan.b1e = false;
	continue;
      }
    if(a ==0x8C) 
      {
	  // Skips a 2-byte operand.
	  chan.Address_In_Pattern = (ushort)(chan.Address_In_Pattern+2);
	  continue;
      }    
    if(a ==0x8D) 
      {
      if(chan.Address_In_Pattern>=flength) break;
      Noise_Base += (byte)(buffer[chan.Address_In_Pattern++]&0x20);
      continue;       
      }
    if(a == 0x8E) 
      {
	if(chan.Address_In_Pattern >= flength) break;
      	chan.Transposit +=(sbyte)buffer[chan.Address_In_Pattern++];
	continue;
      }
      	// An unknown byte ends the call with the counter still negative, so the channel is
      	// interpreted again next tick.
      	break;
     }
  }		

/// <summary>
/// Decodes the FXM file from br into output frames and fills minfo; on an I/O error or a bad header
/// it returns false with error_string set. br is closed here.
/// </summary>
public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
{   
    FXM_Channel_Parameters chan1= new FXM_Channel_Parameters();
    FXM_Channel_Parameters chan2= new FXM_Channel_Parameters();
    FXM_Channel_Parameters chan3= new FXM_Channel_Parameters();
regz = new byte[16];
minfo.clear();
	
   try { 
	flength = (int)br.BaseStream.Length;
	buffer = new byte[flength];
	br.Read(buffer,0,flength);
	br.Close();
	}
    catch(IOException)
	{
         minfo.error_string="I/O Error!";
         return false;
	}
    minfo.loopFrame = 0;

   Encoding Win1251Code = Encoding.Default;


  // Starts with room for 256 frames of 16 bytes.
  output = new byte[0x1000];

    int frame_count=0;
// The header needs 12 bytes: 4-byte magic, the base word at 4, and start pointers for the three
// channels at 6, 8 and 10.
if(flength<12)
   { minfo.error_string="Wrong FXM file structure!";
    return false;
    }
if(Win1251Code.GetString(buffer,0,4)!="FXSM")
   { minfo.error_string="Wrong FXM file structure!";
    return false;
    }

   Noise_Base = 0;
   address = BitConverter.ToUInt16 (buffer,4);
   address -= 6;
   initA = (ushort)(BitConverter.ToUInt16 (buffer,6)-address);
   initB = (ushort)(BitConverter.ToUInt16 (buffer,8)-address);
   initC =  (ushort)(BitConverter.ToUInt16 (buffer,10)-address);

    chan1.Address_In_Pattern =initA;
    chan2.Address_In_Pattern =initB;
    chan3.Address_In_Pattern =initC;


    if(chan1.Address_In_Pattern>=flength || chan2.Address_In_Pattern>=flength || chan3.Address_In_Pattern>=flength)
   {
    minfo.error_string="Wrong FXM file structure!";
    return false;

   }
     // Every channel starts with mixer 8, an empty stack and PrevAddr at its own start, which the
     // 0x80 end test compares against.
     chan1.FXM_Mixer = 0x08;
     chan1.Stek = new ushort[0];
     chan1.PrevAddr = initA;
     chan2.FXM_Mixer = 0x08;
     chan2.Stek = new ushort[0];
     chan2.PrevAddr = initB;
     chan3.FXM_Mixer = 0x08;
     chan3.Stek = new ushort[0];
     chan3.PrevAddr = initC;
  
// Each iteration is one tick; the 30000-frame cap ends modules whose third channel never loops.
while(frame_count<30000) {

   // Fresh structs have counter 0, so the first tick reads the first row of every channel.
   if((--chan1.Note_Skip_Counter)<0) 
           FXM_PatternInterpreter(ref chan1,initA); 
    else FXM_GetRegisters(ref chan1);

   if((--chan2.Note_Skip_Counter)<0) 
           FXM_PatternInterpreter(ref chan2,initB); 
    else FXM_GetRegisters(ref chan2);

   if((--chan3.Note_Skip_Counter)<0) 
           FXM_PatternInterpreter(ref chan3,initC); 
    else FXM_GetRegisters(ref chan3);

  // The frame of the tick on which the loop is detected is not stored.
  if(chan3.finished) break;

  // Each tone pair holds the low byte of Ton and the low four bits of its high byte.
  regz[0] = (byte) chan1.Ton;
  regz[1] = (byte)((chan1.Ton>>8) & 0x0F);
  regz[2] = (byte) chan2.Ton;
  regz[3] = (byte)((chan2.Ton>>8) & 0x0F);
  regz[4] = (byte) chan3.Ton; 
  regz[5] = (byte)((chan3.Ton>>8) & 0x0F);
  // Channel mixers are shifted by 0, 1 and 2; e.g. all at 8 gives 0x08|0x10|0x20 = 0x38, masked to
  // six bits.
  regz[7] = (byte)((chan1.FXM_Mixer | (chan2.FXM_Mixer<<1) | (chan3.FXM_Mixer<<2)) & 0x3F);
  regz[8] = chan1.Amplitude;
  regz[9] = chan2.Amplitude;
  regz[10] = chan3.Amplitude;
  regz[13] = 0xFF;
regz.CopyTo(output,frame_count*16);
frame_count++;
	// When 256 frames fill 4096 bytes, the array grows to 8192, so the next CopyTo always fits.
	if(((frame_count*16)%0x1000)==0)
		Array.Resize<byte>(ref output,(frame_count*16)+0x1000);

 
}//end global while
buffer = null;
   
   minfo.frameCount = frame_count;
   minfo.loopFrame = 0;
   

// freq is half the clock value, 1773450.
minfo.frate=50;
uint clock = 3546900;
minfo.chiptype = 22849;
minfo.freq = clock / 2;
minfo.filled = true;
// regz[14] and regz[15] are never written here and stay 0.
minfo.patterninfo =false;

return true;
}//end procedure

}
}
