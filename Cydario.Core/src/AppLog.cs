/*
 * Appends timestamped, area-tagged lines to native.log in the data folder, one writer at a time
 * under a lock. Past 2,000,000 bytes the file moves to native.log.old, replacing any earlier copy.
 */
namespace Cydario.Core;

public static class AppLog
{
    static readonly object Gate = new();
    static readonly HashSet<string> MediaRecoveries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A media file gets one recovery attempt per run: true (and a log line) the first time for a
    /// path, false after that.
    /// </summary>
    public static bool BeginMediaRecovery(string path)
    {
        lock (MediaRecoveries)
            if (!MediaRecoveries.Add(path)) return false;
        Write("media-recovery", Path.GetFileName(path));
        return true;
    }

    /// <summary>
    /// Keeps a copy of a media file beside the log for diagnosis and returns the copy's path, so
    /// the player reads a file that stays in place while it is open.
    /// </summary>
    public static string MediaDiagnosticsPath(string path)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Settings.DataDirectory, "media-diagnostics"));
        var copy = Path.Combine(directory.FullName, Path.GetFileName(path));
        File.Copy(path, copy, true);
        return copy;
    }
    public static void Write(string area, string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Settings.DataDirectory);
                var path = Path.Combine(Settings.DataDirectory, "native.log");
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) File.Move(path, path + ".old", true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{area}] {message}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }
}
