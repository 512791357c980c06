/*
 * Synthesizes short notification sounds in memory and leaves playback to one lazily created shared
 * player. Render turns a NotificationTone into a list of notes, then mixes them additively into a
 * 48 kHz mono float buffer that is as long as the latest note end. Each note gets a 3 ms attack,
 * an exponential volume decay and, optionally, an exponential pitch glide. PlayAsync and
 * ClosePlayback use the same Lazy player.
 */
namespace Cydario.Core.Media;

/// <summary>进房/离房/掉线等提示音：按音符表合成单声道样本，经共享的播放器播出。</summary>
public static class NotificationTones
{
    /// <summary>提示音渲染采样率。</summary>
    public const int SampleRate = 48000;

    /// <summary>一个音符。Triangle=true 用三角波；设了 TargetFrequency 时音高在 Start 到 FrequencyEnd（缺省 End）之间滑向目标；
    /// 音量在 GainStart 到 GainEnd（缺省 End）之间指数衰减。</summary>
    private record Tone(
        double Frequency,
        double Gain,
        double Start,
        double End,
        bool Triangle = false,
        double? TargetFrequency = null,
        double? FrequencyEnd = null,
        double? GainEnd = null,
        double GainStart = 0);

    public static float[] Render(NotificationTone kind)
    {
        // The local AddTone function captures and fills this list, and the mixing loop below reads
        // it after the switch.
        var tones = new List<Tone>();

        // Every gain is doubled here, so 0.05 is stored as 0.1. GainStart defaults to the note's
        // own Start, so the decay begins at the note onset unless the caller asks otherwise.
        void AddTone(double frequency, double gain, double end, double start = 0, bool triangle = false,
            double? target = null, double? frequencyEnd = null, double? gainEnd = null, double? gainStart = null)
            => tones.Add(new(frequency, gain * 2, start, end, triangle, target, frequencyEnd, gainEnd, gainStart ?? start));

        switch (kind)
        {
            case NotificationTone.CallRing:
                AddTone(660, 0.05, 0.18);
                AddTone(880, 0.05, 0.4, 0.22);
                AddTone(660, 0.05, 0.62, 0.44);
                break;

            case NotificationTone.MessageReceived:
                AddTone(600, 0.05, 0.05);
                break;
            case NotificationTone.MessageSent:
                AddTone(750, 0.04, 0.04);
                break;
            case NotificationTone.MicOff:
                AddTone(350, 0.05, 0.06);
                break;
            case NotificationTone.MicOn:
                AddTone(500, 0.05, 0.06);
                break;
            case NotificationTone.SoundOff:
                AddTone(450, 0.05, 0.06);
                break;
            case NotificationTone.SoundOn:
                AddTone(650, 0.05, 0.06);
                break;

            case NotificationTone.Joined:
                AddTone(523, 0.09, 0.25);
                AddTone(659, 0.07, 0.25);
                AddTone(784, 0.06, 0.25);
                AddTone(1046, 0.04, 0.30, 0.08, triangle: true);
                AddTone(1318, 0.03, 0.30, 0.08, triangle: true);
                break;

            case NotificationTone.Left:
                AddTone(440, 0.09, 0.30);
                AddTone(523, 0.07, 0.30);
                AddTone(659, 0.06, 0.30);
                AddTone(880, 0.04, 0.30, 0.05, triangle: true, gainEnd: 0.25);
                break;

            case NotificationTone.Disconnected:
                AddTone(988, 0.115, 0.18);
                AddTone(784, 0.108, 0.27, 0.09);
                AddTone(659, 0.106, 0.36, 0.18);
                AddTone(523, 0.12, 0.51, 0.27, target: 440);
                AddTone(784, 0.05, 0.51, 0.29, triangle: true);
                break;

            case NotificationTone.CameraOn:
                AddTone(700, 0.07, 0.12);
                AddTone(900, 0.04, 0.12, 0.04, gainEnd: 0.1);
                break;
            case NotificationTone.CameraOff:
                AddTone(700, 0.07, 0.14, target: 500, frequencyEnd: 0.12);
                break;

            case NotificationTone.ShareOn:
            case NotificationTone.RemoteShareOn:
            {
                var remote = kind == NotificationTone.RemoteShareOn;
                for (var i = 0; i < 3; i++)
                    AddTone(600 + (i * 200), remote ? 0.06 : 0.08, (i * 0.06) + 0.1, i * 0.06);
                AddTone(1200, remote ? 0.02 : 0.03, 0.22, 0.08, triangle: true, gainEnd: 0.2);
                break;
            }

            case NotificationTone.ShareOff:
            case NotificationTone.RemoteShareOff:
            {
                var remote = kind == NotificationTone.RemoteShareOff;
                AddTone(900, remote ? 0.06 : 0.08, 0.2, target: 550, frequencyEnd: 0.18);
                AddTone(1100, remote ? 0.02 : 0.03, 0.2, 0.05, triangle: true, target: 700, frequencyEnd: 0.18);
                break;
            }

            case NotificationTone.RemoteJoined:
            case NotificationTone.RemoteLeft:
            {
                // RemoteJoined rises and RemoteLeft falls. Each later note starts 0.06 s later,
                // ends 0.06 s later and is 0.01 quieter, so the gains are 0.06, 0.05 and 0.04.
                int[] notes = kind == NotificationTone.RemoteJoined ? [587, 740, 880] : [659, 523, 440];
                for (var i = 0; i < notes.Length; i++)
                    AddTone(notes[i], 0.06 - (i * 0.01), (i * 0.06) + 0.2, i * 0.06);
                break;
            }

            default:
                // Kinds without a case here throw instead of rendering silence.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // The buffer length is taken from the latest End across all notes. For CallRing that is
        // 0.62 s × 48000 = 29760 samples.
        var samples = new float[(int)Math.Ceiling(tones.Max(t => t.End) * SampleRate)];
        foreach (var tone in tones)
        {
            // Phase restarts at zero for each note, so every note begins at a zero crossing.
            var phase = 0.0;
            // Math.Min keeps the loop inside the buffer.
            for (var x = (int)(tone.Start * SampleRate); x < Math.Min(samples.Length, (int)(tone.End * SampleRate)); x++)
            {
                var t = x / (double)SampleRate;
                // Progress goes from 0 to 1 between GainStart and GainEnd (End by default) and is
                // clamped outside that span. This lets the Left overtone, which ends at 0.30 s,
                // finish its decay at 0.25 s.
                var progress = Math.Clamp((t - tone.GainStart) / ((tone.GainEnd ?? tone.End) - tone.GainStart), 0, 1);
                // There is a linear 3 ms attack ramp, then an exponential decay from the doubled
                // gain down to 0.0001. For a stored gain of 0.1, the level at progress 0.5 is 0.1
                // × √0.001 ≈ 0.0032.
                var envelope = Math.Clamp((t - tone.Start) / 0.003, 0, 1) * tone.Gain * Math.Pow(0.0001 / tone.Gain, progress);
                // The glide is exponential from Frequency to the target over Start to
                // FrequencyEnd, then holds the target. CameraOff goes 700 → 500 Hz by 0.12 s.
                var freq = tone.TargetFrequency is { } target
                    ? tone.Frequency * Math.Pow(target / tone.Frequency, Math.Clamp((t - tone.Start) / ((tone.FrequencyEnd ?? tone.End) - tone.Start), 0, 1))
                    : tone.Frequency;
                // Asin(Sin(phase)) lies in ±π/2. Scaling it by 2/π gives a triangle wave in ±1 at
                // the same phase.
                var wave = tone.Triangle ? (2 / Math.PI) * Math.Asin(Math.Sin(phase)) : Math.Sin(phase);
                samples[x] += (float)(wave * envelope);
                // Phase is accumulated per sample rather than computed as freq·t, so the waveform
                // stays continuous while the frequency glides.
                phase += 2 * Math.PI * freq / SampleRate;
            }
        }
        return samples;
    }

    /// <summary>经共享的长生命周期播放器，在指定输出设备上按给定音量播放提示音。</summary>
    public static Task PlayAsync(NotificationTone tone, string outputId, double level)
        => Playback.Value.PlayAsync(tone, outputId, level);

    public static void ClosePlayback()
    {
        // ClosePlayback only disposes a player that already exists, so calling it before any
        // playback does not create one.
        if (Playback.IsValueCreated) Playback.Value.Dispose();
    }

    private static readonly Lazy<NotificationPlayback> Playback = new(() => new());
}
