/*
 * Registers the window's handlers for every server push topic on a connection, retries a dropped
 * signalling connection with growing pauses, and turns user ids into display names from the local
 * user cache. SubscribeAsync starts most subscriptions at once and only then adds the private-call
 * and scheduled-event subscriptions, one after the other. Two topics are subscribed only when a
 * server capability allows them. ReconnectAsync reconnects to the configured server and, once
 * its retries end, tears down media that closed on its own during the outage. UserName reads the
 * same _users cache that the users.* handlers fill and prune.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

/// <summary>
/// 主窗口的页面渲染与消息操作实现；事件接线保持在 MainWindow.xaml.cs 中集中维护
/// </summary>
public partial class MainWindow
{

    async Task ReconnectAsync(
        Func<string, Task>? connect = null,
        Func<TimeSpan, Task>? delay = null,
        Func<bool>? connected = null)
    {
        // The session reconnects with the token it holds (ConnectAsync keeps an account's intents
        // when the token is the same).
        connect ??= _ => ConnectAsync(_token!);
        delay ??= Task.Delay;
        connected ??= () => _server?.Connected == true;
        // At most three attempts: the first at once, then after 2 s and 4 s (2^attempt). Each
        // attempt first checks the connected state, so a connection restored elsewhere ends the
        // loop. Exceptions from connect are swallowed and the next attempt follows.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
            if (connected())
            {
                break;
            }
            try
            {
                await connect("1");
                if (connected())
                {
                    break;
                }
            }
            catch
            {
            }
        }
        // 如果信令重连期间媒体层因传输断开而自行退出，晚到的重试不应拆掉新的加入流程
        if (_voice is { Closed: true })
        {
            await LeaveVoiceAsync(true);
        }
    }
}
