// Left out of the build (see the README): MainWindow.ComposerNavigationVoice.cs's JoinVoiceAsync as the first commit
// wrote it, against another version's VoiceSession (a constructor with a device callback, JoinPrimaryAsync
// with media regions, VOICEVOX and mixed admission) that no file holds. MainWindow.ComposerNavigationVoice.cs builds the
// same method over the core's VoiceSession. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// join replaces the default primary join, stillCurrent can abandon the attempt, and recovering
    /// marks a reconnect: it skips the already-connected check and leaves _desiredVoiceChannel
    /// alone. forceTokyo also skips that check.
    /// </summary>
    private async Task JoinVoiceAsync(ChannelItem channel, bool forceTokyo = false,
        bool recovering = false, Func<VoiceSession, Task>? join = null,
        Func<bool>? stillCurrent = null, CancellationToken cancellationToken = default)
    {
        // Returns at once with no server, when disconnected without a custom join, on exit, while
        // another join runs, or when already in this channel, unless recovering or forceTokyo.
        if (_server is null || (!_server.Connected && join is null)
            || _exit || _joiningVoice
            || (!recovering && !forceTokyo && _voice?.ChannelId == channel.Id)) return;
        var context = CaptureSurfaceContext();
        // The earlier intent is kept so an unserved failure can restore it.
        ChannelItem? previousDesired = _desiredVoiceChannel;
        bool retryConfirmedJoin = false;
        if (!recovering) _desiredVoiceChannel = channel;
        _joiningVoice = true;
        await Safe(async () =>
        {
            if (!(stillCurrent?.Invoke() ?? true)) return;
            if (!recovering && _voice?.ChannelId == channel.Id) { _vm.VoiceStatus = Localization.T("已在语音频道"); return; }
            // At most one voice call may ever be connected. Leave the previous channel first.
            bool localLifecycleHeld = _voice is not null;
            if (localLifecycleHeld) await _voiceLifecycle.WaitAsync();
            void ReleaseLocalLifecycle()
            {
                if (!localLifecycleHeld) return;
                localLifecycleHeld = false;
                _voiceLifecycle.Release();
            }
            try
            {
                if (!(stillCurrent?.Invoke() ?? true)) return;
                var oldVoice = _voice;
                // The old session is told to begin disconnecting before LeaveVoiceCoreAsync tears
                // down the call state.
                oldVoice?.BeginDisconnect();
                await LeaveVoiceCoreAsync();
                if (_exit || !(stillCurrent?.Invoke() ?? true)) return;
                // A newer user join changed the intent while this one waited, so this attempt
                // gives up.
                if (!recovering && _desiredVoiceChannel != channel) return;
                // Only a committed target may replace the current status/control strip.
                _vm.VoiceStatus = Localization.T("正在连接 {0}…", channel.Name);
                _joiningVoice = true;
                // The device-mute callback may run off the UI thread, so it is marshalled through
                // the Dispatcher before updating device lists.
                var session = new VoiceSession(channel.Id, _server!,
                    new HttpAuthenticationClient(_server.Http),
                    UserName(_ownId), _settings, i => Dispatcher.Invoke(() =>
                {
                    MediaDevices[i].Muted = new VoiceMedia(i).Muted;
                    _vm.MediaDevices[i].Muted = MediaDevices[i].Muted;
                }));
                // An unsupported microphone or speaker is only logged and the call goes on without
                // it; other exceptions leave the outer try.
                try { await session.SetAudioInputAsync(VoiceAudio("audioInputId")); }
                catch (Exception ex) when (ex is NotSupportedException or PlatformNotSupportedException)
                    { AppLog.Write("voice", Localization.T("麦克风不可用：") + ex.Message); }
                try { await session.SetAudioOutputAsync(VoiceAudio("audioOutputId")); }
                catch (Exception ex) when (ex is NotSupportedException or PlatformNotSupportedException)
                    { AppLog.Write("voice", Localization.T("扬声器不可用：") + ex.Message); }
                // Deafened also mutes the microphone; only deafened silences output.
                session.Muted = _muted || _deafened;
                session.OutputMuted = _deafened;
                // The join's own semaphore hold is released before waiting, so the handler cannot
                // wait on itself. If this session is still current it is cleared and left; it
                // reconnects when recovering or when a desired channel remains, using the desired
                // channel if it has the same id.
                session.Disconnected += () => Dispatcher.Invoke(async () =>
                {
                    ReleaseLocalLifecycle();
                    await _voiceLifecycle.WaitAsync();
                    try
                    {
                        bool reconnect = recovering;
                        if (ReferenceEquals(_voice, session))
                        {
                            _voice = null;
                            ResetVoiceState();
                            await LeaveVoiceCoreAsync();
                            reconnect |= _desiredVoiceChannel is not null && !_exit;
                        }
                        if (reconnect)
                        {
                            _vm.VoiceStatus = Localization.T("连接已中断，正在恢复…");
                            await JoinVoiceAsync(_desiredVoiceChannel?.Id == channel.Id
                                    ? _desiredVoiceChannel
                                    : channel, forceTokyo, true, join);
                        }
                    }
                    finally { _voiceLifecycle.Release(); }
                });
                // The session is published before joining so the Disconnected handler and the
                // checks below can compare by reference.
                _voice = session;
                DbgToken = VoiceMedia.FormatMediaToken(session.MediaToken);
                MediaToken = DbgToken;
                bool mixedSessionStarted = false;
                bool voicevoxReserved = false;
                try
                {
                    // A custom join delegate replaces the whole default join, including settings,
                    // regions and device setup.
                    if (join is not null) await join(session);
                    else
                    {
                        ApplyVoiceSettings();
                        var (audioRegion, screenRegion) = await session.JoinPrimaryAsync(ApiKey, RegionCandidates);
                        // Screen is handled before audio, so AllocationUrl ends as the screen URL,
                        // a newline and the audio URL, or just the audio URL when the screen URL
                        // is empty.
                        foreach ((string region, VoiceSession.MediaRoom room) in
                            new[] { ("screen", screenRegion), ("audio", audioRegion) })
                        {
                            // Another session replaced this one during the await, so this one
                            // leaves under the semaphore and stops.
                            if (_voice != session)
                            {
                                ReleaseLocalLifecycle();
                                await _voiceLifecycle.WaitAsync();
                                try { await LeaveVoiceCoreAsync(); }
                                finally { _voiceLifecycle.Release(); }
                                return;
                            }
                            if (region == "screen") AllocationUrl = room.Url;
                            else
                            {
                                AllocationUrl = AllocationUrl is { Length: > 0 } screenUrl
                                    ? $"{screenUrl}\n{room.Url}" : room.Url;
                                AudioPublications = JsonSerializer.Serialize(room.Publications);
                                AudioConsumptions = JsonSerializer.Serialize(room.Consumptions);
                            }
                        }
                        ConnectedRegions = $"wind, screen, {AllocationUrl}";
                        if (_voice != session)
                        {
                            ReleaseLocalLifecycle();
                            await _voiceLifecycle.WaitAsync();
                            try { await LeaveVoiceCoreAsync(); }
                            finally { _voiceLifecycle.Release(); }
                            return;
                        }
                        // If Voicevox fails to start, the session is torn down when still current,
                        // or just disposed when already replaced, and a still-desired channel is
                        // rejoined as recovering.
                        if (_voice == session && _settings.VoicevoxEnabled)
                        {
                            voicevoxReserved = true;
                            try { await session.StartVoicevoxAsync(_settings.VoicevoxHttp.UserAgent, _settings.VoicevoxHttp); }
                            catch (Exception ex)
                            {
                                AppLog.Write("voicevox", ex.Message);
                                ReleaseLocalLifecycle();
                                await _voiceLifecycle.WaitAsync();
                                try
                                {
                                    bool stopped = ReferenceEquals(_voice, session);
                                    if (stopped)
                                    {
                                        _voice = null;
                                        ResetVoiceState();
                                        await LeaveVoiceCoreAsync();
                                    }
                                    else await session.DisposeAsync();
                                    if (stopped && _desiredVoiceChannel is not null && !_exit)
                                        await JoinVoiceAsync(_desiredVoiceChannel, forceTokyo, true, join);
                                }
                                finally { _voiceLifecycle.Release(); }
                                return;
                            }
                        }
                        // Only a TimeoutException that the session accepts for a mixed-admission
                        // retry counts as served.
                        async Task<bool> IsServedVoiceAdmission(Exception exception) => exception is TimeoutException tx
                            && await session.RetryMixedAdmissionAsync(tx);
                        // With DeferMixedRetry, StartMixedAsync runs in the background; its result
                        // is handled on the UI thread and ignored once this session is no longer
                        // current.
                        if (session.DeferMixedRetry) _ = session.StartMixedAsync().ContinueWith(t => Dispatcher.Invoke(async () =>
                        {
                            if (!ReferenceEquals(_voice, session)) return;
                            if (t.IsCompletedSuccessfully)
                            {
                                mixedSessionStarted = true;
                                SetVoiceSessionState(channel, session);
                                _vm.VoiceStatus = _deafened ? Localization.T("已连接语音，扬声器已关闭") :
                                    _muted ? Localization.T("已连接语音，麦克风已关闭") : Localization.T("已连接语音");
                                _server?.SetVoiceChannelId(channel.Id);
                                await ReflectVoiceStateAsync();
                                VoiceMedia[] devices = (await VoiceMedia.GetDevicesAsync()).ToArray();
                                MediaDevices.Clear(); foreach (var device in devices) MediaDevices.Add(device);
                                VoiceMedia? currentAudio = session.CurrentAudioMedia;
                                bool audioStarting = currentAudio is not null;
                                // Device states: the current audio device is Active; the others go
                                // Offline while audio media exists, otherwise Available.
                                foreach (VoiceMedia device in MediaDevices)
                                    device.State = device == currentAudio ? VoiceDeviceState.Active
                                        : audioStarting ? VoiceDeviceState.Offline : VoiceDeviceState.Available;
                            }
                            else
                            {
                                Exception ex = t.Exception?.GetBaseException() ?? new VoiceJoinResultException();
                                AppLog.Write("mixed", Localization.T("初始化完整音频服务时出错：") + ex.Message);
                                // A served failure shows a partial-connect status and rejoins
                                // nothing; only an unserved failure starts a recovering rejoin.
                                mixedSessionStarted = (await IsServedVoiceAdmission(ex))
                                    || ex is VoiceJoinResultException;
                                await session.DisposeAsync();
                                _voice = null;
                                ResetVoiceState();
                                if (mixedSessionStarted) _vm.VoiceStatus = session.IsConnected
                                    ? Localization.T("已连接语音（正在重新初始化获取完整音频服务）…") : Localization.T("正在重连语音…");
                                await LeaveVoiceCoreAsync();
                                if (!mixedSessionStarted) await JoinVoiceAsync(channel, forceTokyo, true, join);
                            }
                        }));
                        if (!_settings.VoicevoxEnabled) Data1 = "";
                        // Before detached reservation, or with VOICEVOX disabled, Audio-role joining is terminal.
                        session.DeferMixedRetry = voicevoxReserved;
                        SetVoiceSessionState(channel, session);
                        _vm.VoiceStatus = _deafened ? Localization.T("已连接语音，扬声器已关闭") :
                            _muted ? Localization.T("已连接语音，麦克风已关闭") : Localization.T("已连接语音");
                        VoiceMedia[] devices = (await VoiceMedia.GetDevicesAsync()).ToArray();
                        MediaDevices.Clear(); foreach (var device in devices) MediaDevices.Add(device);
                        VoiceMedia? currentAudio = session.CurrentAudioMedia;
                        bool hasAudioMedia = currentAudio is not null;
                        // Here the current device is Active, other audio inputs go Offline when
                        // audio media exists, and every other device keeps its state.
                        foreach (VoiceMedia device in MediaDevices)
                            device.State = device == currentAudio ? VoiceDeviceState.Active
                                : device.Kind == VoiceDeviceKind.AudioInput && hasAudioMedia
                                    ? VoiceDeviceState.Offline : device.State;
                        // The server learns the voice channel only after the local state shows the
                        // call as connected.
                        _server?.SetVoiceChannelId(channel.Id);
                        await ReflectVoiceStateAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("voice", ex.Message);
                    // A failure counts as served when the session accepted a timeout retry, is
                    // already connected, or threw VoiceJoinResultException.
                    bool served = (ex is TimeoutException timeout && await session.RetryMixedAdmissionAsync(timeout))
                        || session.IsConnected || ex is VoiceJoinResultException;
                    mixedSessionStarted = served;
                    _vm.VoiceStatus = served ?
                        (session.DeferMixedRetry ? Localization.T("语音已部分连接（正在保留语音服务）…")
                            : Localization.T("语音已部分连接（正在重试完整初始化）…")) : Localization.T("无法连接语音");
                    await session.DisposeAsync();
                    // Teardown runs only when this session is still current or no session exists,
                    // so a newer call is never disconnected.
                    if (!served && (ReferenceEquals(_voice, session) || _voice is null))
                    {
                        ReleaseLocalLifecycle();
                        await _voiceLifecycle.WaitAsync();
                        try { await LeaveVoiceCoreAsync(); }
                        finally { _voiceLifecycle.Release(); }
                    }
                    // Only the Audio retry path may preserve desired recovery. Mixed transport
                    // has no recovery loop, so leaving the old desire here would be stale.
                    if (!recovering) _desiredVoiceChannel = previousDesired;
                    // An unserved failure clears the session and ends without any retry.
                    if (!served)
                    {
                        if (ReferenceEquals(_voice, session)) _voice = null;
                        ResetVoiceState();
                        return;
                    }
                    // A served failure sets up one retry, run after the Safe block has finished
                    // and released the lifecycle hold.
                    retryConfirmedJoin = true;
                }
            }
            finally { _joiningVoice = false; ReleaseLocalLifecycle(); }
        }, false, null);
        // The retry runs only in the same session, without cancellation, while the intent still
        // points to this channel and the guard passes; it passes the guard and token along, unlike
        // the disconnect reconnect.
        if (retryConfirmedJoin && !_exit && !cancellationToken.IsCancellationRequested && context.SameSession(this)
            && ReferenceEquals(_desiredVoiceChannel, channel) && (stillCurrent?.Invoke() ?? true))
        {
            _vm.VoiceStatus = Localization.T("语音连接超时，正在重试…");
            await JoinVoiceAsync(channel, forceTokyo, true, join, stillCurrent, cancellationToken);
        }
    }
}
