/*
 * The receiving half of NativeCaptureSession: reads the engine's RTP from the loopback socket,
 * rebuilds H.264 frames and raises EncodedFrame with each frame's duration in 90 kHz units. After a
 * lost frame nothing is passed on until the next keyframe. The first frame completes startup.
 */
namespace Cydario.Core.Media;

internal sealed partial class NativeCaptureSession
{
    private async Task ReceiveAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var packet = await _socket!.ReceiveAsync(_stop.Token);
                if (_assembler.Push(packet.Buffer) is not { } frame) continue;
                if (_awaitingKeyframe && !VideoDecoder.IsKeyframe(frame.Frame))
                {
                    Interlocked.Increment(ref _keyframeWaitDrops);
                    continue;
                }
                _awaitingKeyframe = false;
                // The first frame, or a timestamp that did not move forward, counts as one frame
                // at the configured rate.
                var duration = _lastTimestamp is { } last && unchecked(frame.Stamp - last) is > 0 and < int.MaxValue
                    ? unchecked(frame.Stamp - last) : (uint)(90000 / _fps);
                _lastTimestamp = frame.Stamp;
                Interlocked.Increment(ref _frames);
                Interlocked.Add(ref _bytes, frame.Frame.Length);
                _firstFrame.TrySetResult();
                EncodedFrame?.Invoke(duration, frame.Frame);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            AppLog.Write("capture", exception.Message);
            _firstFrame.TrySetException(exception);
            Failed?.Invoke(Localization.T("共享已停止：") + exception.Message);
        }
    }
}
