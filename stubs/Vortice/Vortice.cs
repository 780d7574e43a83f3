// Plain stand-in for Vortice.DXGI / Vortice.Direct3D11 3.8.3 (DirectX desktop duplication is a device;
// the package has no net48 assets and DirectX needs Windows). Only the members ScreenCapture calls.
// It shows one adapter with one 1280x720 primary output whose desktop never changes: the first
// AcquireNextFrame after DuplicateOutput gives one frame (all black, the whole screen dirty), later
// calls wait out their timeout. Textures are plain byte arrays that Map pins. There is no video
// processor, so ScreenCapture takes its CPU colour conversion path.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public int Code { get; }
        public Result(int code) => Code = code;
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;
        public static readonly Result Ok = new(0);
        public void CheckError() { if (Failure) throw new COMException("stand-in DirectX call failed", Code); }
    }

    public class ComObject : IDisposable
    {
        /// <summary>Another interface of the same object, reached through QueryInterface.</summary>
        protected ComObject? Inner;
        public T QueryInterface<T>() where T : ComObject => this as T ?? Inner as T ?? throw new InvalidCastException("stand-in has no " + typeof(T).Name);
        public virtual void Dispose() { }
    }
}

namespace Vortice
{
    public struct RawRect
    {
        public int Left, Top, Right, Bottom;
        public RawRect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }
}

namespace Vortice.Mathematics
{
    public struct Box
    {
        public int Left, Top, Front, Right, Bottom, Back;
        public Box(int left, int top, int front, int right, int bottom, int back) { Left = left; Top = top; Front = front; Right = right; Bottom = bottom; Back = back; }
    }
}

namespace Vortice.MediaFoundation
{
    public class IMFMediaBuffer : ComObject { }
}

namespace Vortice.Direct3D
{
    public enum FeatureLevel { Level_11_0 = 0xB000, Level_11_1 = 0xB100 }
    public enum DriverType { Unknown, Hardware }
}

namespace Vortice.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87, NV12 = 103 }
    public enum ColorSpaceType { RgbFullG22NoneP709 = 0, YcbcrStudioG22LeftP709 = 4 }
    public struct SampleDescription { public uint Count, Quality; public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; } }
    public struct Rational { public uint Numerator, Denominator; public Rational(uint n, uint d) { Numerator = n; Denominator = d; } }
    public struct AdapterDescription1 { public string Description; }
    public struct OutputDescription { public bool AttachedToDesktop; public Vortice.RawRect DesktopCoordinates; }
    public struct OutduplFrameInfo { public long LastPresentTime; public uint TotalMetadataBufferSize; }
    public struct OutduplMoveRect { public int X, Y; public Vortice.RawRect DestinationRect; }

    public static class ResultCode
    {
        public static readonly Result NotFound = new(unchecked((int)0x887A0002));
        public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
    }

    public static class DXGI
    {
        public const int Width = 1280, Height = 720;
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)new IDXGIFactory1();
    }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(uint index, out IDXGIAdapter1? adapter)
        {
            adapter = index == 0 ? new IDXGIAdapter1() : null;
            return adapter != null ? Result.Ok : ResultCode.NotFound;
        }
    }

    public class IDXGIAdapter1 : ComObject
    {
        public AdapterDescription1 Description1 => new() { Description = "stand-in adapter" };
        public Result EnumOutputs(uint index, out IDXGIOutput? output)
        {
            output = index == 0 ? new IDXGIOutput1() : null;
            return output != null ? Result.Ok : ResultCode.NotFound;
        }
    }

    public class IDXGIOutput : ComObject
    {
        public OutputDescription Description => new() { AttachedToDesktop = true, DesktopCoordinates = new Vortice.RawRect(0, 0, DXGI.Width, DXGI.Height) };
    }

    public class IDXGIOutput1 : IDXGIOutput
    {
        public IDXGIOutputDuplication DuplicateOutput(ComObject device) => new();
    }

    public class IDXGIResource : ComObject
    {
        public IDXGIResource(ComObject texture) => Inner = texture;
    }

    public class IDXGIOutputDuplication : ComObject
    {
        bool served;
        public Result AcquireNextFrame(uint timeoutMs, out OutduplFrameInfo info, out IDXGIResource? resource)
        {
            info = default; resource = null;
            if (served) { Thread.Sleep((int)timeoutMs); return ResultCode.WaitTimeout; }
            served = true;
            info = new OutduplFrameInfo { LastPresentTime = DateTime.Now.Ticks, TotalMetadataBufferSize = 16 };
            resource = new IDXGIResource(new ID3D11Texture2D(new Texture2DDescription { Width = DXGI.Width, Height = DXGI.Height, Format = Format.B8G8R8A8_UNorm }));
            return Result.Ok;
        }
        public void ReleaseFrame() { }
        public Result GetFrameMoveRects(uint size, OutduplMoveRect[] rects, out uint bytes) { bytes = 0; return Result.Ok; }
        public Result GetFrameDirtyRects(uint size, Vortice.RawRect[] rects, out uint bytes)
        {
            rects[0] = new Vortice.RawRect(0, 0, DXGI.Width, DXGI.Height); bytes = 16;
            return Result.Ok;
        }
    }
}

