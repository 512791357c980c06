/*
 * Derives screen-share encoder settings for a given bitrate. The bitrate is clamped to 1000–24000
 * kbps and the frame rate to 15–60. When adaptive sharing is on and the bitrate is below the
 * configured one, height and frame rate step down.
 */
using System;

namespace Cydario.Core.Media;

public static class ShareEncodingProfile
{
    public const int MinimumBitrateKbps = 1000;
    public const int MinimumFps = 15;

    public static int ClampBitrate(int bitrate) => Math.Clamp(bitrate, MinimumBitrateKbps, 24000);

    public static Settings For(Settings settings, int bitrate)
    {
        int height = settings.ShareHeight;
        bitrate = ClampBitrate(bitrate);
        int fps = Math.Clamp(settings.ShareFps, MinimumFps, 60);
        if (settings.AdaptiveShareBitrate && bitrate < settings.ShareBitrateKbps)
        {
            height = Math.Min(height, bitrate < 2000 ? 480 : bitrate < 4000 ? 720 : height);
            // For example, 3000 kbps caps the height at 720 and the frame rate at 30.
            fps = Math.Min(fps, bitrate < 2000 ? MinimumFps : bitrate < 5000 ? 30 : bitrate < 6000 ? 45 : 60);
        }

        return new Settings
        {
            Encoder = settings.Encoder,
            ShareHeight = height,
            ShareFps = fps,
            ShareBitrateKbps = bitrate,
        };
    }
}
