/*
 * Wraps a native link string in a binary frame. The frame is the bytes 'I','N','E', version 2, a
 * little-endian int32 payload length, then the UTF-8 payload. A reader calls TryReadLength on the
 * first 8 bytes to learn how much more to read. It then calls TryDecode on the whole frame, which
 * checks the header again and parses the link.
 */
using System.Buffers.Binary;
using System.Text;

namespace Cydario.Core;

public static class NativeLinkFrame
{
    public static byte[] Create(NativeLinkIntent intent)
    {
        var json = Encoding.UTF8.GetBytes(NativeLinkIntent.Create(intent.Target));
        var frame = new byte[8 + json.Length];
        frame[0] = (byte)'I';
        frame[1] = (byte)'N';
        frame[2] = (byte)'E';
        frame[3] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), json.Length);
        json.CopyTo(frame.AsSpan(8));
        return frame;
    }

    public static bool TryReadLength(ReadOnlySpan<byte> header, out int length)
    {
        length = 0;
        // 73, 78 and 69 are the ASCII codes of the 'I','N','E' bytes written by Create.
        if (header.Length != 8 || header[0] != 73 || header[1] != 78 || header[2] != 69 || header[3] != 2)
            return false;
        length = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        return length is > 0 and <= NativeLinkIntent.MaximumBytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> frame, out NativeLinkIntent intent)
    {
        intent = null;
        // The frame must be exactly header plus stated length, so trailing bytes make it fail.
        if (frame.Length < 8 || !TryReadLength(frame[..8], out var length) || frame.Length != length + 8)
            return false;
        try
        {
            // With throwOnInvalidBytes set, bad UTF-8 throws instead of being replaced, and the
            // catch below turns that into false.
            var raw = new UTF8Encoding(false, true).GetString(frame[8..]);
            return NativeLinkIntent.TryParse(raw, out intent);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
