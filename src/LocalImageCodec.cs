/*
 * Decodes an image file through GDI+ into an RGBA byte array with rows stored bottom-up, can
 * shrink it to a maximum width by nearest-neighbour sampling, and encodes such an array back into
 * a PNG. Load flips the rows and Encode flips them back, so any RgbaImage passed around here must
 * keep its rows bottom-up. Every GDI+ call, including the one-time startup, runs under a single
 * lock.
 */
using System; using System.Buffers.Binary; using System.IO; using System.Runtime.InteropServices; using System.IO.Compression;
namespace InFalsusJudgementCounter;
public readonly record struct RgbaImage(int Width,int Height,byte[] Pixels);
public static class LocalImageCodec { static readonly object Gate=new(); static IntPtr _token; const int Argb32=0x26200A;
 [DllImport("gdiplus.dll")] static extern int GdiplusStartup(out IntPtr token,ref Startup input,IntPtr output);
 [DllImport("gdiplus.dll",CharSet=CharSet.Unicode)] static extern int GdipCreateBitmapFromFile(string path,out IntPtr image);
 [DllImport("gdiplus.dll")] static extern int GdipGetImageWidth(IntPtr image,out uint width);
 [DllImport("gdiplus.dll")] static extern int GdipGetImageHeight(IntPtr image,out uint height);
 [DllImport("gdiplus.dll")] static extern int GdipBitmapLockBits(IntPtr image,ref Area area,uint flags,int format,ref BitmapData data);
 [DllImport("gdiplus.dll")] static extern int GdipBitmapUnlockBits(IntPtr image,ref BitmapData data);
 [DllImport("gdiplus.dll")] static extern int GdipDisposeImage(IntPtr image);
 static void Check(int status) { if(status!=0) throw new IOException("PNG codec status "+status); }
 /// <summary>
 /// GDI+ startup runs only on the first call, and its token is kept for later calls. The size
 /// limits cap the buffer at 16,000,000 pixels, or 64,000,000 bytes. Each locked row is read at its
 /// Stride, which may exceed w*4. Bytes 0 and 2 of every pixel then swap places, turning the locked
 /// B,G,R,A order into R,G,B,A. Source row y lands at output row h-1-y. Unlock and dispose run in
 /// finally blocks, the inner one first.
 /// </summary>
 public static RgbaImage Load(string path) { lock(Gate) { if(_token==IntPtr.Zero) { var input=new Startup{Version=1}; Check(GdiplusStartup(out _token,ref input,IntPtr.Zero)); } Check(GdipCreateBitmapFromFile(path,out var image)); try { Check(GdipGetImageWidth(image,out var wu)); Check(GdipGetImageHeight(image,out var hu)); if(wu==0||hu==0||wu>8192||hu>8192||(long)wu*hu>16_000_000) throw new IOException("Invalid reference screenshot dimensions"); int w=(int)wu,h=(int)hu; var area=new Area{Width=w,Height=h}; BitmapData data=default; Check(GdipBitmapLockBits(image,ref area,1,Argb32,ref data)); try { var pixels=new byte[checked(w*h*4)]; var row=new byte[w*4]; for(int y=0;y<h;y++) { Marshal.Copy(IntPtr.Add(data.Pixels,y*data.Stride),row,0,row.Length); int o=(h-1-y)*w*4; for(int x=0;x<row.Length;x+=4) { pixels[o+x]=row[x+2]; pixels[o+x+1]=row[x+1]; pixels[o+x+2]=row[x]; pixels[o+x+3]=row[x+3]; } } return new(w,h,pixels); } finally { GdipBitmapUnlockBits(image,ref data); } } finally { GdipDisposeImage(image); } } }
 /// <summary>
 /// Downscales by nearest neighbour and keeps the aspect ratio. An image no wider than maxWidth is
 /// returned as is, sharing its array. For example, 2560x1440 at 1280 gives
 /// dh=round(1440*1280/2560)=720, and output pixel (x,y) reads source pixel (2x,2y).
 /// </summary>
 public static RgbaImage Fit(RgbaImage image,int maxWidth) { if(image.Width<=maxWidth) return image; int dw=maxWidth,dh=Math.Max(1,(int)Math.Round(image.Height*(double)dw/image.Width)); var output=new byte[checked(dw*dh*4)]; for(int y=0;y<dh;y++) for(int x=0;x<dw;x++) { int s=((int)((long)y*image.Height/dh)*image.Width+(int)((long)x*image.Width/dw))*4, t=(y*dw+x)*4; output[t]=image.Pixels[s]; output[t+1]=image.Pixels[s+1]; output[t+2]=image.Pixels[s+2]; output[t+3]=image.Pixels[s+3]; } return new(dw,dh,output); }
 /// <summary>
 /// Writes the signature, an IHDR with bit depth 8 and colour type 6, one IDAT and an empty IEND.
 /// Each row gets filter byte 0, and rows go from last to first, undoing Load's flip. The zlib
 /// stream leaves raw open and is disposed before raw.ToArray, so its final block is flushed.
 /// </summary>
 public static byte[] Encode(RgbaImage image) { if(image.Width<=0||image.Height<=0||image.Pixels.Length!=checked(image.Width*image.Height*4)) throw new ArgumentException("Invalid RGBA frame"); using var output=new MemoryStream(); output.Write(new byte[]{137,80,78,71,13,10,26,10}); var header=new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header,image.Width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4),image.Height); header[8]=8; header[9]=6; Chunk(output,"IHDR",header); using var raw=new MemoryStream(); using(var compressed=new ZLibStream(raw,CompressionLevel.Fastest,true)) for(int y=image.Height-1;y>=0;y--) { compressed.WriteByte(0); compressed.Write(image.Pixels,y*image.Width*4,image.Width*4); } Chunk(output,"IDAT",raw.ToArray()); Chunk(output,"IEND",Array.Empty<byte>()); return output.ToArray(); }
 /// <summary>
 /// Writes the big-endian data length, the four type bytes, the data, then a CRC over type and
 /// data. The length buffer is reused for the CRC.
 /// </summary>
 static void Chunk(Stream stream,string name,byte[] data) { Span<byte> length=stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(length,data.Length); stream.Write(length); var type=System.Text.Encoding.ASCII.GetBytes(name); stream.Write(type); stream.Write(data); uint crc=0xFFFFFFFFu; foreach(byte b in type) crc=ByteCrc(crc,b); foreach(byte b in data) crc=ByteCrc(crc,b); BinaryPrimitives.WriteUInt32BigEndian(length,~crc); stream.Write(length); }
 /// <summary>
 /// Performs one bitwise CRC-32 step for a single byte. Chunk seeds the value with 0xFFFFFFFF and
 /// complements the final result.
 /// </summary>
 static uint ByteCrc(uint crc,byte value) { crc^=value; for(int i=0;i<8;i++) crc=(crc>>1)^((crc&1)!=0?0xEDB88320u:0); return crc; }
 [StructLayout(LayoutKind.Sequential)] struct Area { public int X,Y,Width,Height; }
 [StructLayout(LayoutKind.Sequential)] struct BitmapData { public uint Width,Height; public int Stride,Format; public IntPtr Pixels,Reserved; }
 [StructLayout(LayoutKind.Sequential)] struct Startup { public uint Version; public IntPtr Callback; public int Thread,Codecs; }
}
