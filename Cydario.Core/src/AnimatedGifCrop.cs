/*
 * Crops and resizes an animated GIF by running FFmpeg as a child process, so frames are never
 * decoded in this process. The input's loop count and final delay are read first and passed to
 * FFmpeg so the output keeps them. The output is 512x512 when avatar is set and 1200x360
 * otherwise. Both the input and the result are capped near 16 MiB, and FFmpeg gets 45 seconds
 * before its process tree is killed.
 */
using System.Diagnostics;
using System.Globalization;
using Cydario.Core.Media;
namespace Cydario.Core;

/// <summary>GIF 动图裁剪，交由 FFmpeg 按原帧时序重新编码，不在进程内展开帧像素。</summary>
public static class AnimatedGifCrop
{
    public static async Task ExportAsync(string input, string output, ImageCrop crop, bool avatar)
    {
        // The whole file is loaded into memory on the next line, so oversized input is rejected
        // first.
        if (new FileInfo(input).Length > 16 * 1024 * 1024) throw new IOException(Localization.T("图片尺寸过大。"));
        var animation = GifAnimationInfo.Read(await File.ReadAllBytesAsync(input));
        var size = avatar ? "512:512" : "1200:360";
        // Crop values are truncated to integers, and width and height are raised to at least 1;
        // for example, a width of 0.4 becomes 1.
        var cropText = FormattableString.Invariant($"{Math.Max(1, (int)crop.Width)}:{Math.Max(1, (int)crop.Height)}:{(int)crop.X}:{(int)crop.Y}");
        // The crop applies to the frame after it is shrunk to fit within 2048x2048, keeping its
        // aspect ratio. The split lets each frame get its own palette.
        var filter = $"scale=2048:2048:force_original_aspect_ratio=decrease,crop={cropText},scale={size}:flags=lanczos,split[a][b];[a]palettegen=stats_mode=single[p];[b][p]paletteuse=new=1:dither=sierra2_4a";
        // The -fs limit stops writing just past 16 MiB, and an oversized result is then rejected
        // after the process exits.
        using var process = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, ["-hide_banner", "-loglevel", "error", "-y", "-threads", "2",
            "-min_delay", "0", "-i", input, "-filter_complex_threads", "1", "-filter_complex", filter, "-an", "-fps_mode", "passthrough",
            "-enc_time_base", "1:100", "-loop", animation.Loop.ToString(CultureInfo.InvariantCulture), "-final_delay", animation.FinalDelay.ToString(CultureInfo.InvariantCulture),
            "-fs", (16 * 1024 * 1024L + 1).ToString(CultureInfo.InvariantCulture), output]))!;
        // Closing stdin keeps FFmpeg from waiting for input.
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // Both pipes are read while waiting, so a full output buffer cannot stall FFmpeg.
        var errors = process.StandardError.ReadToEndAsync(timeout.Token);
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            await Task.WhenAll(errors, stdout);
            if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0) throw new IOException(Localization.T("无法读取图片，请选择其他文件。"));
            if (new FileInfo(output).Length >= 16 * 1024 * 1024) throw new IOException(Localization.T("图片尺寸过大。"));
        }
        catch
        {
            // A timeout cancellation also lands here. The reads are drained and their errors
            // ignored, so the first exception is the one rethrown.
            if (!process.HasExited) process.Kill(true);
            try { await Task.WhenAll(errors, stdout); } catch { }
            throw;
        }
    }
}
