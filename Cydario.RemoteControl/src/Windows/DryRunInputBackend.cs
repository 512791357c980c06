using System.Text.Json.Nodes;

namespace Cydario.RemoteControl.Windows;

/// <summary>
/// Simulation backend: each input becomes one JSON line in the worker log and nothing is sent to
/// the operating system. Text is logged by its length only, so typed content is never written.
/// </summary>
internal sealed class DryRunInputBackend : ISendInputBackend, IDisposable
{
    private readonly StreamWriter _log;

    public DryRunInputBackend(string path)
    {
        _log = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            { AutoFlush = true };
    }

    public void MouseMove(int px, int py) => Write(new() { ["op"] = "move", ["x"] = px, ["y"] = py });

    public void MouseButton(ControlMouseButton button, bool down)
        => Write(new() { ["op"] = "button", ["button"] = button.ToString().ToLowerInvariant(), ["down"] = down });

    public void Wheel(int deltaX, int deltaY, bool precise)
        => Write(new() { ["op"] = "wheel", ["dx"] = deltaX, ["dy"] = deltaY, ["precise"] = precise });

    public void Key(int scanCode, bool extended, bool down)
        => Write(new() { ["op"] = "key", ["scan"] = scanCode, ["extended"] = extended, ["down"] = down });

    public void Text(string utf8) => Write(new() { ["op"] = "text", ["length"] = utf8.Length });

    private void Write(JsonObject line)
    {
        line["at"] = DateTimeOffset.UtcNow.ToString("O");
        lock (_log) _log.WriteLine(line.ToJsonString());
    }

    public void Dispose()
    {
        lock (_log) _log.Dispose();
    }
}
