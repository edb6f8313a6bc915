/*
 * Encodes packed 1-bit rows with ITU-T T.6 (CCITT Group 4) two-dimensional coding, as the PDF
 * filter /CCITTFaxDecode with /K -1 reads it. Each row is coded against the row above it, and the
 * first row against an imaginary all-white row. Rows are not byte-aligned, the last byte is padded
 * with zero bits, and no end-of-block code is written. Encode returns null when the coded data
 * would not be smaller than the packed rows, so the caller can fall back to Flate.
 */
using System;
using System.IO;

namespace ErasePdf {
internal static class CcittG4 {
 /// <summary>
 /// T.4 code words as bit strings: terminating codes for runs 0-63, make-up codes for 64-1728 in
 /// steps of 64, and the extended make-up codes 1792-2560 that both colours share.
 /// </summary>
 static readonly string[] WhiteTerminating=("00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 "+
  "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 0011000 00000010 00000011 00011010 "+
  "00011011 00010010 00010011 00010100 00010101 00010110 00010111 00101000 00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 "+
  "00001011 01010010 01010011 01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 00110010 00110011 00110100").Split(' ');
 static readonly string[] WhiteMakeUp=("11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 011010010 011010011 "+
  "011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 010011000 010011001 010011010 011000 010011011").Split(' ');
 static readonly string[] BlackTerminating=("0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 000011000 "+
  "0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 00000101000 00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 000001101001 "+
  "000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 000011010110 000011010111 000001101100 000001101101 000011011010 000011011011 000001010100 000001010101 000001010110 000001010111 "+
  "000001100100 000001100101 000001010010 000001010011 000000100100 000000110111 000000111000 000000100111 000000101000 000001011000 000001011001 000000101011 000000101100 000001011010 000001100110 000001100111").Split(' ');
 static readonly string[] BlackMakeUp=("0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 0000001101100 0000001101101 0000001001010 "+
  "0000001001011 0000001001100 0000001001101 0000001110010 0000001110011 0000001110100 0000001110101 0000001110110 0000001110111 0000001010010 "+
  "0000001010011 0000001010100 0000001010101 0000001011010 0000001011011 0000001100100 0000001100101").Split(' ');
 static readonly string[] ExtendedMakeUp="00000001000 00000001100 00000001101 000000010010 000000010011 000000010100 000000010101 000000010110 000000010111 000000011100 000000011101 000000011110 000000011111".Split(' ');
 /// <summary>
 /// Vertical mode codes indexed by a1 - b1 + 3, so VL3 comes first and VR3 last.
 /// </summary>
 static readonly string[] Vertical={"0000010","000010","010","1","011","000011","0000011"};
 const string Pass="0001",Horizontal="001";
 /// <summary>
 /// Input rows are (w + 7) / 8 bytes each, most significant bit first, and a set bit is white.
 /// </summary>
 public static byte[] Encode(byte[] packed,int w,int h){
  int rowBytes=(w+7)/8;var output=new Bits();
  // Changing elements of the reference and the coding line; the all-white first reference line
  // has none. Each list ends in w three times, the imaginary change after the last pixel.
  var reference=new int[w+3];var coding=new int[w+3];reference[0]=reference[1]=reference[2]=w;
  for(int y=0;y<h;y++){
   Changes(packed,y*rowBytes,w,coding);
   // a0 starts on the imaginary white pixel before the row; change i of a line turns to black
   // when i is even, so a0's colour is white while the next change a1 has an even index.
   int a0=-1,i=0,j=0;
   while(a0<w){
    while(coding[i]<=a0)i++;
    int a1=coding[i],a2=coding[i+1];
    // b1 is the first change of the reference line after a0 that has the opposite colour to a0,
    // which is the colour that a1 turns to, so b1's index has the parity of i.
    while(reference[j]<=a0||(j&1)!=(i&1))j++;
    int b1=reference[j],b2=reference[j+1];
    if(b2<a1){output.Put(Pass);a0=b2;}
    // A vertical step may leave a0 before b1, and then the change just before b1, which has the
    // colour opposite to the new a0, can be the next b1.
    else if(Math.Abs(a1-b1)<=3){output.Put(Vertical[a1-b1+3]);a0=a1;j=Math.Max(0,j-1);}
    else{output.Put(Horizontal);bool white=(i&1)==0;Run(output,a1-Math.Max(a0,0),white);Run(output,a2-a1,!white);a0=a2;}
   }
   var swap=reference;reference=coding;coding=swap;
   if(output.Length>=packed.Length)return null;
  }
  var encoded=output.ToArray();
  return encoded.Length<packed.Length?encoded:null;
 }
 /// <summary>
 /// Lists the pixels whose colour differs from the pixel before them, the one before the first
 /// pixel counting as white, and appends w three times.
 /// </summary>
 static void Changes(byte[] packed,int offset,int w,int[] list){
  int n=0;bool white=true;
  for(int x=0;x<w;x++){bool pixel=(packed[offset+(x>>3)]&(0x80>>(x&7)))!=0;if(pixel!=white){list[n++]=x;white=pixel;}}
  list[n]=list[n+1]=list[n+2]=w;
 }
 /// <summary>
 /// Runs of 2560 pixels or more start with the 2560 make-up code as often as needed; the rest takes
 /// a make-up code when it is 64 or more, and always a terminating code.
 /// </summary>
 static void Run(Bits output,int run,bool white){
  for(;run>=2560;run-=2560)output.Put(ExtendedMakeUp[12]);
  if(run>=64){int m=run/64;output.Put(m<=27?(white?WhiteMakeUp:BlackMakeUp)[m-1]:ExtendedMakeUp[m-28]);run%=64;}
  output.Put((white?WhiteTerminating:BlackTerminating)[run]);
 }
 /// <summary>
 /// Collects code words most significant bit first; ToArray pads the last byte with zero bits.
 /// </summary>
 sealed class Bits {
  readonly MemoryStream bytes=new MemoryStream();int current,count;
  public long Length{get{return bytes.Length;}}
  public void Put(string code){foreach(char bit in code){current=(current<<1)|(bit-'0');if(++count==8){bytes.WriteByte((byte)current);current=count=0;}}}
  public byte[] ToArray(){if(count>0){bytes.WriteByte((byte)(current<<(8-count)));current=count=0;}return bytes.ToArray();}
 }
}
}
