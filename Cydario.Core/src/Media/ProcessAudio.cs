/*
 * Runs a native helper process to list audio applications, read an application's identity, and
 * stream its captured audio. Capture runs in a supervision loop that checks the target's identity,
 * starts the helper, reads its output, and always kills and logs the helper afterwards. The loop
 * restarts only on IOException and only after the first start has signalled ready, waiting 250,
 * 500 and 750 ms between its three tries. A run that lasts 30 s resets the count. When the loop
 * ends without a stop request, the ready task fails and Failed is raised. DisposeAsync cancels the
 * loop and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cydario.Core.Media;
public sealed partial class ProcessAudio : IAsyncDisposable
{
    static string Helper => Path.Combine(NativeRuntime.Root, "native", "cydario-audio.exe");
    readonly CancellationTokenSource _stop = new();
    readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Process? _process; Task? _read; Task<string>? _error;
    public int? HelperProcessId { get; private set; }
    public int BitrateKbps { get; init; } = 160;
    public event Action<byte[]>? Packet, Pcm16;
    public event Action<string>? Failed;
    public static async Task<IReadOnlyList<AudioApplication>> ListAsync()
    {
        using var p = Process.Start(NativeRuntime.ProcessInfo(Helper, ["--list", Environment.ProcessId.ToString()]))!;
        // Reads both pipes before waiting for exit, so the helper cannot block on a full pipe.
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new IOException(await error);
        return Json.Arr(JsonNode.Parse(await output)).Select(n => new AudioApplication(Json.Int(n?["id"]), Json.Str(n?["created"]) ?? "", Json.Str(n?["name"]) ?? "")).ToList();
    }
    public static async Task<AudioApplication> IdentityAsync(int id, string name)
    {
        using var p = Process.Start(NativeRuntime.ProcessInfo(Helper, ["--identity", id.ToString()]))!;
        var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new IOException(Localization.T("无法读取目标应用：") + await error);
        return new(id, (await output).Trim(), name);
    }
    public async Task StartAsync(AudioApplication app, bool exclude = false)
    {
        _read = Task.Run(() => SuperviseAsync(app, exclude));
        // Throws TimeoutException after 10 s, but the supervision task keeps running.
        await _ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
    async Task SuperviseAsync(AudioApplication app, bool exclude)
    {
        Exception? failure = null; int retries = 0;
        while (!_stop.IsCancellationRequested)
        {
            long started = Environment.TickCount64;
            failure = null;
            try
            {
                var current = await IdentityAsync(app.Id, app.Name);
                // A different creation value means the id now belongs to another process, so
                // capture stops instead of attaching to it.
                if (current.Created != app.Created) throw new InvalidOperationException("Audio target changed");
                _stop.Token.ThrowIfCancellationRequested();
                _process = Process.Start(NativeRuntime.ProcessInfo(Helper, [exclude ? "--exclude" : "--include", app.Id.ToString(), app.Created, "pcm-v1"]))!;
                HelperProcessId = _process.Id; WindowsMediaProcess.EnableHighQos(_process);
                _error = _process.StandardError.ReadToEndAsync();
                AppLog.Write("application-audio", $"start target={app.Id}, helper={_process.Id}, retry={retries}");
                await ReadAsync();
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                if (_process is not null)
                {
                    // Kill(true) also ends any child processes of the helper.
                    if (!_process.HasExited) _process.Kill(true);
                    await _process.WaitForExitAsync();
                    // The native error text comes from stderr, which is read from the moment the
                    // helper starts.
                    string native = _error is null ? "" : await _error;
                    AppLog.Write("application-audio", $"end target={app.Id}, exit={_process.ExitCode}, requested={_stop.IsCancellationRequested}, error={failure?.Message}, native={native.Trim()}");
                    _process.Dispose(); _process = null; _error = null; HelperProcessId = null;
                }
            }
            // A failure during the first start, before ready, is never retried.
            if (_stop.IsCancellationRequested || !_ready.Task.IsCompletedSuccessfully || failure is not IOException) break;
            if (Environment.TickCount64 - started >= 30000) retries = 0;
            // Three restarts within 30 s exhaust the budget, and the fourth ends the loop.
            if (++retries > 3) break;
            AppLog.Write("application-audio", $"recover target={app.Id}, attempt={retries}");
            try { await Task.Delay(250 * retries, _stop.Token); } catch (OperationCanceledException) { break; }
        }
        if (!_stop.IsCancellationRequested)
        {
            failure ??= new IOException("Application audio ended");
            // Ready is faulted only if it has not already completed.
            _ready.TrySetException(failure);
            Failed?.Invoke(Localization.T("应用声音已停止：") + failure.Message);
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancellation doubles as a disposed flag, so later calls return immediately.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        if (_read != null) await _read;
    }
}
