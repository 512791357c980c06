/*
 * Restricts bitrates to the listed values; anything else falls back to 64 for voice or 160 for
 * application audio.
 */
namespace Cydario.Core.Media;

public static class AudioQuality
{
    public static int Voice(int kbps) => kbps is 64 or 96 or 128 ? kbps : 64;
    public static int Application(int kbps) => kbps is 160 or 192 or 256 or 320 ? kbps : 160;
}
