/*
 * The receiving half of the activation pipe, started by the constructor. It serves one client at a
 * time until Dispose: an event frame ('I','N','E', version 1, int32 id) hands a positive id to the
 * event callback; a link frame (NativeLinkFrame, version 2) is read to its stated length, decoded
 * and handed to the link callback. The reply byte is 1 when the frame was taken and 0 otherwise.
 * A client that stalls is dropped after three seconds; a broken connection is logged and the
 * listener waits for the next one.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using Cydario.Core;

namespace Cydario.Desktop;

internal sealed partial class EventActivationChannel
{
    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var exchange = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                exchange.CancelAfter(TimeSpan.FromSeconds(3));
                var accepted = await ReceiveAsync(pipe, exchange.Token);
                await pipe.WriteAsync(new[] { (byte)(accepted ? 1 : 0) }, exchange.Token);
                await pipe.FlushAsync(exchange.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException)
            {
                AppLog.Write("activation", error.Message);
                // A pipe name held by someone else fails at once; the pause keeps that from
                // spinning.
                if (error is UnauthorizedAccessException)
                    try { await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private async Task<bool> ReceiveAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, token);
        if (header[0] == 'I' && header[1] == 'N' && header[2] == 'E' && header[3] == 1)
        {
            var id = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (id <= 0) return false;
            _receive(id);
            return true;
        }
        if (_receiveLink is null || !NativeLinkFrame.TryReadLength(header, out var length)) return false;
        var frame = new byte[8 + length];
        header.CopyTo(frame, 0);
        await pipe.ReadExactlyAsync(frame.AsMemory(8), token);
        if (!NativeLinkFrame.TryDecode(frame, out var intent)) return false;
        _receiveLink(intent);
        return true;
    }
}
