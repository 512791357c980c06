/*
 * Appends timestamped, area-tagged lines to native.log in the data folder, one writer at a time
 * under a lock. Past 2,000,000 bytes the file moves to native.log.old, replacing any earlier copy.
 */
namespace Cydario.Core;

public static class AppLog
{
    static readonly object Gate = new();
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
