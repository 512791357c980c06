/*
 * Locates the bundled FFmpeg builds under Root and chooses the standard, compatibility or legacy
 * build from the encoder and the driver's API version. ProcessInfo turns an argument list into
 * start info with redirected streams. ProbeAsync tests an encoder by encoding 60 synthetic frames
 * to a null output and turns the result into an EncoderProbe.
 */
using System.Diagnostics;

namespace Cydario.Core.Media;

public record EncoderProbe(string Encoder, bool Available, string Detail);

public record CaptureStatistics(
    long Frames, long Bytes, double FramesPerSecond,
    double MegabitsPerSecond, string Encoder);

public static class NativeRuntime
{
    public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "runtime");
    public static string FFmpeg => Path.Combine(Root, "ffmpeg", "ffmpeg.exe");
    public static string CompatibilityFFmpeg => Path.Combine(Root, "ffmpeg-nvenc-compat", "ffmpeg.exe");
    public static string LegacyFFmpeg => Path.Combine(Root, "ffmpeg-nvenc-legacy", "ffmpeg.exe");

    public static string CaptureFFmpeg(string encoder)
    {
        // The driver version is queried only for the nvenc variants; the other encoders pass null.
        var driver = encoder is "h264_nvenc" or "h264_nvenc_compat"
            ? NvencCompatibility.DriverApiVersion() : null;
        if (!NvencCompatibility.Required(encoder, driver))
        {
            // Even without a compatibility requirement, plain h264_nvenc uses the compatibility
            // build when that build carries the keyframe-control marker. NativeCaptureSession then
            // finds the marker and enables keyframe control.
            return encoder == "h264_nvenc" && File.Exists(Path.Combine(
                Path.GetDirectoryName(CompatibilityFFmpeg)!, "cydario-keyframe-control"))
                ? CompatibilityFFmpeg : FFmpeg;
        }
        var executable = NvencCompatibility.LegacyApi(driver) ? LegacyFFmpeg : CompatibilityFFmpeg;
        // A required but missing compatibility build is an IOException, not a fallback to the
        // standard build.
        if (!File.Exists(executable))
        {
            throw new IOException(Localization.T(
                "旧驱动兼容组件缺失，请重新安装最新版 Cydario 客户端。"));
        }
        return executable;
    }

    /// <summary>
    /// 不经过 Windows 命令行字符串拼接，确保空格和引号路径不会改变编码器参数。
    /// </summary>
    public static ProcessStartInfo ProcessInfo(string executable,
        IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
            RedirectStandardInput = true
        };
        // Each entry is added to ArgumentList as its own argument.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    /// <summary>
    /// 用合成画面向编码器投喂 60 帧。
    /// </summary>
    public static async Task<EncoderProbe> ProbeAsync(
        string encoder, CancellationToken cancellationToken = default)
    {
        string[] allowed = ["h264_nvenc", "h264_nvenc_compat", "h264_qsv", "h264_amf"];
        if (!allowed.Contains(encoder))
        {
            throw new ArgumentException(Localization.T("不支持的硬件编码器。"));
        }
        try
        {
            // The executable is resolved inside the try, so a missing compatibility build becomes
            // a failed probe rather than an exception.
            var executable = CaptureFFmpeg(encoder);
            using var process = Process.Start(ProcessInfo(executable,
            [
                "-hide_banner", "-loglevel", "error", "-f", "lavfi",
                "-i", "testsrc2=size=1280x720:rate=60", "-frames:v", "60",
                "-c:v", NvencCompatibility.HardwareEncoder(encoder), "-bf", "0",
                "-f", "null", "-"
            ]))!;
            // 在等待进程退出之前读取标准错误，避免子进程在日志填满管道时永久阻塞。
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            // The 15-second limit runs alongside the caller's token, and either one kills the
            // process tree before rethrowing.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                throw;
            }
            var diagnostic = (await stderr).Trim();
            if (diagnostic.Length > 0) AppLog.Write("encoder-probe", diagnostic);
            // The success text depends on which build ran; a nonzero exit code reports the
            // explained or raw stderr instead.
            var success = executable == CompatibilityFFmpeg || executable == LegacyFFmpeg
                ? Localization.T("NVIDIA 旧驱动兼容模式 · 720p / 60 帧硬件编码测试通过")
                : Localization.T("720p / 60 帧硬件编码测试通过");
            return new(encoder, process.ExitCode == 0,
                process.ExitCode == 0 ? success
                : NvencCompatibility.Explain(diagnostic) ?? diagnostic);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            return new(encoder, false, exception.Message);
        }
    }
}
