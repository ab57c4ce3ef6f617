using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace Welrevex.WgcHelper
{
    internal static class Direct3D11Helper
    {
        /// <summary>
        /// Wraps a DXGI device as a WinRT IDirect3DDevice, the form the capture frame pool needs.
        /// </summary>
        [DllImport("d3d11.dll", ExactSpelling = true), PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(
            IntPtr dxgiDevice,
            out IntPtr graphicsDevice);

        [DllImport("d3d11.dll", ExactSpelling = true), PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        private static extern int D3D11CreateDevice(
            IntPtr adapter,
            uint driverType,
            IntPtr software,
            uint flags,
            IntPtr featureLevels,
            uint numFeatureLevels,
            uint sdkVersion,
            out IntPtr device,
            IntPtr featureLevel,
            IntPtr immediateContext);

        /// <summary>
        /// Creates a hardware D3D11 device on the default adapter.
        /// </summary>
        public static IDirect3DDevice CreateDevice()
        {
            const uint D3D_DRIVER_TYPE_HARDWARE = 1;
            // BGRA support is needed for interop with the capture service's B8G8R8A8 surfaces.
            const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
            const uint D3D11_SDK_VERSION = 7;
            int hr = D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero,
                                       D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0, D3D11_SDK_VERSION,
                                       out IntPtr dxgiDevice, IntPtr.Zero, IntPtr.Zero);
            Marshal.ThrowExceptionForHR(hr);
            hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out IntPtr inspectable);
            Marshal.ThrowExceptionForHR(hr);
            try
            {
                // The projected object holds its own references, so both raw pointers are released
                // in the finally block.
                return MarshalInspectable<object>.FromAbi(inspectable).As<IDirect3DDevice>();
            }
            finally
            {
                Marshal.Release(inspectable);
                Marshal.Release(dxgiDevice);
            }
        }

        // Reads the GPU-resident frame back to a PNG byte array. Exactly one readback per call.
        public static byte[] EncodePng(IDirect3DSurface surface)
        {
            // IDirect3DSurface -> IDirect3DDxgiInterfaceAccess -> ID3D11Texture2D (COM pointer).
            var access = surface.As<IDirect3DDxgiInterfaceAccess>();
            IntPtr texPtr = IntPtr.Zero;
            try
            {
                Guid iid = typeof(ID3D11Texture2D).GUID;
                texPtr = access.GetInterface(ref iid);
                using var srcTexture = new ID3D11Texture2D(texPtr);
                // srcTexture owns texPtr now; do not Release manually later.
                texPtr = IntPtr.Zero;

                // The source texture size, not the reported content size, decides the PNG
                // dimensions; these can differ after a window resize.
                var desc = srcTexture.Description;
                int width = (int)desc.Width, height = (int)desc.Height;

                // Capture textures cannot be read by the CPU, so a staging copy with CPU read
                // access is made.
                var stagingDesc = new Texture2DDescription
                {
                    Width = desc.Width,
                    Height = desc.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = desc.Format,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                    MiscFlags = ResourceOptionFlags.None
                };
                // Each read of Device adds a reference, so it is read once and released.
                using ID3D11Device device = srcTexture.Device;
                using ID3D11Texture2D stagingTexture = device.CreateTexture2D(stagingDesc);
                using var context = device.ImmediateContext;
                // Copy GPU to CPU staging, Map, build a System.Drawing.Bitmap facade over the
                // mapped memory, hand it to System.Drawing.Image.Save as PNG.
                context.CopyResource(stagingTexture, srcTexture);
                // Map waits for the copy to finish before the memory is read.
                var mapped = context.Map(stagingTexture, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // Wrap mapped memory into a Bitmap facade and write PNG via System.Drawing.
                    // Pitch is mapped.RowPitch, which may exceed width*4 (alignment padding):
                    // pass RowPitch (not computed stride) as the Bitmap stride argument.
                    // PixelFormat for DXGI_FORMAT_B8G8R8A8_UNORM: Format32bppArgb.
                    using var bitmap = new System.Drawing.Bitmap(
                        width,
                        height,
                        (int)mapped.RowPitch,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb,
                        mapped.DataPointer);
                    using var ms = new MemoryStream();
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
                finally
                {
                    // Unmap happens only after the PNG is fully written, because the Bitmap reads
                    // the mapped memory directly and does not own it.
                    context.Unmap(stagingTexture, 0);
                }
            }
            finally
            {
                if (texPtr != IntPtr.Zero)
                {
                    Marshal.Release(texPtr);
                }
            }
        }
    }
}
