/*
 * Runs teardown steps so that any exception one of them throws is logged under "audio-cleanup"
 * with the step name and then swallowed, letting the remaining cleanup continue.
 */
using System.Net.Sockets;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

internal static class AudioCleanup
{
    internal static void Run(string step, Action close)
    {
        try { close(); }
        catch (Exception error) { AppLog.Write("audio-cleanup", $"{step}: {error}"); }
    }

    internal static async Task RunAsync(string step, Func<Task> close)
    {
        try { await close(); }
        catch (Exception error) { AppLog.Write("audio-cleanup", $"{step}: {error}"); }
    }
}
