// Stand-in for the native Windows renderer (Direct3D11): there is no Direct3D here, so creating a device fails
// with the error the real runtime gives without a usable adapter; the other types only keep callers compiling.
namespace SharpDX.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 32 }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 8, RenderTarget = 32 }
    public enum ResourceUsage { Default = 0, Immutable = 1, Dynamic = 2, Staging = 3 }
    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { None = 0, Shared = 2, SharedNthandle = 0x800 }
    [Flags] public enum FenceFlags { None = 0, Shared = 2 }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public DXGI.Format Format;
        public DXGI.SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public class Device : StandInObject
    {
        public Device(DXGI.Adapter adapter, DeviceCreationFlags flags) => throw new SharpDXException(DXGI.ResultCode.Unsupported);
        public DeviceContext ImmediateContext => null;
    }

    public class Device5 : Device
    {
        private Device5() : base(null, 0) { }
    }

    public class DeviceContext : StandInObject
    {
        public void CopyResource(Resource source, Resource destination) { }
        public void Flush() { }
    }

    public class DeviceContext4 : DeviceContext
    {
        public void Signal(Fence fence, long value) { }
    }

    public abstract class Resource : StandInObject { }

    public class Texture2D : Resource
    {
        public Texture2D(Device device, Texture2DDescription description) => throw new SharpDXException(DXGI.ResultCode.Unsupported);
        public Texture2DDescription Description { get; }
    }

    public class Fence : StandInObject
    {
        public Fence(Device5 device, long initialValue, FenceFlags flags) => throw new SharpDXException(DXGI.ResultCode.Unsupported);
        public long CompletedValue => 0;
        public IntPtr CreateSharedHandle(Win32.SecurityAttributes? attributes, int access, string name) => IntPtr.Zero;
    }
}
