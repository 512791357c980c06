/*
 * Runs a close or dispose step, logging any exception with its step label instead of letting it
 * propagate.
 */
namespace Cydario.Core.Media;

internal static class AudioCleanup
{
    internal static void Run(string step, Action close)
    {
        try { close(); }
        catch (Exception e) { AppLog.Write("audio-cleanup", step + ": " + e); }
    }

    internal static async Task RunAsync(string step, Func<Task> close)
    {
        try { await close(); }
        catch (Exception e) { AppLog.Write("audio-cleanup", step + ": " + e); }
    }
}
