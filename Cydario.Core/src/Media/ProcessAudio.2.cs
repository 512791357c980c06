/*
 * Drives a native helper executable that lists audio-producing applications, reads one
 * application's identity, and captures audio from that application or from everything except it.
 * StartAsync starts a supervising loop on the thread pool and waits up to 10 seconds for _ready.
 * On each pass, the loop checks that the target's creation identity is unchanged, launches the
 * helper, and hands control to ReadAsync. After an IOException it relaunches the helper with a
 * growing delay. DisposeAsync cancels the loop and awaits it.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Cydario.Core.Media;

public sealed partial class ProcessAudio : IAsyncDisposable
{
	private readonly CancellationTokenSource _stop = new();
	private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private Process? _process;
	private Task? _read;
	private Task<string>? _error;
	public int? HelperProcessId { get; private set; }

	public int BitrateKbps { get; init; } = 160;
	public event Action<byte[]>? Packet;
	public event Action<byte[]>? Pcm16;
	public event Action<string>? Failed;
	private static string Helper => Path.Combine(NativeRuntime.Root, "native", "cydario-audio.exe");

	public static async Task<IReadOnlyList<AudioApplication>> ListAsync()
	{
		using Process process = Process.Start(NativeRuntime.ProcessInfo(Helper, "--list", Environment.ProcessId.ToString()))!;
		// Both pipes are drained before waiting for exit, so a full output buffer cannot stall the
		// helper.
		Task<string> output = process.StandardOutput.ReadToEndAsync();
		Task<string> error = process.StandardError.ReadToEndAsync();
		await process.WaitForExitAsync();
		if (process.ExitCode != 0) throw new IOException(await error);
		// Each JSON element supplies id, created and name, and missing strings become empty.
		return Json.Arr(JsonNode.Parse(await output)).Select(n => new AudioApplication(Json.Int(n?["id"]), Json.Str(n?["created"]) ?? "", Json.Str(n?["name"]) ?? "")).ToList();
	}

	public static async Task<AudioApplication> IdentityAsync(int id, string name)
	{
		using Process process = Process.Start(NativeRuntime.ProcessInfo(Helper, "--identity", id.ToString()))!;
		Task<string> output = process.StandardOutput.ReadToEndAsync();
		Task<string> error = process.StandardError.ReadToEndAsync();
		await process.WaitForExitAsync();
		if (process.ExitCode != 0) throw new IOException(Localization.T("无法读取目标应用：") + await error);
		// The trimmed output is the creation identity that later starts compare against
		// app.Created.
		return new AudioApplication(id, (await output).Trim(), name);
	}

	public async Task StartAsync(AudioApplication app, bool exclude = false)
	{
		_read = Task.Run(() => SuperviseAsync(app, exclude));
		// A timeout throws TimeoutException here while the loop keeps running.
		await _ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
	}

	private async Task SuperviseAsync(AudioApplication app, bool exclude)
	{
		Exception? failure = null;
		int retries = 0;
		while (!_stop.IsCancellationRequested)
		{
			long started = Environment.TickCount64;
			failure = null;
			try
			{
				// A different creation identity throws InvalidOperationException, which is not an
				// IOException, so the loop ends without retrying.
				if ((await IdentityAsync(app.Id, app.Name)).Created != app.Created) throw new InvalidOperationException("Audio target changed");
				_stop.Token.ThrowIfCancellationRequested();
				_process = Process.Start(NativeRuntime.ProcessInfo(Helper, exclude ? "--exclude" : "--include", app.Id.ToString(), app.Created, "pcm-v1"))!;
				HelperProcessId = _process.Id;
				WindowsMediaProcess.EnableHighQos(_process);
				// Reading stderr starts at once so its text is ready for the exit log line.
				_error = _process.StandardError.ReadToEndAsync();
				AppLog.Write("application-audio", $"start target={app.Id}, helper={_process.Id}, retry={retries}");
				await ReadAsync();
			}
			catch (Exception error)
			{
				failure = error;
			}
			finally
			{
				if (_process is not null)
				{
					// Kills the whole process tree, then waits for exit before collecting stderr
					// and clearing the per-run fields.
					if (!_process.HasExited) _process.Kill(true);
					await _process.WaitForExitAsync();
					string reason = _error is null ? "" : await _error;
					AppLog.Write("application-audio", $"end target={app.Id}, exit={_process.ExitCode}, requested={_stop.IsCancellationRequested}, error={failure?.Message}, native={reason.Trim()}");
					_process.Dispose();
					_process = null;
					_error = null;
					HelperProcessId = null;
				}
			}
			// A normal return from ReadAsync leaves failure null, which also ends the loop.
			// Retries need an earlier successful start.
			if (_stop.IsCancellationRequested || !_ready.Task.IsCompletedSuccessfully || failure is not IOException) break;
			// A run of 30 seconds or more resets the counter; otherwise delays go 250, 500 and 750
			// ms, and a fourth quick failure stops.
			if (Environment.TickCount64 - started >= 30000) retries = 0;
			if (++retries > 3) break;
			AppLog.Write("application-audio", $"recover target={app.Id}, attempt={retries}");
			try { await Task.Delay(250 * retries, _stop.Token); } catch (OperationCanceledException) { break; }
		}
		// Only an unrequested stop faults _ready and raises Failed.
		if (!_stop.IsCancellationRequested)
		{
			failure ??= new IOException("Application audio ended");
			_ready.TrySetException(failure);
			Failed?.Invoke(Localization.T("应用声音已停止：") + failure.Message);
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Repeated calls return at once.
		if (_stop.IsCancellationRequested) return;
		_stop.Cancel();
		if (_read is not null) await _read;
	}
}
