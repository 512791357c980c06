/*
 * Handles the recording-folder settings and the launches of screen shares and room activities.
 * Form callbacks receive the scope, generation and panel they were created with, and
 * RecordingFormCurrent re-checks these around every blocking dialog or await, so a closed or
 * rebuilt form never receives results. The share and activity entry points compare the passed
 * voice session (and server) by reference with the window's current fields and throw if they have
 * changed. Publisher-ended messages go back to the UI thread and act only if that publisher is
 * still the current one.
 */
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// True only while the window is not exiting, the scope is in the same session, the generation
    /// matches the latest settings form, the overlay is visible and the panel still sits inside the
    /// settings body. Any rebuild or close turns older callbacks into no-ops.
    /// </summary>
    private bool RecordingFormCurrent(SurfaceContext scope, int generation, StackPanel panel) =>
        !_exit && scope.SameSession(this) && generation == _settingsFormGeneration &&
        SettingsOverlay.IsVisible && SettingsBody.IsAncestorOf(panel);

    private Task BrowseRecordingDirectoryAsync(SurfaceContext scope, int generation, StackPanel panel, TextBox path)
    {
        var dialog = new OpenFolderDialog
        {
            Title = T("选择录制保存文件夹"),
            Multiselect = false,
        };
        // A missing or invalid path leaves the dialog's default start folder.
        if (Directory.Exists(path.Text)) dialog.InitialDirectory = path.Text;
        // Checked both before and after the modal dialog, because the form can be rebuilt or
        // closed while the dialog blocks. A selection made in that case is dropped.
        if (RecordingFormCurrent(scope, generation, panel) &&
            dialog.ShowDialog(this) == true && RecordingFormCurrent(scope, generation, panel))
            path.Text = dialog.FolderName;
        return Task.CompletedTask;
    }

    private Task OpenRecordingDirectoryAsync()
    {
        var directory = _settings.GetRecordingDirectory();
        // The folder is created first so the shell is never asked to open a folder that does not
        // exist.
        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private async Task SaveRecordingDirectoryAsync(SurfaceContext scope, int generation, StackPanel panel, TextBox path)
    {
        if (!RecordingFormCurrent(scope, generation, panel)) return;
        var directory = path.Text.Trim();
        // Validation runs off the UI thread. If it throws, the exception propagates and nothing is
        // saved.
        await Task.Run(() => LocalMediaRecording.ValidateDirectory(directory));
        // Re-checked after the await, since the form may have changed while validation ran.
        if (!RecordingFormCurrent(scope, generation, panel)) return;
        // Stored as an absolute path, so a relative entry is resolved against the current working
        // directory.
        _settings.RecordingDirectory = Path.GetFullPath(directory);
        _settings.Save();
        Notice(T("录制设置已保存。"), NoticeKind.Success);
    }

    private async Task ApplyScreenShareChoiceAsync(VoiceSession voice, AdvancedRoom? room, ScreenShareChoice choice)
    {
        if (!ReferenceEquals(_voice, voice))
            throw new InvalidOperationException(T("语音房间已改变，请重新选择共享。"));
        // The choice is saved before the share starts, so it persists even if starting fails.
        _settings.ShareHeight = choice.Height;
        _settings.ShareFps = choice.Fps;
        _settings.ShareBitrateKbps = choice.Kbps;
        _settings.AdaptiveShareBitrate = choice.Adaptive;
        _settings.Save();
        // If Advanced is set but room is null, this falls back to a standard share.
        if (choice.Advanced && room is not null) await PublishAdvancedAsync(room, choice);
        else await StartStandardShareAsync(voice, choice);
    }

    private bool ShareVoiceCurrent(VoiceSession voice) => ReferenceEquals(_voice, voice);

    private bool AdvancedPublisherCurrent(AdvancedRoom room, AdvancedMedia media, SurfaceContext context) =>
        IsCurrent(room) && ReferenceEquals(_advancedPublisher, media) && context.ModalCurrent(this);

    private void OnAdvancedPublisherEnded(AdvancedRoom room, AdvancedMedia media) =>
        Ui(() => Safe(async () =>
        {
            if (!ReferenceEquals(_advancedPublisher, media)) return;
            // Read before stopping, so the error notice reflects whether the stream was live when
            // it ended.
            var published = media.Published;
            await StopAdvancedPublisherAsync(room, media, true);
            if (published && IsCurrent(room))
                Notice(T("高级屏幕共享连接失败，请重试。"), NoticeKind.Error);
        }, false));

    private void OnAdvancedPublisherMessage(JsonObject message, AdvancedRoom room, AdvancedMedia media)
    {
        // Only an "ended" type acts; all other messages are ignored.
        if (Json.Str(message["type"], "") == "ended") OnAdvancedPublisherEnded(room, media);
    }

    private async Task OpenVoiceActivityAsync(VoiceSession voice, ServerConnection server, string game)
    {
        if (!ReferenceEquals(_voice, voice) || !ReferenceEquals(_server, server))
            throw new InvalidOperationException(T("语音房间已改变，请重新选择活动。"));
        // The "tactics" string has its own path; any other value goes to OpenGameAsync.
        if (game == "tactics") await OpenTacticsAsync();
        else await OpenGameAsync(game);
    }

    private Task OpenVoiceTacticsAsync(VoiceSession voice, ServerConnection server) =>
        OpenVoiceActivityAsync(voice, server, "tactics");
}
