/*
 * Produces poster images for https video attachments by running FFmpeg to grab one frame.
 * LoadAsync checks a preview cache keyed by the media session generation and URL path, then queues
 * on a one-slot semaphore so only one extraction runs at a time, and stores the result unless the
 * attachment is private. Cached performs the same lookup synchronously. Results from a session
 * that changed while waiting or extracting are discarded.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

// Poster frames for video attachments, extracted one at a time and cached
// per session unless the attachment is private.
internal static class VideoPoster
{
    private static readonly SemaphoreSlim Worker = new(1);

    public static BitmapSource? Cached(AttachmentItem a)
    {
        var uri = MediaStore.FileUri(a.Data);
        return uri is null || ImageDownloadCache.IsPrivateAttachment(uri)
            ? null
            : MediaStore.Preview($"video:{MediaStore.SessionGeneration}:{uri.AbsolutePath}", 500);
    }

    public static async Task<BitmapSource?> LoadAsync(AttachmentItem attachment, CancellationToken cancellation)
    {
        var uri = MediaStore.FileUri(attachment.Data);
        if (uri?.Scheme != Uri.UriSchemeHttps)
            return null;
        var key = $"video:{MediaStore.SessionGeneration}:{uri.AbsolutePath}";
        var privateAttachment = ImageDownloadCache.IsPrivateAttachment(uri);
        if (!privateAttachment && MediaStore.Preview(key, 500) is { } ready)
            return ready;
        var session = MediaStore.SessionGeneration;
        // Session and token are captured before queuing, so the extraction uses the credentials of
        // the session that asked and the later comparisons can detect a session change.
        var token = MediaStore.Token;
        await Worker.WaitAsync(cancellation);
        try
        {
            // A call queued behind another for the same video finds the poster that call stored
            // instead of running FFmpeg again.
            if (!privateAttachment && MediaStore.Preview(key, 500) is { } queued)
                return queued;
            if (session != MediaStore.SessionGeneration)
                return null;
            var poster = await Task.Run(() => ExtractAsync(uri.AbsoluteUri, token, cancellation), cancellation);
            if (session != MediaStore.SessionGeneration || cancellation.IsCancellationRequested)
                return null;
            if (!privateAttachment)
                MediaStore.RememberPreview(key, 500, poster);
            return poster;
        }
        finally
        {
            Worker.Release();
        }
    }

    // Extracts a single frame with a time and size limit; LoadAsync above
    // runs product calls one at a time through Worker.
    internal static async Task<BitmapSource?> ExtractAsync(
        string source, string token, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One linked source carries both the caller's cancellation and a 12-second limit on the
        // whole run.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-nostdin", "-threads", "1", "-filter_threads", "1",
            "-probesize", "2097152", "-analyzeduration", "2000000"
        };
        if (source.StartsWith("https://", StringComparison.Ordinal))
        {
            // Remote input is restricted to https, tls, tcp and crypto protocols, with certificate
            // verification, no redirects and bounded request sizes; the bearer header is added
            // only when a token exists.
            args.AddRange("-rw_timeout", "6000000", "-tls_verify", "1", "-max_redirects", "0",
                "-request_size", "262144", "-initial_request_size", "262144",
                "-protocol_whitelist", "https,tls,tcp,crypto");
            if (!string.IsNullOrEmpty(token))
                args.AddRange("-headers", $"Authorization: Bearer {token}\r\n");
        }
        // FFmpeg writes one PNG frame to stdout, skipping audio and scaling down to fit 500×500
        // with aspect kept, so 1920×1080 gives roughly 500×281.
        args.AddRange(
            "-i", source, "-frames:v", "1", "-an",
            "-vf", "scale=500:500:force_original_aspect_ratio=decrease",
            "-f", "image2pipe", "-c:v", "png", "pipe:1");
        using var process = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, args))!;
        try
        {
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
            // Poster extraction must not fail solely because the worker cannot
            // lower its scheduling priority.
        }
        // Standard error is drained concurrently so a full error pipe cannot stall FFmpeg while
        // stdout is read.
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Output past 2 MiB aborts with an IOException, after which the finally block kills
            // the process.
            if (output.Length + read > 2 * 1024 * 1024)
                throw new IOException("Poster too large");
            await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
        }
        await process.WaitForExitAsync(timeout.Token);
        await error;
        if (process.ExitCode != 0 || output.Length == 0)
            return null;
        output.Position = 0;
        var result = new BitmapImage();
        result.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
        // afterwards; Freeze lets the pool-thread image be used on the UI thread.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.StreamSource = output;
        result.EndInit();
        result.Freeze();
        return result;
        }
        finally
        {
            // After a timeout, cancellation or oversized output FFmpeg may still run, so its whole
            // tree is killed and awaited without a token.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }
    }
}
