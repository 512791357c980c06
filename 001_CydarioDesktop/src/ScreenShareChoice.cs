using Cydario.Core.Media;

namespace Cydario.Desktop;

/// <summary>
/// These are the settings chosen for one screen share.
/// </summary>
internal sealed record ScreenShareChoice(CaptureSource Source, int Height, int Fps, int Kbps, bool Adaptive, bool Audio);
