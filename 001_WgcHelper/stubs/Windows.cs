// Stand-in for the Windows SDK projection's capture types on Linux: the captured window is an X11
// window, read with XGetImage by host.c into textures of its in-memory Direct3D 11 device.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Welrevex.WgcHelper;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Foundation
{
    /// <summary>
    /// Matches the shape of the projection's event delegate; both events here pass null as the
    /// args.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat
    {
        B8G8R8A8UIntNormalized = 87
    }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    /// <summary>
    /// Empty marker interfaces; Direct3D11Object implements both, so disposing a device or a
    /// surface releases its one native reference.
    /// </summary>
    public interface IDirect3DDevice : IDisposable
    {
    }

    public interface IDirect3DSurface : IDisposable
    {
    }

    /// <summary>
    /// A device or a surface: owns one reference to a native object of host.c and, as on Windows,
    /// hands out its Direct3D 11 interface through IDirect3DDxgiInterfaceAccess.
    /// </summary>
    internal sealed class Direct3D11Object(IntPtr pointer) : IDirect3DDevice, IDirect3DSurface, IDirect3DDxgiInterfaceAccess
    {
        /// <summary>
        /// Holds one reference that this wrapper owns: MarshalInspectable.FromAbi takes it with
        /// AddRef for the device, and for a texture the pointer from X11CaptureWindow is kept as it
        /// comes.
        /// </summary>
        private IntPtr pointer = pointer;

        /// <summary>
        /// On success QueryInterface adds a reference to the interface it returns, so each caller
        /// must Release it; Capture does this in its finally block. A failing HRESULT becomes an
        /// exception instead of a zero pointer.
        /// </summary>
        public IntPtr GetInterface(ref Guid iid)
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(pointer, in iid, out IntPtr result));
            return result;
        }

        public void Dispose()
        {
            // Exchange swaps in zero atomically, so however many calls or threads dispose, only
            // the one that gets the nonzero pointer releases it.
            IntPtr owned = Interlocked.Exchange(ref pointer, IntPtr.Zero);
            if (owned != IntPtr.Zero)
            {
                Marshal.Release(owned);
            }
        }
    }
}

namespace Windows.Graphics.Capture
{
    /// <summary>
    /// Callers treat a zero pointer or false from these as failure: no item, no frame this round,
    /// or no window.
    /// </summary>
    internal static class X11
    {
        [DllImport("user32.dll")]
        public static extern bool X11DisplayOpens();

        [DllImport("user32.dll")]
        public static extern IntPtr X11CreateCaptureItem(IntPtr window);

        [DllImport("user32.dll")]
        public static extern IntPtr X11CaptureItemWindow(IntPtr item);

        /// <summary>
        /// The returned texture is wrapped without AddRef and released when its frame is disposed,
        /// so the capture loop treats it as owned; zero means no frame this round.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr X11CaptureWindow(IntPtr device, IntPtr window, int width, int height);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr window, int[] rect);

        /// <summary>
        /// False when the window no longer exists.
        /// </summary>
        public static bool TryGetClientSize(IntPtr window, out SizeInt32 size)
        {
            // The new array starts zeroed and is read even when the call fails, so a vanished
            // window yields whatever the call left there, zeros if it wrote nothing. Width and
            // height come from the third and fourth of the four ints.
            int[] rect = new int[4];
            bool exists = GetClientRect(window, rect);
            size = new SizeInt32 { Width = rect[2], Height = rect[3] };
            return exists;
        }
    }

    internal sealed class GraphicsCaptureItemInterop : IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Returns the native item pointer that GraphicsCaptureItem.FromAbi later reads the window
        /// out of; a zero item becomes an exception instead of a return value.
        /// </summary>
        public IntPtr CreateForWindow(IntPtr window, ref Guid iid)
        {
            IntPtr item = X11.X11CreateCaptureItem(window);
            if (item == IntPtr.Zero)
            {
                // E_INVALIDARG, as for a handle that is not a window on Windows.
                Marshal.ThrowExceptionForHR(unchecked((int)0x80070057));
            }
            return item;
        }

