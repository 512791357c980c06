/*
 * Checks a downloaded media file before the preview player is rebuilt on it: the file must exist
 * and hold a readable, non-empty start, so a broken download fails here instead of inside the
 * player.
 */
using System.IO;

namespace Cydario.Desktop;

internal static class MediaTimeline
{
    public static async Task ProbeFileAsync(string path, CancellationToken cancellation)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true);
        var header = new byte[4096];
        if (await file.ReadAsync(header, cancellation) == 0)
            throw new InvalidDataException(Localization.T("媒体文件为空，无法播放。"));
    }
}
