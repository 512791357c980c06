using System.IO;
using Cydario.Core;

namespace Cydario.RemoteControl.Integration;

/// <summary>Bridges the app's signaling types and the control sessions.
///
/// This module provides the clock, log, audit and transport wiring, so
/// callers never repeat it.</summary>
public static class ControlSessions {
  /// <summary>
  /// The audit file lives in the application data directory as JSON lines.
  /// </summary>
  public static ControlAudit CreateAudit()
    => new(Path.Combine(Settings.DataDirectory, "control-audit.jsonl"),
      AppLogControlLog.Instance);

  public static ViewerSession CreateViewer(
      IControlTransport transport, ControlHealth? health = null, ControlAudit? audit = null)
    => new(transport, SystemControlClock.Instance, audit,
      AppLogControlLog.Instance, health: health);

  public static ViewerSession CreateViewer(
      ServerConnection connection, ControlHealth? health = null, ControlAudit? audit = null)
    => CreateViewer(new ServerControlTransport(connection), health, audit);

  /// <summary>
  /// Every session gets the system clock and application log; only the transport, injector,
  /// identity, health and audit vary per caller.
  /// </summary>
  public static HostSession CreateHost(
      IControlTransport transport, InputInjector injector, string localId,
      ControlHealth? health = null, ControlAudit? audit = null)
    => new(transport, SystemControlClock.Instance, injector, audit,
      AppLogControlLog.Instance, health) { LocalId = localId };

  /// <summary>
  /// Wraps a server connection in a ServerControlTransport so callers holding a connection need no
  /// transport of their own.
  /// </summary>
  public static HostSession CreateHost(
      ServerConnection connection, InputInjector injector, string localId,
      ControlHealth? health = null, ControlAudit? audit = null)
    => CreateHost(new ServerControlTransport(connection), injector, localId, health, audit);

  /// <summary>Writes the current health counters to the application log.</summary>
  public static void WriteHealth(ControlHealth health)
    => AppLog.Write("control-health", health.Describe());
}
