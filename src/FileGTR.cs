/*
 * Converts a GTR module into 16-byte register frames, one per tick, with the pattern number and
 * row in the last two bytes. read parses a fixed 295-byte header of delay, magic, version, base
 * address, title, sample, ornament and pattern tables and position list. Every delay ticks it
 * advances the row, loads a new position's three pattern pointers when needed and calls
 * GTR_PatternInterpreter for channels whose skip counter expired. Each tick, GTR_GetRegisters
 * steps every channel's ornament and sample and folds its flags into a shared mixer byte and
 * regz[6]. Playback ends when the position list runs out.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AYPlayer
{
/// <summary>
/// Per-channel state passed by ref; pointers are file offsets (stored pointer minus address) and
/// position counts rows within the current pattern.
/// </summary>
struct GTR_Channel_Parameters
{
  public byte Note;
  public bool Enabled;
  public bool Envelope_Enabled;
  public ushort OrnamentPointer;
  public ushort SamplePointer;
  public byte Volume;
  public int Note_Skip_Counter;
  public ushort Ton;
  public ushort Address_In_Pattern;
  public byte Amplitude;
  public byte Loop_Ornament_Position;
  public byte Ornament_Length;
  public byte Loop_Sample_Position;
  public byte Sample_Length;
  public byte Position_In_Ornament;
  public byte Position_In_Sample;
  public int position;

};  
class FileGTR
{
	private static  byte[] buffer, regz=null;
	/// <summary>
	/// Maps note index 0..95 to a base Ton; 96 entries, matching the clamp in GTR_GetRegisters.
	/// </summary>
	private static  ushort[] ST_Table=
	{
	  0xEF8,0xE10,0xD60,0xC80,0xBD8,0xB28,0xA88,0x9F0,
	  0x960,0x8E0,0x858,0x7E0,0x77C,0x708,0x6B0,0x640,
	  0x5EC,0x594,0x544,0x4F8,0x4B0,0x470,0x42C,0x3F0,
	  0x3BE,0x384,0x358,0x320,
	  0x2F6,0x2CA,0x2A2,0x27C,0x258,0x238,0x216,0x1F8,
	  0x1DF,0x1C2,0x1AC,0x190,
	  0x17B,0x165,0x151,0x13E,0x12C,0x11C,0x10B,0x0FC,
	  0x0EF,0x0E1,0x0D6,0x0C8,
	  0x0BD,0x0B2,0x0A8,0x09F,0x096,0x08E,0x085,0x07E,
	  0x077,0x070,0x06B,0x064,
	  0x05E,0x059,0x054,0x04F,0x04B,0x047,0x042,0x03F,
	  0x03B,0x038,0x035,0x032,
	  0x02F,0x02C,0x02A,0x027,0x025,0x023,0x021,0x01F,0x01D,0x01C,
	  0x01A,0x019,0x017,0x016,0x015,0x013,0x012,0x011,0x010,0x00F
	 };
	static ushort patterns_ptr, ornaments_ptr, samples_ptr;
	/// <summary>
	/// Ticks left until the next row; reloaded from the first header byte.
	/// </summary>
	static byte DelayCounter;
	static int ind,flength;
	static int CurrentPosition;
	static String gtrid_str;
	static byte Version;
	static byte position, pattern;
	static ushort address;


/// <summary>
/// Reads one channel's pattern bytes up to a row-ending note, 0xD0..0xDF delay, or 0xE0 when
/// Version is above 16, applying sample, ornament, envelope, volume and skip commands on the way.
/// Nothing is read once position reaches 0x40.
/// </summary>
private void GTR_PatternInterpreter(ref GTR_Channel_Parameters chan)
{
      // Reset so a channel without a skip command is read again on the next row.
      chan.Note_Skip_Counter =0;

      while(chan.position < 0x40)
      { byte a;
        a=buffer[chan.Address_In_Pattern++];
       if(a <= 0x5F)
       {
        /* Set frequency - 0x00-0x5F */
        chan.Note = a;
        // A note restarts both the sample and the ornament from their beginnings.
        chan.Position_In_Sample =  0;
        chan.Position_In_Ornament = 0;
        chan.Enabled = true;

	 chan.position = chan.position + 1;
        return;
       }
       if(a <= 0x6F)
       {
        /* Set sample pointer - 0x60-0x6F */
        a &= 0x0F;
        chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer, samples_ptr + a*2)-address);
        
        // Sample and ornament headers hold a loop position and a length; the pointer is left at
        // the first data byte.
        chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
        chan.Sample_Length = buffer[chan.SamplePointer++];
       }
       else if(a <= 0x7F)
       {
        /* Set ornament pointer - 0x70-0x7F */
        a &= 0xF;
        chan.OrnamentPointer = (ushort)(BitConverter.ToUInt16(buffer, ornaments_ptr + a*2)-address);

        chan.Loop_Ornament_Position = buffer[chan.OrnamentPointer++];
        chan.Ornament_Length = buffer[chan.OrnamentPointer++];
        chan.Position_In_Ornament = 0;
        chan.Envelope_Enabled = false;
       }
       else if(a <= 0xBF)
       {
        /* Empty cells - 0x80-0xBF */
        chan.Note_Skip_Counter =(byte)(a - 0x80);

	 // The skip does not end the row, so the next byte still supplies this row; e.g. 0x83 skips 3
	 // rows and adds 3 to position.
	 chan.position = (byte)(chan.position + chan.Note_Skip_Counter);
       }
       else if(a <= 0xCF)
       {
        /* Set envelope pointer - 0xC0-0xCF */
        a &= 0xF;
        // Low nibble goes to regz[13] and the next byte to regz[11].
        regz[13] = a;
        regz[11] = buffer[chan.Address_In_Pattern++];
        chan.Envelope_Enabled = true;
       }
       else if(a <= 0xDF)
       {
        /* Empty cells (note delay) - 0xD0-0xDF */
        chan.position++;
        return;
       }
       else if(a == 0xE0)
       {
        /* Disables channel - 0xE0 */
        chan.Enabled = false;
        // Below version 17, 0xE0 falls through and also sets volume 15.
        if(Version > 16)
	       {
	        chan.position = (byte)(chan.position + 1);
                return;
	       }
       }
       // Volume is the inverted low nibble, from 15 for 0xE0 down to 0 for 0xEF; 0xF0..0xFF are
       // skipped.
       if(a >= 0xE0 && a <= 0xEF)
       {
        /* Set actual volume - 0xE0-0xEF */
        a ^= 0xFF;
        a &= 0x0F;
        chan.Volume = a;
       }
   }//end while
}
/// <summary>
/// Computes one channel's Ton and Amplitude and shifts its mixer bits into tempmixer; call it for
/// channels 1, 2, 3 in that order.
/// </summary>
private void GTR_GetRegisters(ref GTR_Channel_Parameters chan, ref byte tempmixer)
{
       if (chan.Enabled)
           {
            int a;
            sbyte o;

            a = chan.Note;

            // Ornament and sample positions wrap to their loop positions when they reach their
            // lengths.
            if(chan.Position_In_Ornament >= chan.Ornament_Length) 
                          chan.Position_In_Ornament = chan.Loop_Ornament_Position;

            // While an envelope is on, the ornament is neither applied nor advanced.
            if(chan.Envelope_Enabled==false)
               {
                o = (sbyte)buffer[chan.OrnamentPointer + chan.Position_In_Ornament++];
                a +=o;
               }
  
            if(a<0)
     	        a = 0;
            else if(a > 95)	
                   a = 95;

	if(chan.Position_In_Sample >= chan.Sample_Length) 
	            chan.Position_In_Sample = chan.Loop_Sample_Position;

            // Each sample entry is 4 bytes: amplitude, a flag byte and a signed 16-bit offset
            // added to the table tone.
            int b = chan.SamplePointer + chan.Position_In_Sample;
            chan.Amplitude =(byte)( buffer[b++]-chan.Volume);
            byte c = buffer[b++];
            chan.Ton = (ushort)(ST_Table[a]+BitConverter.ToInt16(buffer,b));
            chan.Position_In_Sample = (byte)(chan.Position_In_Sample+4);
           // Noise bits of all channels are OR-ed together; read clears regz[6] first.
           regz[6] |= (byte)(c & 0x1F);

            // A negative result becomes 0; e.g. amplitude 5 minus volume 8 gives 0xFD, which is
            // -3.
            if((sbyte)chan.Amplitude < 0)
                   chan.Amplitude = 0;
            else chan.Amplitude &= 0x0F;
            if ((c & 0x80) != 0) 
               if(chan.Envelope_Enabled)
                   chan.Amplitude |= 0x10;
            // Flags 0x40 and 0x20 set the same tempmixer bits that a disabled channel sets.
            if ((c & 0x40) != 0) tempmixer |= 0x40;
            if ((c & 0x20) != 0) tempmixer |= 0x08;       
           }
      else
	{ 
	    chan.Amplitude =  0x00;
	   tempmixer |=0x48;
      	}
      // After three calls, channel n's 0x08 bit lands at bit n-1 and its 0x40 bit at bit n+2;
      // three disabled channels give 0x3F.
      tempmixer >>=1;
}
/// <summary>
/// Decodes the GTR file from br into output frames and fills minfo; on an I/O error or bad
/// structure it returns false with error_string set.
/// </summary>
public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
{
    GTR_Channel_Parameters chan1= new GTR_Channel_Parameters();
    GTR_Channel_Parameters chan2= new GTR_Channel_Parameters();
    GTR_Channel_Parameters chan3= new GTR_Channel_Parameters();

 minfo.clear();
 regz = new byte[16];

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


  Encoding Win1251Code = Encoding.Default;
  ushort j=0;

     // The header is 1+3+1+2+32+30+32+192+2 = 295 bytes.
     if(flength< 295) 
       { 
        minfo.error_string="Wrong GTR file structure!";
        return false;        
       } 

   byte a;
   
   a= buffer[j++];
   gtrid_str = Win1251Code.GetString(buffer,j,3); j+=3;
   Version = buffer[j++];
   address= BitConverter.ToUInt16 (buffer,j); j+= 2;
   minfo.Title = Win1251Code.GetString(buffer,j,32); j += 32;
   // Strips a range of low control characters, trims spaces at both ends and collapses runs of
   // spaces.
   Regex r1 = new Regex ( "[\\0-\\30]+");
   minfo.Title =r1.Replace(minfo.Title,"");
   r1 = new Regex ( " *$");
   minfo.Title =r1.Replace(minfo.Title,"");
   r1 = new Regex ( "^ *");
   minfo.Title =r1.Replace(minfo.Title,"");
   r1 = new Regex ( " {2,}");
   minfo.Title =r1.Replace(minfo.Title," ");  
   samples_ptr = j;                              j += (15 * 2);
   ornaments_ptr = j;                        j += (16 * 2);
   // Each pattern entry is three 2-byte channel pointers, and position-list values are byte
   // offsets into this table, so a value of 12 selects pattern 2.
   patterns_ptr = j;                             j += 3 * 2 * 32;
   // The position list follows the header: its length, the loop position, then the entries.
   byte positions_length = buffer[j++];
   byte loop_position =buffer[j++];
   ushort ptrnpos = j;
   if(flength <(295+positions_length) || gtrid_str != "GTR" || patterns_ptr >= flength||samples_ptr>=flength) 
       {
        minfo.error_string="Wrong GTR file structure!";
        return false;        
       }
    minfo.loopFrame = 0;
   // DelayCounter 1 makes the first tick read a row; CurrentPosition -1 forces the first position
   // to load.
   DelayCounter = 1;
   CurrentPosition = -1;
   int frame_count=0;
  output = new byte[0x1000];
   // All channels start with the second sample-table slot and the first ornament.
   chan1.SamplePointer= (ushort)(BitConverter.ToUInt16 (buffer, samples_ptr+2) - address);
    chan1.Loop_Sample_Position = buffer[chan1.SamplePointer++];
    chan1.Sample_Length =buffer[chan1.SamplePointer++];
    chan1.OrnamentPointer = (ushort)(BitConverter.ToUInt16 (buffer, ornaments_ptr) - address);
    chan1.Loop_Ornament_Position = buffer[chan1.OrnamentPointer++];
    chan1.Ornament_Length= buffer[chan1.OrnamentPointer++];
  chan2.SamplePointer=chan1.SamplePointer;
  chan2.Loop_Sample_Position = chan1.Loop_Sample_Position;
  chan2.Sample_Length = chan1.Sample_Length;
  chan2.OrnamentPointer = chan1.OrnamentPointer;
  chan2.Loop_Ornament_Position = chan1.Loop_Ornament_Position;
  chan2.Ornament_Length = chan1.Ornament_Length;
  chan3.SamplePointer=chan1.SamplePointer;
  chan3.Loop_Sample_Position = chan1.Loop_Sample_Position;
  chan3.Sample_Length = chan1.Sample_Length;
  chan3.OrnamentPointer = chan1.OrnamentPointer;
  chan3.Loop_Ornament_Position = chan1.Loop_Ornament_Position;
  chan3.Ornament_Length = chan1.Ornament_Length;

  while(true)
  {
  // Reset each tick, so an envelope command's value appears only in that tick's frame.
  regz [13]  = 0xFF;
  if((--DelayCounter) == 0)
  {
        DelayCounter = a;
        position++;
      if((--chan1.Note_Skip_Counter)<0) 
        {
            	// Channel 1 drives positions: it loads a new one at start, after 64 rows, or when
            	// its next byte is 0xFF.
            	if(CurrentPosition == -1 || position > 0x3F || buffer[chan1.Address_In_Pattern] == 0xFF)
    	    {
    		if(++CurrentPosition >= positions_length) break;
     		if(CurrentPosition == loop_position) minfo.loopFrame = frame_count;
              ind = patterns_ptr + buffer[ptrnpos + CurrentPosition];
    		pattern = (byte)(buffer[ptrnpos + CurrentPosition] / 6);
		position=0;chan1.position =0;

		chan2.position =0;
		chan3.position =0;
    		chan1.Address_In_Pattern =(ushort)(( buffer[ind++]| buffer[ind++]<<8) - address);
    		chan2.Address_In_Pattern = (ushort)((buffer[ind++]|buffer[ind++]<<8) - address);
    		chan3.Address_In_Pattern = (ushort)((buffer[ind++]|buffer[ind++]<<8) - address);
    	    }
		   GTR_PatternInterpreter(ref chan1);
        
         }
        if((--chan2.Note_Skip_Counter)<0) GTR_PatternInterpreter(ref chan2);
        if((--chan3.Note_Skip_Counter)<0) GTR_PatternInterpreter(ref chan3);
  }
 byte tempmixer=0;
regz[6]=0x00;
GTR_GetRegisters(ref chan1,ref tempmixer);
GTR_GetRegisters(ref chan2,ref tempmixer);
GTR_GetRegisters(ref chan3,ref tempmixer);

  regz[0] = (byte) chan1.Ton;
  regz[1] = (byte)((chan1.Ton>>8) & 0x0F);
  regz[2] = (byte) chan2.Ton;
  regz[3] = (byte)((chan2.Ton>>8) & 0x0F);
  regz[4] = (byte) chan3.Ton; 
  regz[5] = (byte)((chan3.Ton>>8) & 0x0F);
  regz[7] = tempmixer;
  regz[8] = chan1.Amplitude;
  regz[9] = chan2.Amplitude;
  regz[10] = chan3.Amplitude;
  // The last two frame bytes carry the pattern number and the row.
  regz[14] = pattern;
  regz[15] = position;

   regz.CopyTo(output,frame_count*16);
   frame_count ++;
	if(((frame_count*16)%0x1000)==0)
		Array.Resize<byte>(ref output,(frame_count*16)+0x1000); 
  }
 buffer = null;

 // A loop point in the last fifth is discarded; e.g. with 1000 frames, any loopFrame above 800
 // becomes 0.
 if(minfo.loopFrame > frame_count*4/5) minfo.loopFrame = 0;
   minfo.frameCount = frame_count;
  

minfo.frate=50;
uint clock = 3546900;
minfo.chiptype = 22849;
minfo.freq = clock / 2;
minfo.filled = true;
minfo.patterninfo =true;

return true;

}//end procedure

}
}
