/*
 * Sets per-monitor DPI awareness and COM wrapper support before any WinRT call. It then either
 * answers selftest with a single hello message or serves length-prefixed JSON requests from
 * standard input. hello and unknown commands keep the loop going, while capture runs once and ends
 * the process. End of input or a bad frame length returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

internal static class WgcHelperMain
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    public static int Run(string[] args)
    {
        // With per-monitor awareness the window rectangles come back in physical pixels, the same
        // units as the captured frames.
        SetProcessDpiAwarenessContext(new nint(-4) /* DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 */);
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (args.Length > 0 && args[0] == "selftest")
        {
            Io.WriteJson(Console.OpenStandardOutput(), new Dictionary<string, object?>
            {
                ["type"] = "hello",
                ["version"] = 1,
                ["ok"] = true,
                ["captureSupported"] = Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported(),
                ["os"] = Environment.OSVersion.VersionString
            });
            return 0;
        }

        Stream stdin = Console.OpenStandardInput();
        Stream stdout = Console.OpenStandardOutput();
        while (true)
        {
            byte[]? bytes = Io.ReadFrame(stdin);
            if (bytes == null)
            {
                return 0;
            }

            Dictionary<string, JsonElement> request;
            try
            {
                // A JSON null literal deserializes to null; throwing sends it down the same
                // bad_request path.
                request = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(bytes) ?? throw new JsonException("null request");
            }
            catch (Exception)
            {
                Io.WriteJson(stdout, new Dictionary<string, object?> { ["type"] = "error", ["code"] = "bad_request" });
                continue;
            }

            // A request without cmd gets null and falls to unknown_cmd.
            string? cmd = request.TryGetValue("cmd", out JsonElement c) ? c.GetString() : null;
            switch (cmd)
            {
                case "hello":
                    Io.WriteJson(stdout, new Dictionary<string, object?>
                    {
                        ["type"] = "hello",
                        ["version"] = 1,
                        ["ok"] = true,
                        ["captureSupported"] = Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported(),
                        ["os"] = Environment.OSVersion.VersionString
                    });
                    break;
                case "capture":
                    CaptureLoop.Run(stdout, request);
                    // Only one capture runs per process, because Run returns after it.
                    return 0;
                default:
                    Io.WriteJson(stdout, new Dictionary<string, object?> { ["type"] = "error", ["code"] = "unknown_cmd" });
                    break;
            }
        }
    }
}
