/*
 * Runs the helper as a separate dotnet process and talks to it in length-prefixed JSON messages: a
 * four-byte little-endian length, then the UTF-8 body. The test creates its own windows through
 * libX11 on one shared display connection and sends their X ids as the hwnd. The cases cover
 * selftest mode, a request session ended by closing stdin, streamed frames checked pixel by pixel
 * against the window's background, the end of capture when the window is destroyed, and the error
 * codes for no window and no display. Each case also checks that the helper closes stdout and
 * exits with 0.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

// Starts the helper as its parent does, and speaks the frames over its real stdin and stdout.
public class WgcHelperTests
{
    // One connection for the whole run: Xvfb resets when its last client leaves, and refuses
    // connections while it does.
    private static readonly nint display = XOpenDisplay(null);

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height, uint borderWidth, nuint border, nuint background);

    [DllImport("libX11.so.6")]
    private static extern int XMapWindow(nint display, nint window);

    [DllImport("libX11.so.6")]
    private static extern int XDestroyWindow(nint display, nint window);

    [DllImport("libX11.so.6")]
    private static extern int XSync(nint display, bool discard);

    /// <summary>
    /// Maps a window of the test's own on the X display, with no window manager to move it.
    /// </summary>
    private static nint ShowWindow(int x, int y, uint width, uint height, uint borderWidth, nuint background)
    {
        // A zero connection means XOpenDisplay failed, so no window can be made.
        Assert.NotEqual(0, display);
        // The border uses pixel 0 and the background is the given pixel; with no window manager
        // the window stays at x, y, and the capture test's windowRect check relies on that.
        nint window = XCreateSimpleWindow(display, XDefaultRootWindow(display), x, y, width, height, borderWidth, 0, background);
        XMapWindow(display, window);
        // XSync flushes the create and map requests and waits for the server, so the window exists
        // before its id is sent to the helper.
        XSync(display, false);
        return window;
    }

    private static Process Start(bool withDisplay, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WgcHelper.dll"));
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        if (!withDisplay)
        {
            // Without DISPLAY the helper's display cannot open, and the capture_unsupported case
            // depends on that.
            info.Environment.Remove("DISPLAY");
        }
        return Process.Start(info)!;
    }

    private static void Send(Process helper, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] header = new byte[4];
        // The length prefix counts the bytes of the UTF-8 body, not its characters.
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
        helper.StandardInput.BaseStream.Write(header);
        helper.StandardInput.BaseStream.Write(body);
        // The flush hands the whole message to the helper now rather than when the buffer fills.
        helper.StandardInput.BaseStream.Flush();
    }

    private static JsonElement Receive(Process helper)
    {
        byte[] header = new byte[4];
        // ReadExactly throws at end of stream, so a helper that exits early fails the test here
        // instead of leaving it waiting.
        helper.StandardOutput.BaseStream.ReadExactly(header);
        byte[] body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)];
        helper.StandardOutput.BaseStream.ReadExactly(body);
        return JsonDocument.Parse(body).RootElement;
    }

    private static void AssertEnds(Process helper)
    {
        // -1 means stdout is at its end: the helper wrote nothing after the expected messages and
        // closed it.
        Assert.Equal(-1, helper.StandardOutput.BaseStream.ReadByte());
        Assert.True(helper.WaitForExit(10_000));
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void SelftestWritesOneHello()
    {
        using Process helper = Start(true, "selftest");

        JsonElement hello = Receive(helper);

        Assert.Equal("hello", hello.GetProperty("type").GetString());
        Assert.Equal(1, hello.GetProperty("version").GetInt32());
        Assert.True(hello.GetProperty("ok").GetBoolean());
        AssertEnds(helper);
    }

    [Fact]
    public void SessionAnswersEachRequestUntilStdinCloses()
    {
        using Process helper = Start(true);

        Send(helper, "{\"cmd\":\"hello\"}");
        Assert.Equal("hello", Receive(helper).GetProperty("type").GetString());
        // A cut-off JSON body must be answered with bad_request and must leave the session open
        // for the next request.
        Send(helper, "{\"cmd\":");
        Assert.Equal("bad_request", Receive(helper).GetProperty("code").GetString());
        Send(helper, "{\"cmd\":\"paint\"}");
        Assert.Equal("unknown_cmd", Receive(helper).GetProperty("code").GetString());
        // Closing stdin is the only end signal in this test; AssertEnds then expects a clean exit
        // with code 0.
        helper.StandardInput.Close();
        AssertEnds(helper);
    }

    [Fact]
    public void CaptureStreamsFramesOfTheWindow()
    {
        nint window = ShowWindow(30, 40, 64, 48, 2, 0x3366CC);
        using Process helper = Start(true);

        // The interpolated string doubles its braces to send literal ones; the window id goes out
        // as a plain number.
        Send(helper, $"{{\"cmd\":\"capture\",\"hwnd\":{window},\"maxFrames\":2,\"intervalMs\":16}}");

        long previousTime = 0;
        for (int i = 0; i < 2; i++)
        {
            JsonElement frame = Receive(helper);
            Assert.Equal("frame", frame.GetProperty("type").GetString());
            Assert.Equal(window, frame.GetProperty("hwnd").GetInt64());
            // windowRect is left, top, right, bottom with the border included: 30 + 64 + 2 * 2 =
            // 98 and 40 + 48 + 2 * 2 = 92.
            Assert.Equal([30, 40, 98, 92], frame.GetProperty("windowRect").EnumerateArray().Select(v => v.GetInt32()));
            // clientSize leaves out the 2-pixel border, so it equals the 64 by 48 the window was
            // created with.
            Assert.Equal([64, 48], frame.GetProperty("clientSize").EnumerateArray().Select(v => v.GetInt32()));
            Assert.Equal(64, frame.GetProperty("contentWidth").GetInt32());
            Assert.True(frame.GetProperty("systemRelativeTimeTicks").GetInt64() > previousTime);
            previousTime = frame.GetProperty("systemRelativeTimeTicks").GetInt64();
            using var png = new Bitmap(new MemoryStream(frame.GetProperty("pngBase64").GetBytesFromBase64()));
            Assert.Equal(new Size(64, 48), png.Size);
            // 0x3366CC is the background the window was created with; matching corner pixels show
            // the PNG holds only the client area, not the border.
            Assert.Equal(Color.FromArgb(0x33, 0x66, 0xCC).ToArgb(), png.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0x33, 0x66, 0xCC).ToArgb(), png.GetPixel(63, 47).ToArgb());
        }
        // The message after the last frame reports the count, which equals maxFrames here.
        Assert.Equal(2, Receive(helper).GetProperty("frames").GetInt32());
        AssertEnds(helper);
    }

    [Fact]
    public void CaptureEndsWhenTheWindowIsDestroyed()
    {
        // A small borderless window with background pixel 0; only its lifetime matters in this
        // test.
        nint window = ShowWindow(0, 0, 32, 32, 0, 0);
        using Process helper = Start(true);

        Send(helper, $"{{\"cmd\":\"capture\",\"hwnd\":{window},\"maxFrames\":1000,\"intervalMs\":16}}");
        Assert.Equal("frame", Receive(helper).GetProperty("type").GetString());
        // Destroying the window and syncing makes the helper's next size read fail, which should
        // end capture with done.
        XDestroyWindow(display, window);
        XSync(display, false);
        var sinceDestroyed = Stopwatch.StartNew();

        JsonElement message;
        do
        {
            message = Receive(helper);
        }
        while (message.GetProperty("type").GetString() == "frame");
        Assert.Equal("done", message.GetProperty("type").GetString());
        // Fewer than 10 frames out of the 1000 allowed shows that capture stopped because the
        // window went away, not because maxFrames ran out.
        Assert.True(message.GetProperty("frames").GetInt32() < 10);
        // Well before the 19 s deadline that would also end the capture.
        Assert.True(sinceDestroyed.Elapsed < TimeSpan.FromSeconds(5));
        AssertEnds(helper);
    }

    /// <summary>
    /// int.MaxValue is used as an id that no window on the display has, so the display opens but
    /// the window does not; with DISPLAY removed, id 1 answers capture_unsupported.
    /// </summary>
    [Theory]
    [InlineData(int.MaxValue, true, "window_unavailable")]
    [InlineData(1, false, "capture_unsupported")]
    public void CaptureWithoutAWindowOrDisplayAnswersAnError(int hwnd, bool withDisplay, string code)
    {
        using Process helper = Start(withDisplay);

        Send(helper, $"{{\"cmd\":\"capture\",\"hwnd\":{hwnd}}}");

        Assert.Equal(code, Receive(helper).GetProperty("code").GetString());
        AssertEnds(helper);
    }
}
