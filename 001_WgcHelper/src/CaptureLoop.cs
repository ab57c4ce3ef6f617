/*
 * Captures frames of one window with Windows.Graphics.Capture and writes each one to the output
 * stream as a length-prefixed JSON message that carries PNG data. Run reads the request and builds
 * the capture item, device, a two-buffer free-threaded pool and a session. The pool's frame
 * handler runs on another thread and keeps only the newest frame in a slot guarded by a lock. It
 * then signals a semaphore that the loop waits on. The loop hands each frame to WriteFrame and
 * ends with a done message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Welrevex.WgcHelper;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

internal static class CaptureLoop
{
    /// <summary>
    /// The layout matches the Win32 RECT, so the user32 calls can fill it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    /// <summary>
    /// The client rectangle's Left and Top are zero, so Right and Bottom are its width and height,
    /// which is all that WriteFrame sends.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    public static void Run(Stream stdout, Dictionary<string, JsonElement> request)
    {
        // hwnd is required, and a missing key throws out of Run.
        nint hwnd = (nint)request["hwnd"].GetInt64();
        int maxFrames = request.TryGetValue("maxFrames", out JsonElement mf) ? mf.GetInt32() : 1;
        // intervalMs has a floor of 16, so a request for 5 becomes 16; it defaults to 250.
        int intervalMs = request.TryGetValue("intervalMs", out JsonElement iv) ? Math.Max(16, iv.GetInt32()) : 250;

        // Failures here and below return before the loop, so no done message follows.
        if (!GraphicsCaptureSession.IsSupported())
        {
            Io.WriteJson(stdout, new Dictionary<string, object?> { ["type"] = "error", ["code"] = "capture_unsupported" });
            return;
        }

        GraphicsCaptureItem item;
        try
        {
            item = CaptureInterop.CreateItemForWindow(hwnd);
        }
        catch (Exception failure)
        {
            Io.WriteJson(stdout, new Dictionary<string, object?>
            {
                ["type"] = "error",
                ["code"] = "window_unavailable",
                ["detail"] = failure.GetType().Name + ": " + failure.Message
            });
            return;
        }

        // Declared first so that it is disposed last, after the session has stopped raising frames.
        using SemaphoreSlim arrived = new SemaphoreSlim(0);
        using IDirect3DDevice device = Direct3D11Helper.CreateDevice();
        using Direct3D11CaptureFramePool pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using GraphicsCaptureSession session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false;

        // Holds at most one frame, the newest one not yet taken, and is shared with the handler
        // thread under gate.
        Direct3D11CaptureFrame? pending = null;
        object gate = new object();
        // Disposing the replaced frame gives its buffer back to the pool of two, so capture keeps
        // going while the loop is busy. Frames are dropped, not queued.
        pool.FrameArrived += (sender, args) =>
        {
            Direct3D11CaptureFrame? next = sender.TryGetNextFrame();
            lock (gate)
            {
                pending?.Dispose();
                pending = next;
            }
            // The semaphore is released once per frame, so its count can run ahead of pending.
            if (next != null)
            {
                arrived.Release();
            }
        };

        bool itemClosed = false;
        // A closed window ends the loop normally, so done still follows.
        item.Closed += (sender, args) => itemClosed = true;
        session.StartCapture();

        // The time budget is at least 4000 ms; for example, 10 frames at 500 ms give 5000 + 3000 =
        // 8000 ms.
        long deadline = Environment.TickCount64 + Math.Max(4000, intervalMs * maxFrames + 3000);
        int produced = 0;
        try
        {
            while (produced < maxFrames)
            {
                // Waits at most 250 ms per pass, so closure and the deadline are checked often; an
                // intervalMs of 1000 still checks every 250 ms.
                if (!arrived.Wait(Math.Min(intervalMs, 250)))
                {
                    if (itemClosed)
                    {
                        break;
                    }
                    if (Environment.TickCount64 > deadline)
                    {
                        // The finally block still runs, so done reports the frames produced so
                        // far.
                        return;
                    }
                    continue;
                }

                Direct3D11CaptureFrame? frame;
                lock (gate)
                {
                    frame = pending;
                    pending = null;
                }

                // Extra semaphore releases can wake the loop after the single pending frame was
                // already taken.
                if (frame == null)
                {
                    continue;
                }

                using (frame)
                {
                    WriteFrame(stdout, hwnd, frame);
                    produced++;
                    if (produced < maxFrames)
                    {
                        // Spaces frames apart and skips the wait after the last one, so done
                        // follows at once.
                        Thread.Sleep(intervalMs);
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit once the session has started, including the deadline return and
            // exceptions thrown by WriteFrame.
            Io.WriteJson(stdout, new Dictionary<string, object?> { ["type"] = "done", ["frames"] = produced });
        }
    }

    /// <summary>
    /// The window and client rectangles are read when the frame is written, not when it was
    /// captured. ContentSize can differ from the pool size if the window was resized.
    /// </summary>
    private static void WriteFrame(Stream stdout, nint hwnd, Direct3D11CaptureFrame frame)
    {
        var contentSize = frame.ContentSize;
        byte[] png = Direct3D11Helper.EncodePng(frame.Surface);
        GetWindowRect(hwnd, out RECT winRect);
        GetClientRect(hwnd, out RECT clientRect);
        Io.WriteJson(stdout, new Dictionary<string, object?>
        {
            ["type"] = "frame",
            ["hwnd"] = (long)hwnd,
            ["status"] = "complete",
            ["contentWidth"] = contentSize.Width,
            ["contentHeight"] = contentSize.Height,
            ["windowRect"] = new[] { winRect.Left, winRect.Top, winRect.Right, winRect.Bottom },
            ["clientSize"] = new[] { clientRect.Right, clientRect.Bottom },
            ["systemRelativeTimeTicks"] = frame.SystemRelativeTime.Ticks,
            ["pngBase64"] = Convert.ToBase64String(png)
        });
    }
}
