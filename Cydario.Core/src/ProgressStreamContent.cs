/*
 * Wraps a stream as HTTP request content, copies it in 64 KB chunks and reports upload progress as
 * a percentage from 0 to 100.
 */
using System.Diagnostics;
using System.Net;

namespace Cydario.Core;

public sealed class ProgressStreamContent(Stream source, IProgress<double>? progress = null) : HttpContent
{
    /// <summary>
    /// The start position is captured once, so every copy begins from the same point. A 1000-byte
    /// stream at position 200 reports a length of 800.
    /// </summary>
    private readonly long _start = source.CanSeek ? source.Position : 0;

    protected override bool TryComputeLength(out long length)
    {
        length = source.CanSeek ? source.Length - _start : 0;
        return source.CanSeek;
    }

    protected override Task SerializeToStreamAsync(Stream target, TransportContext? context)
        => CopyAsync(target, CancellationToken.None);
    protected override Task SerializeToStreamAsync(Stream target, TransportContext? context,
        CancellationToken cancellationToken)
        => CopyAsync(target, cancellationToken);

    private async Task CopyAsync(Stream target, CancellationToken cancellationToken)
    {
        if (source.CanSeek) source.Position = _start;
        var known = TryComputeLength(out var total);
        var buffer = new byte[65536];
        var clock = Stopwatch.StartNew();
        long sent = 0, lastReport = 0;
        progress?.Report(0);
        int count;
        while ((count = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            sent += count;
            // Reports are limited to one per 150 ms and skipped when the length is unknown, so a
            // non-seekable source reports only 0 and then 100.
            if (known && total > 0 && clock.ElapsedMilliseconds - lastReport >= 150)
            {
                progress?.Report(Math.Min(100, sent * 100d / total));
                lastReport = clock.ElapsedMilliseconds;
            }
        }
        progress?.Report(100);
    }
}
