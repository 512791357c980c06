/*
 * How a local recording ended: the file it left and, when it failed, why.
 */
namespace Cydario.Core.Media;

public sealed record RecordingResult(string Path, string? Error);
