/*
 * The reading half of ProcessAudio: the helper's "pcm-v1" output is 16-bit little-endian stereo PCM
 * at 48 kHz. It is cut into 20 ms frames; each frame is raised as Pcm16 and, Opus-encoded at
 * BitrateKbps, as Packet. The first frame signals ready. The helper closing its output ends the run
 * with an IOException, so the supervision loop may restart it.
 */
namespace Cydario.Core.Media;

public sealed partial class ProcessAudio
{
    /// <summary>
    /// 960 samples per channel is 20 ms at 48 kHz; two channels of two bytes make 3840 bytes.
    /// </summary>
    const int FrameSamples = 960, FrameBytes = FrameSamples * 2 * 2;

    async Task ReadAsync()
    {
        var encoder = Concentus.OpusCodecFactory.CreateEncoder(48_000, 2, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO);
        encoder.Bitrate = BitrateKbps * 1000;
        var output = _process!.StandardOutput.BaseStream;
        var samples = new short[FrameSamples * 2];
        var encoded = new byte[4000];
        while (true)
        {
            var frame = new byte[FrameBytes];
            await output.ReadExactlyAsync(frame, _stop.Token);
            _ready.TrySetResult();
            Pcm16?.Invoke(frame);
            if (Packet is null) continue;
            Buffer.BlockCopy(frame, 0, samples, 0, FrameBytes);
            var length = encoder.Encode(samples, FrameSamples, encoded, encoded.Length);
            Packet?.Invoke(encoded[..length]);
        }
    }
}
