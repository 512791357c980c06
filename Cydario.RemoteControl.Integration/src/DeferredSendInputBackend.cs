using System;

namespace Cydario.RemoteControl.Integration;

/// <summary>Stable backend handed to the host input injector.
///
/// The elevated worker's backend is attached when control is accepted and
/// detached when it ends. While nothing is attached, every call throws, so
/// input from an old request cannot reach anything.</summary>
public sealed class DeferredSendInputBackend : ISendInputBackend {
  // Attach and detach are plain reference publications; volatile is enough
  // and avoids a lock on the input path.
  volatile ISendInputBackend? _inner;

  /// <summary>
  /// Attached is a momentary snapshot; a concurrent Detach can follow right after it reads true.
  /// </summary>
  public bool Attached => _inner is not null;

  public void Attach(ISendInputBackend inner) {
    _inner = inner;
  }

  public void Detach() {
    _inner = null;
  }

  /// <summary>
  /// A single read of the volatile field per call, so one call never mixes two backends. Detach
  /// during a call lets that call finish on the old one.
  /// </summary>
  ISendInputBackend Current
    => _inner ?? throw new InvalidOperationException("The injection worker is not running.");

  public void MouseMove(int px, int py) => Current.MouseMove(px, py);
  public void MouseButton(ControlMouseButton button, bool down) => Current.MouseButton(button, down);
  public void Wheel(int deltaX, int deltaY, bool precise) => Current.Wheel(deltaX, deltaY, precise);
  public void Key(int scanCode, bool extended, bool down) => Current.Key(scanCode, extended, down);
  public void Text(string utf8) => Current.Text(utf8);
}
