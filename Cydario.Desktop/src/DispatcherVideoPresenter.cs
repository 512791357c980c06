/*
 * Draws decoded video frames on the WPF UI thread by handing a VideoFrameMailbox two things: a
 * scheduler that posts work to the dispatcher at Background priority, and the paint callback.
 * Every public member forwards straight to the mailbox.
 */
using WpfDispatcher = System.Windows.Threading.Dispatcher;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace Cydario.Desktop;

sealed class DispatcherVideoPresenter(WpfDispatcher dispatcher, Action<Cydario.Core.Media.VideoFrame> paint)
{
    readonly Cydario.Core.Media.VideoFrameMailbox _mailbox = new(
        action => { if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(WpfDispatcherPriority.Background, action); }, paint);

    public void Submit(Cydario.Core.Media.VideoFrame frame) => _mailbox.Submit(frame);
    public long Generation => _mailbox.Generation;
    public void Submit(Cydario.Core.Media.VideoFrame frame, long generation) => _mailbox.Submit(frame, generation);
    public void Clear() => _mailbox.Clear();
}