namespace Vortice.Direct3D11
{
    using Vortice.DXGI;

    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20, VideoSupport = 0x800 }
    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 0x8, RenderTarget = 0x20 }
    public enum MapMode { Read = 1 }
    public enum VideoFrameFormat { Progressive }
    public enum VideoUsage { PlaybackNormal, OptimalSpeed, OptimalQuality }
    [Flags] public enum VideoProcessorFormatSupport { None = 0, Input = 1, Output = 2 }
    public enum VideoProcessorInputViewDimension { Unknown, Texture2D }
    public enum VideoProcessorOutputViewDimension { Unknown, Texture2D, Texture2DArray }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public CpuAccessFlags CPUAccessFlags;
        public BindFlags BindFlags;
    }
    public struct MappedSubresource { public IntPtr DataPointer; public uint RowPitch, DepthPitch; }
    public struct VideoProcessorContentDescription
    {
        public VideoFrameFormat InputFrameFormat;
        public Rational InputFrameRate, OutputFrameRate;
        public uint InputWidth, InputHeight, OutputWidth, OutputHeight;
        public VideoUsage Usage;
    }
    public struct Texture2DVideoProcessorInputView { public uint MipSlice, ArraySlice; }
    public struct Texture2DVideoProcessorOutputView { public uint MipSlice; }
    public struct VideoProcessorInputViewDescription { public uint FourCC; public VideoProcessorInputViewDimension ViewDimension; public Texture2DVideoProcessorInputView Texture2D; }
    public struct VideoProcessorOutputViewDescription { public VideoProcessorOutputViewDimension ViewDimension; public Texture2DVideoProcessorOutputView Texture2D; }
    public struct VideoProcessorStream { public bool Enable; public ID3D11VideoProcessorInputView? InputSurface; }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter1? adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[] levels,
            out ID3D11Device device, out ID3D11DeviceContext context)
        {
            device = new ID3D11Device(); context = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public class ID3D11Resource : ComObject
    {
        internal byte[] Data = new byte[0];
        internal uint Pitch;
        internal GCHandle Pin;
    }

    public class ID3D11Texture2D : ID3D11Resource
    {
        public Texture2DDescription Description { get; }
        public ID3D11Texture2D(Texture2DDescription d)
        {
            Description = d;
            bool nv12 = d.Format == Format.NV12;
            Pitch = nv12 ? d.Width : d.Width * 4;
            Data = new byte[nv12 ? d.Width * d.Height * 3 / 2 : Pitch * d.Height];
        }
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopySubresourceRegion(ID3D11Resource dst, uint dstSubresource, uint dstX, uint dstY, uint dstZ, ID3D11Resource src, uint srcSubresource, Box? srcBox = null)
        {
            var b = srcBox ?? new Box(0, 0, 0, (int)(src.Pitch / 4), src.Data.Length / (int)Math.Max(1, src.Pitch), 1);
            int bytes = (b.Right - b.Left) * 4;
            for (int y = b.Top; y < b.Bottom; y++)
                Buffer.BlockCopy(src.Data, (int)(y * src.Pitch) + b.Left * 4, dst.Data, (int)((dstY + y - b.Top) * dst.Pitch + dstX * 4), bytes);
        }
        public void CopyResource(ID3D11Resource dst, ID3D11Resource src) => Buffer.BlockCopy(src.Data, 0, dst.Data, 0, Math.Min(src.Data.Length, dst.Data.Length));
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode)
        {
            resource.Pin = GCHandle.Alloc(resource.Data, GCHandleType.Pinned);
            return new MappedSubresource { DataPointer = resource.Pin.AddrOfPinnedObject(), RowPitch = resource.Pitch, DepthPitch = (uint)resource.Data.Length };
        }
        public void Unmap(ID3D11Resource resource, uint subresource) { if (resource.Pin.IsAllocated) resource.Pin.Free(); }
    }

    // The video processor is a GPU feature the stand-in does not have.
    public class ID3D11VideoDevice : ComObject
    {
        public ID3D11VideoProcessorEnumerator CreateVideoProcessorEnumerator(VideoProcessorContentDescription d) => throw new NotSupportedException();
        public ID3D11VideoProcessor CreateVideoProcessor(ID3D11VideoProcessorEnumerator e, uint rateConversionIndex) => throw new NotSupportedException();
        public ID3D11VideoProcessorInputView CreateVideoProcessorInputView(ID3D11Resource r, ID3D11VideoProcessorEnumerator e, VideoProcessorInputViewDescription d) => throw new NotSupportedException();
        public ID3D11VideoProcessorOutputView CreateVideoProcessorOutputView(ID3D11Resource r, ID3D11VideoProcessorEnumerator e, VideoProcessorOutputViewDescription d) => throw new NotSupportedException();
    }
    public class ID3D11VideoContext : ComObject
    {
        public void VideoProcessorSetStreamFrameFormat(ID3D11VideoProcessor vp, uint stream, VideoFrameFormat f) => throw new NotSupportedException();
        public void VideoProcessorSetStreamAutoProcessingMode(ID3D11VideoProcessor vp, uint stream, bool enable) => throw new NotSupportedException();
        public void VideoProcessorSetStreamSourceRect(ID3D11VideoProcessor vp, uint stream, bool enable, Vortice.RawRect r) => throw new NotSupportedException();
        public void VideoProcessorSetStreamDestRect(ID3D11VideoProcessor vp, uint stream, bool enable, Vortice.RawRect r) => throw new NotSupportedException();
        public void VideoProcessorSetOutputTargetRect(ID3D11VideoProcessor vp, bool enable, Vortice.RawRect r) => throw new NotSupportedException();
        public Result VideoProcessorBlt(ID3D11VideoProcessor vp, ID3D11VideoProcessorOutputView view, uint frame, uint count, VideoProcessorStream[] streams) => throw new NotSupportedException();
    }
    public class ID3D11VideoContext1 : ID3D11VideoContext
    {
        public void VideoProcessorSetStreamColorSpace1(ID3D11VideoProcessor vp, uint stream, ColorSpaceType c) => throw new NotSupportedException();
        public void VideoProcessorSetOutputColorSpace1(ID3D11VideoProcessor vp, ColorSpaceType c) => throw new NotSupportedException();
    }
    public class ID3D11VideoProcessorEnumerator : ComObject
    {
        public VideoProcessorFormatSupport CheckVideoProcessorFormat(Format f) => VideoProcessorFormatSupport.None;
    }
    public class ID3D11VideoProcessor : ComObject { }
    public class ID3D11VideoProcessorInputView : ComObject { }
    public class ID3D11VideoProcessorOutputView : ComObject { }
}
