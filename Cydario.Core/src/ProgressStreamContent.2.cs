/*
 * HttpContent that copies a stream to the request and reports progress as a 0 to 100 percentage.
 * For a seekable source, the length counts from the position at construction. Otherwise, no length
 * is declared and only 0 and 100 are reported.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Cydario.Core;

public sealed class ProgressStreamContent : HttpContent
{
    private Stream _source; private IProgress<double>? _progress;
    /// <summary>
    /// Copying rewinds to this position, so a resend starts from the same point.
    /// </summary>
    private readonly long _start;
    public ProgressStreamContent(Stream source, IProgress<double>? progress = null)
    { _source = source; _progress = progress; _start = _source.CanSeek ? _source.Position : 0; }

    protected override bool TryComputeLength(out long length)
    { length = _source.CanSeek ? _source.Length - _start : 0; return _source.CanSeek; }
    protected override Task SerializeToStreamAsync(Stream target, TransportContext? context)
        => CopyAsync(target, CancellationToken.None);
    protected override Task SerializeToStreamAsync(Stream target, TransportContext? context,
        CancellationToken cancellationToken) => CopyAsync(target, cancellationToken);

    private async Task CopyAsync(Stream target, CancellationToken cancellationToken)
    {
        if (_source.CanSeek) _source.Position = _start;
        var known = TryComputeLength(out var total); var buffer = new byte[64 * 1024];
        var clock = Stopwatch.StartNew(); long sent = 0, lastReport = 0; _progress?.Report(0);
        int count;
        while ((count = await _source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken); sent += count;
            // At most one report per 150 ms; for example, 262144 of 1048576 bytes reports 25.
            if (known && total > 0 && clock.ElapsedMilliseconds - lastReport >= 150)
            { _progress?.Report(Math.Min(100, sent * 100.0 / total)); lastReport = clock.ElapsedMilliseconds; }
        }
        // Sent even when the length is unknown, so listeners always get a final 100.
        _progress?.Report(100);
    }
}
