/*
 * Frames every message as a 4-byte little-endian length followed by the body. ReadFrame and
 * ReadExactly read requests, and WriteJson sends JSON replies in the same format.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

internal static class Io
{
    public static byte[]? ReadFrame(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        if (!ReadExactly(stream, header))
        {
            return null;
        }

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A zero length or one above 64 MiB returns null, the same as end of stream, so the caller
        // stops.
        if (length == 0 || length > 64 * 1024 * 1024)
        {
            return null;
        }

        byte[] body = new byte[(int)length];
        if (!ReadExactly(stream, body))
        {
            return null;
        }
        return body;
    }

    public static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            // Read may return fewer bytes than asked for, hence the loop; zero means the stream
            // ended partway.
            int read = stream.Read(buffer.Slice(filled));
            if (read <= 0)
            {
                return false;
            }
            filled += read;
        }
        return true;
    }

    public static void WriteJson(Stream stdout, Dictionary<string, object?> payload)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload);
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
        stdout.Write(header);
        stdout.Write(body);
        // Flushing lets the reader see each message at once.
        stdout.Flush();
    }
}
