/*
 * Remembers the latest H.264 parameter sets (SPS and PPS) seen in a stream, so a keyframe that
 * arrives without them can still be decoded: TryRefresh puts the stored sets in front of it.
 */
namespace Cydario.Core.Media;

public sealed class H264DecoderConfiguration
{
    byte[]? _sps, _pps;

    /// <summary>
    /// Keeps the last SPS (NAL type 7) and PPS (NAL type 8) of an Annex B frame.
    /// </summary>
    public void Observe(byte[] frame)
    {
        foreach (var (start, end) in Units(frame))
        {
            var type = frame[start] & 0x1f;
            if (type == 7) _sps = frame[start..end];
            else if (type == 8) _pps = frame[start..end];
        }
    }

    /// <summary>
    /// Fails until both sets have been observed; otherwise returns the keyframe with them in front.
    /// </summary>
    public bool TryRefresh(byte[] keyframe, out byte[] refreshed)
    {
        if (_sps is null || _pps is null) { refreshed = keyframe; return false; }
        refreshed = [0, 0, 0, 1, .. _sps, 0, 0, 0, 1, .. _pps, .. keyframe];
        return true;
    }

    /// <summary>
    /// The NAL units of an Annex B frame as ranges after each start code; a trailing zero byte
    /// belongs to the next four-byte start code.
    /// </summary>
    static IEnumerable<(int Start, int End)> Units(byte[] frame)
    {
        var starts = new List<int>();
        for (int i = 0; i + 3 < frame.Length; i++)
            if (frame[i] == 0 && frame[i + 1] == 0 && frame[i + 2] == 1) { starts.Add(i + 3); i += 2; }
        for (int n = 0; n < starts.Count; n++)
        {
            var end = n + 1 < starts.Count ? starts[n + 1] - 3 : frame.Length;
            if (n + 1 < starts.Count && end > starts[n] && frame[end - 1] == 0) end--;
            if (end > starts[n]) yield return (starts[n], end);
        }
    }
}
