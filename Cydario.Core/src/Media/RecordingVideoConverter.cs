/*
 * Scales one RGB, BGR or BGRA frame at a time into a fixed-size BGR24 image, keeping the aspect
 * ratio and centring it between black bars. One swscale context is kept across calls and replaced
 * only when the source size or format changes. Dispose frees that context.
 */
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
namespace Cydario.Core.Media;
internal sealed unsafe class RecordingVideoConverter:IDisposable{SwsContext*_context;readonly int _width,_height;readonly byte[] _pixels;
public RecordingVideoConverter(int width,int height){VideoDecoder.EnsureRuntime();_width=width;_height=height;_pixels=new byte[width*height*3];}
public byte[]Convert(VideoFrame frame){AVPixelFormat source=frame.PixelFormat switch{VideoPixelFormatsEnum.Rgb=>AVPixelFormat.AV_PIX_FMT_RGB24,VideoPixelFormatsEnum.Bgr=>AVPixelFormat.AV_PIX_FMT_BGR24,VideoPixelFormatsEnum.Bgra=>AVPixelFormat.AV_PIX_FMT_BGRA,_=>throw new InvalidDataException("Unsupported recording pixel format")};
int bytes=frame.PixelFormat==VideoPixelFormatsEnum.Bgra?4:3;
if(frame.Width<=0||frame.Height<=0||Math.Abs((long)frame.Stride)<(long)frame.Width*bytes||frame.Pixels.Length<Math.Abs((long)frame.Stride)*frame.Height)throw new InvalidDataException("Invalid recording frame bounds");
// The fit is uniform: 1280x720 into 640x480 gives scale min(0.5, 0.667)=0.5, so the image is
// 640x360 with 60 black rows above and below.
double scale=Math.Min(_width/(double)frame.Width,_height/(double)frame.Height);int targetWidth=Math.Max(1,(int)(frame.Width*scale)),targetHeight=Math.Max(1,(int)(frame.Height*scale));
_context=ffmpeg.sws_getCachedContext(_context,frame.Width,frame.Height,source,targetWidth,targetHeight,AVPixelFormat.AV_PIX_FMT_BGR24,ffmpeg.SWS_BILINEAR,null,null,null);
if(_context==null)throw new InvalidOperationException("Cannot create recording converter");
// The buffer is cleared on every call so that pixels from a larger earlier image never show in the
// bars.
Array.Clear(_pixels);
// A negative stride means the rows run bottom-up, so reading starts at the last row.
fixed(byte* input=frame.Pixels)fixed(byte* output=_pixels){byte_ptrArray4 source_=default;source_[0]=input+(frame.Stride<0?(frame.Height-1)*-frame.Stride:0);int_array4 sourceStride=default;sourceStride[0]=frame.Stride;byte_ptrArray4 target=default;target[0]=output+((_height-targetHeight)/2*_width+(_width-targetWidth)/2)*3;int_array4 targetStride=default;targetStride[0]=_width*3;if(ffmpeg.sws_scale(_context,source_,sourceStride,0,frame.Height,target,targetStride)<=0)throw new InvalidOperationException("Cannot convert recording frame");}
// Every call returns the same buffer, so a caller must use or copy it before the next Convert.
return _pixels;
}
public void Dispose(){ffmpeg.sws_freeContext(_context);_context=null;}}
