/*
 * Modifier-key flags plus fixed caps for scan codes, batch and text bytes, queue size, and dwell
 * times.
 */
namespace Cydario.RemoteControl;
[Flags] public enum ControlModifiers { None = 0, Shift = 1 << 0, Control = 1 << 1, Alt = 1 << 2, Win = 1 << 3 }
/// <summary>
/// 16 * 1024 is 16384 bytes and 64 * 1024 is 65536.
/// </summary>
public static class ControlLimits { public const int MaxScanCode = 255; public const int TargetBatchBytes = 600, MaxBatchBytes = 16 * 1024, MaxTextBytes = 4096, MaxQueueEvents = 256, MaxQueueBytes = 64 * 1024, PointerMaxDwellMs = 100, ReliableMaxDwellMs = 250; }
