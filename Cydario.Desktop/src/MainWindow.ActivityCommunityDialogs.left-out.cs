// Left out of the build (see the README): copies of MainWindow members from MainWindow.ActivityCommunityDialogs.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        // Another version's launcher callbacks (room profiles, plugin processes); the built
        // OpenActivityLauncher hands the launcher OpenTacticsAsync and OpenGameAsync.
        /// <summary>
        /// Opens the launcher for the current voice channel with one callback for the tactics board
        /// and one for games. Both callbacks run later, after clicks and awaits, so each captures
        /// the voice session and server connection present now and compares them against the live
        /// _voice before acting.
        /// </summary>
        private void OpenActivityLauncher()
        {
            if (_voice is null || _server is null) return;
            var voice = _voice;
            var server = _server;
            ShowActivityLauncher(voice.ChannelId, async () =>
            {
                if (!ReferenceEquals(_voice, voice)) return;
                // Profiles cover every known user except the current one. Avatar loads start
                // immediately and are passed along as unawaited tasks; with the default token,
                // only a session-generation change stops them.
                var profiles = _users.Values.Where(user => uid(user) != _vm.UserId)
                    .Select(user => new RoomProfile(uid(user), dn(user), ActivityAvatarAsync(uid(user), default)))
                    .ToArray();
                var room = await CreateTacticsRoomAsync(voice.ChannelId);
                // Room creation is awaited, so if voice ended or moved to another channel in the
                // meantime, the connect step is abandoned.
                if (_voice is null || _voice.ChannelId != voice.ChannelId) return;
                await _voice.ConnectTacticsAsync(room, server.Url, server.Token, ServerMemberName,
                    ActivityAvatarAsync(_vm.UserId, default), profiles);
            }, async game =>
            {
                // Any game other than Holdem or Xiangqi maps to the doudizhu plugin type, so
                // "doudizhu" yields GAME_DOUDIZHU.
                var type = game == GameApplicationLauncher.Holdem ? "GAME_HOLDEM" :
                    game == GameApplicationLauncher.Xiangqi ? "GAME_CHESS" : "GAME_DOUDIZHU";
                var child = StartPlugin(type);
                // A plugin process that already exited, or that has no non-zero window handle
                // registered in MainHandle, counts as a failed launch and throws to the caller.
                if (child.HasExited || !MainHandle.TryGetValue(child, out var handle) || handle == 0)
                    throw new InvalidOperationException("游戏窗口没有成功启动。");
                // If the voice session changed while the plugin started, the process is stopped
                // instead of being embedded into a different session.
                if (!ReferenceEquals(_voice, voice))
                {
                    PluginProcesses.Stop(child.Id);
                    return;
                }
                await _voice.EmbedPluginAsync(child, handle);
                // Embedding is awaited first; if the voice session is gone once it finishes, the
                // child process is stopped so it does not outlive the session.
                if (_voice is null) PluginProcesses.Stop(child.Id);
            });
        }
    }
}
