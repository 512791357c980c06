/*
 * Walks a GIF block by block without decoding pixels, enforces size, frame and pixel budgets, and
 * returns the canvas size, frame count, loop count and last frame delay. The local helpers Skip,
 * Byte and Blocks share the offset cursor and throw the same InvalidDataException on any read past
 * the end.
 */
using System.Buffers.Binary;

namespace Cydario.Core;

public sealed record GifAnimationInfo(int Width, int Height, int Frames, int Loop, int FinalDelay)
{
    /// <summary>Validate a bounded GIF container and expose exact canvas/looping metadata.</summary>
    public static GifAnimationInfo Read(byte[] bytes)
    {
        // 13 bytes cover the signature plus the logical screen descriptor; inputs over 16 MiB are
        // refused.
        if (bytes.Length is < 13 or > 16 * 1024 * 1024 || (!bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8)
            && !bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8))) throw Invalid();
        var width = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8));
        // 2048x2048 (4,194,304 pixels) passes, but 2049x2048 fails.
        if (width == 0 || height == 0 || (long)width * height is > 4L * 1024 * 1024) throw Invalid();
        var offset = 13;
        void Skip(int count) { if (count < 0 || count > bytes.Length - offset) throw Invalid(); offset += count; }
        int Byte() { if (offset >= bytes.Length) throw Invalid(); return bytes[offset++]; }
        void Blocks() { for (int size; (size = Byte()) != 0;) Skip(size); }
        // Bit 7 flags a global color table of 3 × 2^(n+1) bytes; n = 7 skips 768.
        if ((bytes[10] & 0x80) != 0) Skip(3 * (1 << ((bytes[10] & 0x07) + 1)));
        // Loop stays -1 unless an application extension sets it. Delay holds the pending control
        // value for the next image and defaults to 10.
        int frames = 0, loop = -1, delay = 10, final = 10;
        while (offset < bytes.Length)
        {
            var introducer = Byte();
            if (introducer == 0x3B)
            {
                if (frames <= 0) throw Invalid();
                return new(width, height, frames, loop, final);
            }
            if (introducer == 0x21)
            {
                var label = Byte();
                if (label == 0xF9)
                {
                    if (Byte() != 4) throw Invalid();
                    // C# evaluates operands left to right, so the low byte is read first.
                    Skip(1); delay = Byte() | (Byte() << 8); Skip(1);
                    if (Byte() != 0) throw Invalid();
                }
                else if (label == 0xFF)
                {
                    var size = Byte();
                    int start = offset;
                    Skip(size);
                    var application = size == 11 && (bytes.AsSpan(start, 11).SequenceEqual("NETSCAPE2.0"u8)
                        || bytes.AsSpan(start, 11).SequenceEqual("ANIMEXTS1.0"u8));
                    for (int data; (data = Byte()) != 0;)
                    {
                        start = offset;
                        Skip(data);
                        // The loop value comes from a 3-byte sub-block starting with 1; a later
                        // one overwrites an earlier one.
                        if (application && data == 3 && bytes[start] == 1) loop = bytes[start + 1] | (bytes[start + 2] << 8);
                    }
                }
                else Blocks();
            }
            else if (introducer == 0x2C)
            {
                int image = offset;
                Skip(9);
                var left = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(image));
                var top = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(image + 2));
                var imageWidth = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(image + 4));
                var imageHeight = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(image + 6));
                // Frames must fit inside the canvas, with at most 500 frames and canvas pixels
                // times frames at most 128,000,000, so a 1000x1000 canvas allows 128 frames.
                if (imageWidth == 0 || imageHeight == 0 || left + imageWidth > width || top + imageHeight > height
                    || ++frames is > 500 || (long)width * height * frames > 128_000_000L) throw Invalid();
                var packed = bytes[image + 8];
                if ((packed & 0x80) != 0) Skip(3 * (1 << ((packed & 0x07) + 1)));
                var minimum = Byte();
                if (minimum is < 2 or > 8) throw Invalid();
                Blocks();
                // A delay applies only to the next image and then resets, so final ends as the
                // last frame's delay.
                final = delay; delay = 10;
            }
            else throw Invalid();
        }
        // Data that ends before the 0x3B trailer is invalid.
        throw Invalid();
    }

    private static InvalidDataException Invalid() => new(Localization.T("无法读取图片，请选择其他文件。"));
}
