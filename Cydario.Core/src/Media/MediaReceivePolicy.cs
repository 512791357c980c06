/*
 * Maps an optional server hint to one of two fixed sets of recovery windows for voice, video and
 * shared audio: Normal (60, 0, 0) or the private Protected set (400, 450, 500).
 */
using System.Text.Json;

namespace Cydario.Core.Media;

public sealed record MediaReceivePolicy
{
    public const string ProtectedProfile = "ifc2-12-16-t220-v1";
    public static MediaReceivePolicy Normal { get; } = new(60, 0, 0);

    private static MediaReceivePolicy Protected { get; } = new(400, 450, 500);

    public int VoiceRecoveryMilliseconds { get; }
    public int VideoRecoveryMilliseconds { get; }
    public int SharedAudioRecoveryMilliseconds { get; }

    private MediaReceivePolicy(int voice, int video, int sharedAudio)
    {
        VoiceRecoveryMilliseconds = voice;
        VideoRecoveryMilliseconds = video;
        SharedAudioRecoveryMilliseconds = sharedAudio;
    }

    /// <summary>
    /// Translate one public token into presentation timing. Missing or unknown values remain Normal.
    /// </summary>
    public static MediaReceivePolicy FromServer(System.Text.Json.Nodes.JsonNode? hint) =>
        hint is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out string? profile) && profile == ProtectedProfile
            ? Protected
            : Normal;
}