        public IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid)
        {
            throw new NotSupportedException("Only windows are captured here.");
        }
    }

    /// <summary>
    /// Size is the client size read once when the item is made and never updated; the capture loop
    /// reads the current size itself for each frame's ContentSize.
    /// </summary>
    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem(IntPtr window, SizeInt32 size)
        {
            Window = window;
            Size = size;
        }

        internal IntPtr Window { get; }

        public SizeInt32 Size { get; }

        public event TypedEventHandler<GraphicsCaptureItem, object?>? Closed;

        /// <summary>
        /// Reads the window out of the native item, which it keeps no reference to.
        /// </summary>
        public static GraphicsCaptureItem FromAbi(IntPtr abi)
        {
            IntPtr window = X11.X11CaptureItemWindow(abi);
            // The result is not checked, so a window that is already gone gives an item whose Size
            // holds whatever the failed call left; the capture loop then raises Closed on its
            // first pass.
            X11.TryGetClientSize(window, out SizeInt32 size);
            return new GraphicsCaptureItem(window, size);
        }

        /// <summary>
        /// Called from the capture thread, so Closed handlers run there, not on the thread that
        /// started capture.
        /// </summary>
        internal void OnClosed() => Closed?.Invoke(this, null);
    }

    /// <summary>
    /// Ties one pool to one item: StartCapture starts the pool's capture thread, and Dispose stops
    /// it and waits for it, after which the pool does not capture again.
    /// </summary>
    public sealed class GraphicsCaptureSession : IDisposable
    {
        private readonly Direct3D11CaptureFramePool pool;
        private readonly GraphicsCaptureItem item;

        internal GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item)
        {
            this.pool = pool;
            this.item = item;
        }

        /// <summary>
        /// True when the X display named by DISPLAY opens.
        /// </summary>
        public static bool IsSupported() => X11.X11DisplayOpens();

        // XGetImage never includes the cursor, whatever this says.
        public bool IsCursorCaptureEnabled { get; set; } = true;

        public void StartCapture() => pool.Start(item);

        public void Dispose() => pool.Stop();
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private static readonly Guid DeviceIid = new Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140"); // ID3D11Device
        private readonly IDirect3DDevice device;
        private readonly SizeInt32 size;
        /// <summary>
        /// gate guards newest, which the capture thread writes and TryGetNextFrame takes.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Holds at most one unread frame; each new frame disposes the one it replaces, so a slow
        /// reader sees only the latest.
        /// </summary>
        private Direct3D11CaptureFrame? newest;
        private Thread? thread;
        /// <summary>
        /// volatile so the capture loop sees Stop's write on its next check; it is never cleared,
        /// so a stopped pool does not capture again.
        /// </summary>
        private volatile bool stopping;

        private Direct3D11CaptureFramePool(IDirect3DDevice device, SizeInt32 size)
        {
            this.device = device;
            this.size = size;
        }

        public event TypedEventHandler<Direct3D11CaptureFramePool, object?>? FrameArrived;

        /// <summary>
        /// Keeps only the device and the size; the size fixes the texture size that every captured
        /// frame asks for, whatever size the window takes later.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size)
        {
            return new Direct3D11CaptureFramePool(device, size);
        }

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new GraphicsCaptureSession(this, item);

        /// <summary>
        /// Takes the newest frame, or null when none arrived since the last call.
        /// </summary>
        public Direct3D11CaptureFrame? TryGetNextFrame()
        {
            lock (gate)
            {
                // Ownership of the returned frame passes to the caller, who must dispose it to
                // release its texture.
                Direct3D11CaptureFrame? frame = newest;
                newest = null;
                return frame;
            }
        }

        internal void Start(GraphicsCaptureItem item)
        {
            // A background thread, so it does not keep the process alive if Stop is never called.
            thread = new Thread(() => Capture(item)) { IsBackground = true };
            thread.Start();
        }

        internal void Stop()
        {
            stopping = true;
            // Stop can run on the capture thread itself, from a FrameArrived or Closed handler; a
            // join there would wait on itself forever, so the call only sets the flag and the loop
            // exits after its current pass.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        /// <summary>
        /// Captures at a display's pace until stopped, or until the window is gone and the item
        /// closes.
        /// </summary>
        private void Capture(GraphicsCaptureItem item)
        {
            Guid iid = DeviceIid;
            // Taken once for the whole loop and released in the finally on every way out,
            // including the return after Closed.
            IntPtr devicePointer = ((IDirect3DDxgiInterfaceAccess)device).GetInterface(ref iid);
            try
            {
                while (!stopping)
                {
                    // A failed size read is taken to mean the window is gone; it raises Closed
                    // once and ends the loop.
                    if (!X11.TryGetClientSize(item.Window, out SizeInt32 contentSize))
                    {
                        item.OnClosed();
                        return;
                    }
                    // The texture is asked for at the pool's fixed size, while the frame reports
                    // the current client size as ContentSize: for a 64 by 48 pool and a window
                    // resized to 80 by 60, the texture stays 64 by 48 and ContentSize is 80 by 60.
                    IntPtr texture = X11.X11CaptureWindow(devicePointer, item.Window, size.Width, size.Height);
                    if (texture != IntPtr.Zero)
                    {
                        // GetElapsedTime(0) measures from Stopwatch timestamp zero, so all frame
                        // times come from one monotonic clock and rise from frame to frame.
                        var frame = new Direct3D11CaptureFrame(new Direct3D11Object(texture), contentSize, Stopwatch.GetElapsedTime(0));
                        lock (gate)
                        {
                            // An unread previous frame is disposed here so that its texture
                            // reference is not left behind.
                            newest?.Dispose();
                            newest = frame;
                        }
                        // Raised after the lock is released, when the frame already sits in newest
                        // for a handler's TryGetNextFrame.
                        FrameArrived?.Invoke(this, null);
                    }
                    // A 16 ms sleep limits the loop to about 62 passes a second (1000 / 16 =
                    // 62.5), fewer once the time each capture takes is added.
                    Thread.Sleep(16);
                }
            }
            finally
            {
                Marshal.Release(devicePointer);
            }
        }

        public void Dispose()
        {
            // Stop comes first so that no new frame lands after the unread one is disposed.
            Stop();
            TryGetNextFrame()?.Dispose();
        }
    }

    /// <summary>
    /// Owns its surface; Dispose releases the texture reference taken from X11CaptureWindow.
    /// </summary>
    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        internal Direct3D11CaptureFrame(IDirect3DSurface surface, SizeInt32 contentSize, TimeSpan systemRelativeTime)
        {
            Surface = surface;
            ContentSize = contentSize;
            SystemRelativeTime = systemRelativeTime;
        }

        public IDirect3DSurface Surface { get; }

        public SizeInt32 ContentSize { get; }

        public TimeSpan SystemRelativeTime { get; }

        public void Dispose() => Surface.Dispose();
    }
}
