using Cydario.Core.Media;

namespace Cydario.Desktop;

/// <summary>
/// These are the settings chosen for one screen share. Advanced shares through the trusted helper
/// with the chosen Preference ("motion", "detail" or "balanced").
/// </summary>
internal sealed record ScreenShareChoice(CaptureSource Source, int Height, int Fps, int Kbps, bool Adaptive, bool Audio,
    bool Advanced = false, string? Preference = null);
