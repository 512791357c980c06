/*
 * Builds the screen-share encoder settings from the user's settings and a requested bitrate. The
 * bitrate is clamped to 4000–24000 kbps and the frame rate to 30–60 fps. In adaptive mode, when
 * the bitrate falls below the configured one, the frame rate is also capped by a bitrate tier.
 */
namespace Cydario.Core.Media;

public static class ShareEncodingProfile
{
    public const int MinimumBitrateKbps = 4000;
    public const int MinimumFps = 30;

    public static int ClampBitrate(int bitrate) => Math.Clamp(bitrate, MinimumBitrateKbps, 24000);

    public static Settings For(Settings settings, int bitrate)
    {
        var height = settings.ShareHeight;
        bitrate = ClampBitrate(bitrate);
        var fps = Math.Clamp(settings.ShareFps, MinimumFps, 60);
        if (settings.AdaptiveShareBitrate && bitrate < settings.ShareBitrateKbps)
            fps = Math.Min(fps, bitrate <= MinimumBitrateKbps ? MinimumFps : bitrate < 5000 ? 45 : 60);
        // Only the encoder, height, fps and bitrate are copied into the new instance; any other
        // Settings members are not carried over.
        return new()
        {
            Encoder = settings.Encoder,
            ShareHeight = height,
            ShareFps = fps,
            ShareBitrateKbps = bitrate,
        };
    }
}
