// Stand-in for the CsWinRT runtime (WinRT.Runtime) that the Windows build gets with the Windows
// SDK projection: only the members that the helper calls, over the stand-ins in Windows.cs.
using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace WinRT
{
    public static class ComWrappersSupport
    {
        /// <summary>
        /// The stand-ins are managed objects, so there are no COM wrappers to register.
        /// </summary>
        public static void InitializeComWrappers()
        {
        }
    }

    public static class ActivationFactory
    {
        public static ObjectReference Get(string typeName)
        {
            if (typeName != "Windows.Graphics.Capture.GraphicsCaptureItem")
            {
                throw new COMException("Class not registered: " + typeName, unchecked((int)0x80040154));
            }
            return new ObjectReference(new GraphicsCaptureItemInterop());
        }
    }

    public sealed class ObjectReference(object target)
    {
        public T AsInterface<T>() => (T)target;
    }

    public static class MarshalInspectable<T>
    {
        /// <summary>
        /// The one inspectable that the helper receives is the device from
        /// CreateDirect3D11DeviceFromDXGIDevice; the wrapper takes its own reference.
        /// </summary>
        public static T FromAbi(IntPtr abi)
        {
            Marshal.AddRef(abi);
            return (T)(object)new Direct3D11Object(abi);
        }
    }

    public static class CastExtensions
    {
        public static T As<T>(this object value) => (T)value;
    }
}
