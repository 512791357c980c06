/*
 * Runs an ffmpeg executable against DirectShow either to list video devices or to list one
 * camera's modes. The listings are read from standard error and parsed.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Cydario.Core.Media;

public static class CameraDevices
{
    public static async Task<CameraInputMode> ChooseInputAsync(string executable, string camera, int fps, CancellationToken token)
    {
        using var process = Process.Start(NativeRuntime.ProcessInfo(executable, ["-hide_banner", "-list_options", "true", "-f", "dshow", "-i", "video=" + camera]))!;
        // Both streams are drained concurrently so that a full pipe cannot stall the process while
        // it is awaited.
        var errors = process.StandardError.ReadToEndAsync(token);
        var output = process.StandardOutput.ReadToEndAsync(token);
        // The wait is capped at 5 seconds. On timeout or cancellation, the process tree is killed
        // before the exception propagates.
        try { await process.WaitForExitAsync(token).WaitAsync(TimeSpan.FromSeconds(5), token); }
        catch { if (!process.HasExited) process.Kill(true); throw; }
        await output;
        return CameraInputModes.Choose(CameraInputModes.Parse(await errors), fps);
    }
    public static async Task<IReadOnlyList<string>> ListAsync()
    {
        using var process = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, ["-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"]))!;
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); }
        catch { if (!process.HasExited) process.Kill(true); throw; }
        await output;
        // Captures each quoted name followed by " (video)" and removes duplicates. The regex
        // itself times out after one second.
        return Regex.Matches(await errors, @"""([^""]+)"" \(video\)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Select(m => m.Groups[1].Value).Distinct().ToArray();
    }
}
