/*
 * Rasterised pages are written straight to disk as a minimal PDF 1.4. The constructor emits the
 * header, catalog and page tree; each AddPage call blanks the marked rectangles, writes one page
 * and picks the smallest fitting image encoding; Finish writes the cross-reference table and
 * trailer. AddPage must run exactly pageCount times before Finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ErasePdf {
internal sealed class RasterPdfWriter:IDisposable {
 /// <summary>
 /// offsets holds each object's byte position by object number, and slot 0 stands for the free
 /// object 0 so that object n sits at index n.
 /// </summary>
 readonly FileStream stream;readonly List<long> offsets=new List<long>{0};readonly int count;int written;
 public RasterPdfWriter(string path,int pageCount){
  count=pageCount;stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
  Text("%PDF-1.4\n%ErasePDF raster export\n");
  Object(1,"<< /Type /Catalog /Pages 2 0 R >>");
  // Page i owns objects 3+3i (page), 4+3i (image) and 5+3i (content), so Kids can be written up
  // front; two pages give "3 0 R 6 0 R".
  var kids=new StringBuilder();for(int i=0;i<count;i++)kids.Append(3+i*3).Append(" 0 R ");
  Object(2,"<< /Type /Pages /Count "+count+" /Kids ["+kids+"] >>");
 }
 static string N(double value){return value.ToString("0.####",CultureInfo.InvariantCulture);}
 void Text(string text){var bytes=Encoding.ASCII.GetBytes(text);stream.Write(bytes,0,bytes.Length);}
 /// <summary>
 /// Objects must start in strictly increasing order with no gaps, since the xref table is rebuilt
 /// from offsets by position.
 /// </summary>
 void Begin(int id){if(id!=offsets.Count)throw new InvalidOperationException(Localizer.Translate("Невалиден PDF обект."));offsets.Add(stream.Position);Text(id+" 0 obj\n");}
 void Object(int id,string body){Begin(id);Text(body+"\nendobj\n");}
 void StreamObject(int id,string dictionary,byte[] data){Begin(id);Text("<< "+dictionary+" /Length "+data.Length+" >>\nstream\n");stream.Write(data,0,data.Length);Text("\nendstream\nendobj\n");}
 public void AddPage(BitmapSource bitmap,double width,double height,List<Rect> marks,bool binarize){
  int w=bitmap.PixelWidth,h=bitmap.PixelHeight;
  var source=new FormatConvertedBitmap(bitmap,PixelFormats.Bgra32,null,0);
  var left=new int[marks.Count];var top=new int[marks.Count];var right=new int[marks.Count];var bottom=new int[marks.Count];
  // Marks are page fractions, and floor and ceiling widen them to whole pixels: on a 100-pixel
  // width, Left 0.123 and Right 0.456 cover columns 12 up to 46 exclusive.
  for(int i=0;i<marks.Count;i++){var mark=marks[i];left[i]=Math.Max(0,(int)Math.Floor(mark.Left*w));top[i]=Math.Max(0,(int)Math.Floor(mark.Top*h));right[i]=Math.Min(w,(int)Math.Ceiling(mark.Right*w));bottom[i]=Math.Min(h,(int)Math.Ceiling(mark.Bottom*h));}
  var row=new byte[checked(w*4)];
  var rgb=new byte[checked(w*h*3)];int output=0;bool isGray=true,isBilevel=true;
  var edges=new int[marks.Count*2];var edgeDelta=new int[marks.Count*2];
  for(int y=0;y<h;y++){
   source.CopyPixels(new Int32Rect(0,y,w,1),row,w*4,0);int edge=0;
   for(int m=0;m<marks.Count;m++){if(y>=top[m]&&y<bottom[m]){edges[edge]=left[m];edgeDelta[edge]=1;edge++;edges[edge]=right[m];edgeDelta[edge]=-1;edge++;}}
   // Each row's mark edges are sorted and swept; active counts the covering marks, so overlapping
   // marks need no merging.
   Array.Sort(edges,edgeDelta,0,edge);int active=0,cursor=0;
   for(int x=0;x<w;x++){
    while(cursor<edge&&edges[cursor]==x){active+=edgeDelta[cursor];cursor++;}
    int i=x*4;
    int r,g,b;
    // Covered pixels turn white, and others are composited over white with rounding, so alpha 128
    // over black gives 127.
    if(active>0){r=255;g=255;b=255;}
    else{int a=row[i+3];b=((a*row[i])+(255*(255-a))+127)/255;g=((a*row[i+1])+(255*(255-a))+127)/255;r=((a*row[i+2])+(255*(255-a))+127)/255;}
    rgb[output++]=(byte)r;rgb[output++]=(byte)g;rgb[output++]=(byte)b;
    if(isGray&&(r!=g||g!=b))isGray=false;
    if(isBilevel&&((r!=0&&r!=255)||r!=g||g!=b))isBilevel=false;
   }
  }
  int id=3+written*3;
  Object(id,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+N(width)+" "+N(height)+"] /Resources << /XObject << /Img "+(id+1)+" 0 R >> >> /Contents "+(id+2)+" 0 R >>");
  var image="/Type /XObject /Subtype /Image /Width "+w+" /Height "+h+" /Interpolate false /Filter /FlateDecode";
  // Pure black-and-white pages, or any page when binarize is set, become 1-bit; if the fax encoder
  // returns null, Flate-compressed packed bits are written instead.
  if(isBilevel||binarize){
   var packed=PackBilevel(rgb,w,h); var encoded=CcittG4.Encode(packed,w,h); if(encoded!=null){var parms="/Type /XObject /Subtype /Image /Width "+w+" /Height "+h+" /Interpolate false /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /CCITTFaxDecode /DecodeParms << /K -1 /EndOfBlock false /Columns "+w+" /Rows "+h+" >>";StreamObject(id+1,parms,encoded);}else StreamObject(id+1,image+" /ColorSpace /DeviceGray /BitsPerComponent 1",Zlib(packed));
  }else if(isGray)StreamObject(id+1,image+" /ColorSpace /DeviceGray /BitsPerComponent 8",Zlib(ToGray8(rgb,w*h)));
  else StreamObject(id+1,image+" /ColorSpace /DeviceRGB /BitsPerComponent 8",Zlib(rgb));
  StreamObject(id+2,"",Encoding.ASCII.GetBytes("q\n"+N(width)+" 0 0 "+N(height)+" 0 0 cm\n/Img Do\nQ\n"));
  written++;
 }
 /// <summary>
 /// Only reached when every pixel has r=g=b, so the red byte is the grey value.
 /// </summary>
 static byte[] ToGray8(byte[] rgb,int pixels){var data=new byte[pixels];for(int input=0,output=0;output<pixels;output++,input+=3)data[output]=rgb[input];return data;}
 static byte[] PackBilevel(byte[] rgb,int w,int h){var rowBytes=(w+7)/8;var packed=new byte[checked(rowBytes*h)];
  // The weights sum to 256, so the shift gives 0–255 luma; a set bit means white, as in
  // DeviceGray.
  for(int y=0;y<h;y++){int source=y*w*3,target=y*rowBytes;for(int x=0;x<w;x++){int i=source+x*3;int luma=(rgb[i]*77+rgb[i+1]*150+rgb[i+2]*29)>>8;if(luma>=128)packed[target+(x>>3)]|=(byte)(1<<(7-(x&7)));}}
  return packed;}
 /// <summary>
 /// A hand-written zlib header wraps raw deflate, and leaveOpen keeps output usable after the
 /// deflater is disposed.
 /// </summary>
 static byte[] Zlib(byte[] bytes){using(var output=new MemoryStream(bytes.Length)){output.WriteByte(0x78);output.WriteByte(0x9c);using(var deflate=new DeflateStream(output,CompressionLevel.Optimal,true))deflate.Write(bytes,0,bytes.Length);
  // PDF Flate streams require an explicit zlib Adler-32 trailer.
  uint a=1,b=0;foreach(byte item in bytes){a=(a+item)%65521;b=(b+a)%65521;}uint adler=(b<<16)|a;for(int shift=24;shift>=0;shift-=8)output.WriteByte(unchecked((byte)(adler>>shift)));return output.ToArray();}}
 public void Finish(){if(written!=count)throw new InvalidOperationException(Localizer.Translate("Непълен документ."));long xref=stream.Position;
  Text("xref\n0 "+offsets.Count+"\n0000000000 65535 f \n");
  for(int i=1;i<offsets.Count;i++)Text(offsets[i].ToString("D10",CultureInfo.InvariantCulture)+" 00000 n \n");
  Text("trailer\n<< /Size "+offsets.Count+" /Root 1 0 R >>\nstartxref\n"+xref+"\n%%EOF\n");stream.Flush(true);}
 public void Dispose(){stream.Dispose();}
}
}
