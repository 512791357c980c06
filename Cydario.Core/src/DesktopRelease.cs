/*
 * One installer release as DesktopUpdate.Parse accepts it from the server's latest.json manifest.
 */
namespace Cydario.Core;

public sealed record DesktopRelease(Version Version, Uri Download, string Sha256, long Size, string Notes, bool IsPreview);
