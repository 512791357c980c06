/*
 * Lets a second launch pass a start event id or a link to the running instance over a named pipe
 * open only to the current user. Both sides build the pipe name from the same mutex name, user
 * name and session id, so only instances of one user in one session find each other. The
 * constructor starts listening at once. Send and SendLink each open one short connection, write
 * one frame and read a one-byte reply, giving up after three seconds. Dispose stops the listener
 * and frees its token once listening has ended.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>用户会话级一次性 IPC：新实例只通知旧实例显示窗口并立即退出。</summary>
internal sealed partial class EventActivationChannel : IDisposable
{
    private readonly string _name;
    private readonly Action<int> _receive;
    private readonly Action<NativeLinkIntent>? _receiveLink;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _listener;

    internal static string NameFor(string mutexName)
    {
        // Hashing gives a fixed-length hex name whatever the user name contains, and the '|'
        // separators keep the three fields apart in the hashed text.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            mutexName + "|" + Environment.UserName + "|" + Process.GetCurrentProcess().SessionId));
        // Only the first 24 hex characters (96 bits of the hash) go into the pipe name.
        return "Cydario.EventActivation." + Convert.ToHexString(hash)[..24];
    }

    internal EventActivationChannel(string mutexName, Action<int> receive,
        Action<NativeLinkIntent>? receiveLink = null)
    {
        _name = NameFor(mutexName);
        _receive = receive;
        _receiveLink = receiveLink;
        // Started last so the listener already sees _name and both callbacks assigned.
        _listener = ListenAsync();
    }

    /// <summary>向已运行实例发送启动参数；三秒内没有旧实例应答时按调用方规则继续当前实例。</summary>
    internal static bool Send(string mutexName, int eventId)
    {
        // Non-positive ids never reach the pipe and return false, the same as when no instance
        // answers.
        if (eventId <= 0) return false;
        try
        {
            // One three-second token covers connect, write and read together, so the whole
            // exchange cannot exceed it.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var pipe = new NamedPipeClientStream(".", NameFor(mutexName), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            // The frame is 'I', 'N', 'E', version 1, then the id as four little-endian bytes; id
            // 258 gives 02 01 00 00.
            byte[] payload = new byte[8];
            payload[0] = (byte)'I';
            payload[1] = (byte)'N';
            payload[2] = (byte)'E';
            payload[3] = 1;
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), eventId);
            pipe.WriteAsync(payload, cancel.Token).AsTask().GetAwaiter().GetResult();
            byte[] response = new byte[1];
            pipe.ReadExactlyAsync(response, cancel.Token).AsTask().GetAwaiter().GetResult();
            // Only a reply byte of 1 counts as accepted.
            return response[0] == 1;
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>发送 native 链接帧；不复用 eventId 通道的 INE1 帧格式。</summary>
    internal static bool SendLink(string mutexName, NativeLinkIntent intent)
    {
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var pipe = new NamedPipeClientStream(".", NameFor(mutexName), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            byte[] payload = NativeLinkFrame.Create(intent);
            pipe.WriteAsync(payload, cancel.Token).AsTask().GetAwaiter().GetResult();
            byte[] response = new byte[1];
            pipe.ReadExactlyAsync(response, cancel.Token).AsTask().GetAwaiter().GetResult();
            return response[0] == 1;
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or
            UnauthorizedAccessException)
        { return false; }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The token is disposed only after the listener task ends, so the listener never sees a
        // disposed source; Dispose itself does not wait.
        _listener.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }
}
