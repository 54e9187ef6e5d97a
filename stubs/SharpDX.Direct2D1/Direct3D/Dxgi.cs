// Stand-in for the native Windows renderer (DXGI): no graphics adapter is present here, so the factory lists none.
namespace SharpDX.DXGI
{
    public enum Format { Unknown = 0, R8G8B8A8_UNorm = 28, B8G8R8A8_UNorm = 87 }
    [Flags] public enum SharedResourceFlags { None = 0, Read = unchecked((int)0x80000000), Write = 1 }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
        public int Count, Quality;
    }

    public struct AdapterDescription1
    {
        public string Description;
        public long Luid;
    }

    public class Factory1 : StandInObject
    {
        public Adapter1[] Adapters1 => new Adapter1[0];
        public Adapter GetAdapter(int index) => throw new SharpDXException(ResultCode.NotFound);
    }

    public class Adapter : StandInObject { }

    public class Adapter1 : Adapter
    {
        public AdapterDescription1 Description1 => default;
    }

    public class Output : StandInObject
    {
        public OutputDescription Description { get; } = new();
    }

    public class OutputDescription
    {
        public string DeviceName { get; set; } = "";
    }
    public class Device : StandInObject { }
    public class Surface : StandInObject { }

    public class Resource : StandInObject
    {
        public IntPtr SharedHandle => IntPtr.Zero;
    }

    public class Resource1 : Resource
    {
        public IntPtr CreateSharedHandle(Win32.SecurityAttributes? attributes, SharedResourceFlags access, string name) => IntPtr.Zero;
    }

    public static class ResultCode
    {
        public static readonly ResultDescriptor NotFound = new(unchecked((int)0x887A0002), "DXGI", "DXGI_ERROR_NOT_FOUND", "NotFound");
        public static readonly ResultDescriptor Unsupported = new(unchecked((int)0x887A0004), "DXGI", "DXGI_ERROR_UNSUPPORTED", "Unsupported");
    }
}
