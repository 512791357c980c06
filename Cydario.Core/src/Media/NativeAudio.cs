/*
 * Captures the microphone, cleans and Opus-encodes it into 20 ms mono packets, and mixes decoded
 * remote streams into one 48 kHz stereo WASAPI output. The capture callback gates, encodes and
 * raises packet events under _micGate. Each remote key owns a RemoteAudio whose background loop
 * decodes packets into a buffer that the shared mixer reads. A watcher polls the endpoints every 2
 * s, and every failure path goes through RecoverDevice, which runs at most one retry task at a
 * time under _recoveryGate. Start must run before the watcher and recovery have settings to work
 * from.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Cydario.Core.Media;

public sealed class NativeAudio:IAsyncDisposable
{
    /// <summary>
    /// ReadFully keeps the mixer returning full buffers even with no inputs, so playback does not
    /// end when every remote is removed.
    /// </summary>
    private readonly NAudio.Wave.SampleProviders.MixingSampleProvider _mixer=new(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48_000,2)){ReadFully=true};
    /// <summary>
    /// Keys ending in ":audio" use the "audio" volume range and all others use "screen_audio"; the
    /// ":screen_audio" suffix also selects streams for the shared diagnostics below.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,RemoteAudio> _remotes=new();
    private readonly System.Threading.CancellationTokenSource _stop=new();
    /// <summary>
    /// _micGate serialises the capture pipeline with encoder disposal and loss updates;
    /// _recoveryGate guards _deviceRecovery and the two recover flags.
    /// </summary>
    private readonly object _micGate=new();readonly object _recoveryGate=new();
    private System.Threading.Tasks.Task _deviceRecovery=System.Threading.Tasks.Task.CompletedTask;
    private System.Threading.Tasks.Task _deviceWatch=System.Threading.Tasks.Task.CompletedTask;
    private NAudio.CoreAudioApi.WasapiCapture? _microphone;
    private NAudio.Wave.WasapiOut? _output;
    private NAudio.CoreAudioApi.MMDevice? _inputDevice;
    private NAudio.CoreAudioApi.MMDevice? _outputDevice;
    string? _inputDeviceId;
    string? _outputDeviceId;
    bool _microphoneEnabled;
    bool _recoverInput;
    bool _recoverOutput;
    Settings? _deviceSettings;
    private ProcessAudio? _application;
    private int _applicationBitrate=160;
    private Concentus.IOpusEncoder? _micEncoder;
    private AudioProcessing? _processing;
    private volatile bool _pushToTalkHeld;
    private volatile bool _muted;
    private volatile bool _deafened;
    public bool PushToTalkHeld{get=>_pushToTalkHeld;set=>_pushToTalkHeld=value;}
    public bool Muted{get=>_muted;set=>_muted=value;}
    public bool Deafened{get=>_deafened;set=>_deafened=value;}
    public event Action<byte[]>? MicrophonePacket;
    public event Action<byte[]>? ApplicationPacket;
    public event Action<float[],int,int>? PlaybackSamples;
    public event Action<float[]>? MicrophoneSamples;
    public event Action<byte[]>? ApplicationSamples;
    public bool MicrophoneAvailable{get;private set;}
    public event Action<string>? DeviceError;
    public event Action<float>? MicrophoneLevel;
    public event Action? ApplicationStopped;

    /// <summary>
    /// The first entry, with an empty ID, stands for the system default; CheckDevice, StartOutput
    /// and StartMicrophone treat an empty setting the same way. Each enumerated endpoint is
    /// disposed once its ID and name are copied.
    /// </summary>
    public static IReadOnlyList<AudioDevice> Devices(bool input)
    {
        using var enumerator=new NAudio.CoreAudioApi.MMDeviceEnumerator();
        var result=new List<AudioDevice>{new("", Localization.T("跟随 Windows 默认设备"))};
        foreach(var d in enumerator.EnumerateAudioEndPoints(input?NAudio.CoreAudioApi.DataFlow.Capture:NAudio.CoreAudioApi.DataFlow.Render,NAudio.CoreAudioApi.DeviceState.Active))
        {result.Add(new(d.ID,d.FriendlyName));d.Dispose();}
        return result;
    }
    /// <summary>
    /// Device start failures are logged and handed to recovery instead of thrown, so Start returns
    /// even with no working device. Processing is created before the microphone, because the
    /// capture closure and the playback tap read _processing.
    /// </summary>
    public void Start(Settings settings,bool enableMicrophone=true)
    {
        _deviceSettings=settings;
        _microphoneEnabled=enableMicrophone;
        _applicationBitrate=AudioQuality.Application(settings.ApplicationBitrateKbps);
        try{if(enableMicrophone&&(settings.NoiseSuppression||settings.EchoCancellation))_processing=new AudioProcessing(settings.NoiseSuppression,settings.EchoCancellation,settings.NoiseSuppressionDb);}
        catch(Exception ex){DeviceError?.Invoke(Localization.T("音频降噪未能启动：")+ex.Message);}
        try{StartOutput(settings);}catch(Exception ex){AppLog.Write("audio-device","initial output: "+ex);RecoverDevice(false);}
        if(enableMicrophone)try{StartMicrophone(settings);}catch(Exception ex){AppLog.Write("audio-device","initial input: "+ex);RecoverDevice(true);}
        _deviceWatch=System.Threading.Tasks.Task.Run(WatchDevicesAsync);
    }

    /// <summary>
    /// Ticks every 2 s until disposal, when cancellation ends the loop quietly.
    /// </summary>
    async System.Threading.Tasks.Task WatchDevicesAsync()
    {
        using var timer=new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while(await timer.WaitForNextTickAsync(_stop.Token))
            {
                // A tick is skipped while a recovery task runs, so the watcher does not queue work
                // for an endpoint that is being reopened.
                lock(_recoveryGate) if(!_deviceRecovery.IsCompleted) continue;
                CheckDevice(true);CheckDevice(false);
            }
        }
        catch(OperationCanceledException) when(_stop.IsCancellationRequested){}
    }

    /// <summary>
    /// Triggers recovery when the wanted endpoint differs from the open one or the stream is not
    /// running. An empty setting resolves with the same roles the start methods use (Communications
    /// for capture, Multimedia for render), so the IDs compare like for like. An inactive endpoint
    /// or a COM error does nothing, and the next tick tries again.
    /// </summary>
    private void CheckDevice(bool input)
    {
        if(input&&!_microphoneEnabled)return;
        var configured=input?_deviceSettings!.InputDevice:_deviceSettings!.OutputDevice;
        try
        {
            using var enumerator=new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var device=string.IsNullOrEmpty(configured)?enumerator.GetDefaultAudioEndpoint(input?NAudio.CoreAudioApi.DataFlow.Capture:NAudio.CoreAudioApi.DataFlow.Render,input?NAudio.CoreAudioApi.Role.Communications:NAudio.CoreAudioApi.Role.Multimedia):enumerator.GetDevice(configured);
            if(device.State!=NAudio.CoreAudioApi.DeviceState.Active)return;
            var current=input?System.Threading.Volatile.Read(ref _inputDeviceId):System.Threading.Volatile.Read(ref _outputDeviceId);
            // Output counts as running only while WasapiOut reports Playing.
            bool running=input?MicrophoneAvailable:_output?.PlaybackState==PlaybackState.Playing;
            if(!running||device.ID!=current){AppLog.Write("audio-device",$"{(input?"input":"output")} endpoint changed or unavailable, followingDefault={string.IsNullOrEmpty(configured)}");RecoverDevice(input);}
        }
        catch(Exception ex) when(ex is COMException or InvalidCastException or InvalidOperationException){}
    }

    /// <summary>
    /// Volume is clamped to 0..2 before the mixer output, so one setting scales every remote stream
    /// at once.
    /// </summary>
    private void StartOutput(Settings settings)
    {
        using var enumerator=new NAudio.CoreAudioApi.MMDeviceEnumerator();
        _outputDevice=string.IsNullOrEmpty(settings.OutputDevice)?enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render,NAudio.CoreAudioApi.Role.Multimedia):enumerator.GetDevice(settings.OutputDevice);
        System.Threading.Volatile.Write(ref _outputDeviceId,_outputDevice.ID);
        var playback=new NAudio.Wave.SampleProviders.VolumeSampleProvider(_mixer){Volume=(float)Math.Clamp(settings.OutputVolume,0,2)};
        _output=new NAudio.Wave.WasapiOut(_outputDevice,NAudio.CoreAudioApi.AudioClientShareMode.Shared,true,40);
        // The tap feeds echo cancellation the rendered far-end audio only while a microphone is
        // open.
        _output.Init(new PlaybackTap(playback,(buffer,offset,count)=>{if(MicrophoneAvailable)_processing?.Playback(buffer,offset,count);PlaybackSamples?.Invoke(buffer,offset,count);}));
        var output=_output;
        // The identity check ignores stops caused by CloseOutput, which clears _output first, or
        // by shutdown, so only unexpected stops start recovery.
        output.PlaybackStopped+=(_,e)=>{if(_stop.IsCancellationRequested||_output!=output)return;AppLog.Write("audio-device","output stopped: "+e.Exception);RecoverDevice(false);};_output.Play();
    }

    /// <summary>
    /// Sets the flag for one direction and starts a task only if none is running; a running task
    /// picks up the new flag on its next pass.
    /// </summary>
    private void RecoverDevice(bool input)
    {
        lock(_recoveryGate)
        {
            if(_stop.IsCancellationRequested)return;
            if(input)_recoverInput=true;else _recoverOutput=true;
            if(_deviceRecovery.IsCompleted)_deviceRecovery=System.Threading.Tasks.Task.Run(RecoverDevicesAsync);
        }
    }

    /// <summary>
    /// Each pass takes and clears both flags under the lock, then tries up to five times with
    /// delays of 250, 500, 750, 1000 and 1250 ms (the 2000 ms cap is never reached). Flags raised
    /// during a pass cause another pass.
    /// </summary>
    async System.Threading.Tasks.Task RecoverDevicesAsync()
    {
        while(true)
        {
            bool input,output;
            lock(_recoveryGate)
            {
                // Resetting _deviceRecovery inside the same lock that reads the flags means a
                // RecoverDevice call either sets a flag this loop will see or starts a new task.
                if(_stop.IsCancellationRequested||(!_recoverInput&&!_recoverOutput)){_deviceRecovery=System.Threading.Tasks.Task.CompletedTask;break;}
                input=_recoverInput;output=_recoverOutput;_recoverInput=_recoverOutput=false;
            }
            for(int attempt=1;attempt<=5&&(input||output);attempt++)
            {
                try{await System.Threading.Tasks.Task.Delay(Math.Min(2000,attempt*250),_stop.Token);}catch(OperationCanceledException){return;}
                if(input)
                {
                    // The old capture is closed first so a half-open device is released. The
                    // cancellation check stops a device from being reopened after disposal began.
                    try{CloseMicrophone();_stop.Token.ThrowIfCancellationRequested();StartMicrophone(_deviceSettings!);input=false;AppLog.Write("audio-device","input recovered");}
                    catch(Exception ex){AppLog.Write("audio-device","input recovery "+attempt+": "+ex);}
                }
                if(output)
                {
                    try{CloseOutput();_stop.Token.ThrowIfCancellationRequested();StartOutput(_deviceSettings!);output=false;AppLog.Write("audio-device","output recovered");}
                    catch(Exception ex){AppLog.Write("audio-device","output recovery "+attempt+": "+ex);}
                }
            }
            // Raised only after all five attempts fail; the loop then goes back to check for new
            // requests.
            if(!_stop.IsCancellationRequested&&(input||output))DeviceError?.Invoke(Localization.T("音频设备恢复失败，请检查设备连接后重新加入语音。"));
        }
    }

    private void CloseMicrophone()
    {
        // _microphone is cleared before StopRecording so OnStopped and OnData see a different
        // instance and neither records nor triggers recovery.
        var microphone=_microphone;_microphone=null;MicrophoneAvailable=false;
        AudioCleanup.Run("stop microphone",()=>microphone?.StopRecording());
        AudioCleanup.Run("dispose microphone",()=>microphone?.Dispose());
        // Under _micGate so the encoder is not disposed while OnData or SetExpectedLoss is using
        // it.
        lock(_micGate){_micEncoder?.Dispose();_micEncoder=null;}
        var device=_inputDevice;_inputDevice=null;System.Threading.Volatile.Write(ref _inputDeviceId,null);
        AudioCleanup.Run("release input endpoint",()=>device?.Dispose());
    }

    private void CloseOutput()
    {
        var output=_output;_output=null;
        AudioCleanup.Run("stop output",()=>output?.Stop());
        AudioCleanup.Run("dispose output",()=>output?.Dispose());
        var device=_outputDevice;_outputDevice=null;System.Threading.Volatile.Write(ref _outputDeviceId,null);
        AudioCleanup.Run("release output endpoint",()=>device?.Dispose());
    }

    /// <summary>
    /// Builds buffer, channel fold, resampler and encoder, then starts capture, so every frame
    /// reaching the encoder is 48 kHz mono.
    /// </summary>
    private void StartMicrophone(Settings settings)
    {
        using var enumerator=new NAudio.CoreAudioApi.MMDeviceEnumerator();
        _inputDevice=string.IsNullOrEmpty(settings.InputDevice)?enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture,NAudio.CoreAudioApi.Role.Communications):enumerator.GetDevice(settings.InputDevice);
        System.Threading.Volatile.Write(ref _inputDeviceId,_inputDevice.ID);
        _microphone=new NAudio.CoreAudioApi.WasapiCapture(_inputDevice,true,20);
        // ReadFully=false makes Read return only what is buffered, so the loop in OnData ends when
        // the captured data runs out.
        var buffer=new NAudio.Wave.BufferedWaveProvider(_microphone.WaveFormat){BufferDuration=TimeSpan.FromMilliseconds(500),DiscardOnBufferOverflow=true,ReadFully=false};
        ISampleProvider samples=buffer.ToSampleProvider();
        // Stereo is averaged to mono; layouts with more channels keep only the first channel.
        if(samples.WaveFormat.Channels==2)samples=new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(samples);
        else if(samples.WaveFormat.Channels!=1)samples=new FirstChannelProvider(samples);
        if(samples.WaveFormat.SampleRate!=48_000)samples=new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(samples,48_000);
        _micEncoder=Concentus.OpusCodecFactory.CreateEncoder(48_000,1,Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        _micEncoder.Bitrate=AudioQuality.Voice(settings.VoiceBitrateKbps)*1000;_micEncoder.Complexity=5;
        _micEncoder.UseInbandFEC=true;_micEncoder.PacketLossPercent=10;
        var microphone=_microphone;
        // 960 samples is 20 ms at 48 kHz. position carries a partial frame from one callback to
        // the next, and lastVoiceAt holds the voice-gate hang time across frames.
        var frame=new float[960];var position=0;var encoded=new byte[4000];var lastVoiceAt=0L;
        var healthAt=Environment.TickCount64;long healthFrames=0,healthGated=0,healthSent=0;float rawPeak=0,processedPeak=0;
        void OnData(object? _,NAudio.Wave.WaveInEventArgs e)
        {
            lock(_micGate)
            {
                if(_stop.IsCancellationRequested||_microphone!=microphone)return;
                buffer.AddSamples(e.Buffer,0,e.BytesRecorded);int count;
                while((count=samples.Read(frame,position,frame.Length-position))>0)
                {
                    // Nothing below runs until a full 960-sample frame has been gathered.
                    position+=count;if(position<frame.Length)continue;position=0;
                    // rawPeak is taken before noise processing and gain, so the health log can
                    // show how much processing removed.
                    var gain=(float)Math.Clamp(settings.MicrophoneGain,0,2);rawPeak=Math.Max(rawPeak,frame.Max(Math.Abs));healthFrames++;
                    _processing?.Process(frame);
                    // Gain in 0..2 is applied after processing and hard-clipped to ±1.
                    for(int i=0;i<frame.Length;i++)frame[i]=Math.Clamp(frame[i]*gain,-1,1);
                    float peak=frame.Max(Math.Abs);processedPeak=Math.Max(processedPeak,peak);
                    // Writes one health line every 2 s, then resets all counters and peaks.
                    if(Environment.TickCount64-healthAt>=2000){AppLog.Write("microphone-health",$"frames={healthFrames}, rawPeak={rawPeak:F5}, processedPeak={processedPeak:F5}, gated={healthGated}, encoded={healthSent}, muted={Muted}, deafened={Deafened}, ptt={settings.PushToTalk}, held={PushToTalkHeld}, bufferedMs={buffer.BufferedDuration.TotalMilliseconds:F0}");healthAt=Environment.TickCount64;healthSent=healthGated=healthFrames=0;rawPeak=processedPeak=0;}
                    // While muted or deafened the level reads 0 and the frame is neither encoded
                    // nor sent.
                    MicrophoneLevel?.Invoke(Muted||Deafened?0:peak);if(Muted||Deafened)continue;
                    // VoiceThreshold is in dB full scale; for example -40 gives 10^(-2) = 0.01, so
                    // a frame peaking at 0.02 counts as voice.
                    if(peak>=Math.Pow(10,settings.VoiceThreshold/20))lastVoiceAt=Environment.TickCount64;
                    // Push-to-talk gates on the held key; otherwise the gate closes once 250 ms
                    // pass with no frame above the threshold. A gated frame is zeroed, not
                    // dropped, so a packet still goes out every 20 ms.
                    if(settings.PushToTalk?!PushToTalkHeld:Environment.TickCount64-lastVoiceAt>250){System.Array.Clear(frame);healthGated++;}
                    var size=_micEncoder.Encode(frame,960,encoded,encoded.Length);
                    // The same frame array is reused for the next frame, so handlers must copy it
                    // to keep it.
                    MicrophoneSamples?.Invoke(frame);
                    // The encoded bytes are copied because the 4000-byte output buffer is reused.
                    MicrophonePacket?.Invoke(encoded.AsSpan(0,size).ToArray());healthSent++;
                }
            }
        }
        // The identity check ignores stops of a capture that CloseMicrophone already replaced.
        void OnStopped(object? _,NAudio.Wave.StoppedEventArgs e)
        {
            if(_microphone!=microphone)return;
            MicrophoneAvailable=false;
            AppLog.Write("microphone",$"stopped requested={_stop.IsCancellationRequested}, error={e.Exception}");
            if(!_stop.IsCancellationRequested)RecoverDevice(true);
        }
        _microphone.DataAvailable+=OnData;
        _microphone.RecordingStopped+=OnStopped;
        _microphone.StartRecording();
        // Set only after StartRecording succeeds; the playback tap reads it to decide whether to
        // feed echo cancellation.
        MicrophoneAvailable=true;
    }
    /// <summary>
    /// A stream is created and added to the mixer on its first packet. Later calls change volume
    /// only when initialVolume is given; sharedClock and voiceRecoveryMilliseconds apply only at
    /// creation.
    /// </summary>
    public void Receive(string key,ushort sequence,byte[] payload,uint timestamp=0,SharedMediaClock? sharedClock=null,int voiceRecoveryMilliseconds=60,float? initialVolume=null)
    {
        if(_stop.IsCancellationRequested)return;
        var remote=_remotes.GetOrAdd(key,_=>{var r=new RemoteAudio(()=>Deafened,_stop.Token,sharedClock,message=>DeviceError?.Invoke(message),voiceRecoveryMilliseconds){Volume=RemoteUserVolume.Clamp(key.EndsWith(":audio",StringComparison.Ordinal)?"audio":"screen_audio",initialVolume??1)};_mixer.AddMixerInput(r.Samples);return r;});
        if(initialVolume is{} explicitVolume)remote.Volume=RemoteUserVolume.Clamp(key.EndsWith(":audio",StringComparison.Ordinal)?"audio":"screen_audio",explicitVolume);
        remote.Push(sequence,timestamp,payload);
    }

    /// <summary>
    /// Taken out of the mixer before disposal so the output thread stops reading it first.
    /// </summary>
    public void Remove(string key)
    {
        if(!_remotes.TryRemove(key,out var remote))return;
        _mixer.RemoveMixerInput(remote.Samples);
        remote.Dispose();
    }
    public void SetVolume(string key,float volume){if(_remotes.TryGetValue(key,out var remote))remote.Volume=RemoteUserVolume.Clamp(key.EndsWith(":audio",StringComparison.Ordinal)?"audio":"screen_audio",volume);}

    /// <summary>
    /// Target is the rounded-up loss plus 2, clamped to 5..25: 3.2 gives 6, 0 gives 5 and 40 gives
    /// 25. Non-finite input is ignored.
    /// </summary>
    public void SetExpectedLoss(double loss)
    {
        if(!double.IsFinite(loss)||_stop.IsCancellationRequested)return;
        int target=Math.Clamp((int)Math.Ceiling(loss)+2,5,25);
        lock(_micGate)if(!_stop.IsCancellationRequested&&_micEncoder!=null)_micEncoder.PacketLossPercent=target;
    }
    /// <summary>
    /// A level older than 200 ms reads as 0, so a stream that stops sending drops to silence in the
    /// meter.
    /// </summary>
    public float Level(string key)=>_remotes.TryGetValue(key,out var remote)&&Environment.TickCount64-remote.LevelAt<200?remote.Level:0;
    /// <summary>
    /// Unknown keys return a snapshot flagged absent with zero counters.
    /// </summary>
    public AudioPlaybackSnapshot PlaybackSnapshot(string key)=>_remotes.TryGetValue(key,out var remote)
        ? new(true,remote.OutputSamples.Rendered,remote.OutputSamples.Underrun,remote.LongestUnderrunMilliseconds,remote.SharedDiagnostics)
        : new(false,0,0,0,"absent");
    public void ResetGapDiagnostics(string key){if(_remotes.TryGetValue(key,out var remote))remote.ResetGapDiagnostics();}
    public string SharedDiagnostics=>string.Join("; ",_remotes.Where(p=>p.Key.EndsWith(":screen_audio")).Select(p=>p.Key+": "+p.Value.SharedDiagnostics));
    public double SharedLongestUnderrunMilliseconds=>_remotes.Where(p=>p.Key.EndsWith(":screen_audio")).Select(p=>p.Value.LongestUnderrunMilliseconds).DefaultIfEmpty(0).Max();
    public void ResetSharedGapDiagnostics(){foreach(var p in _remotes.Where(p=>p.Key.EndsWith(":screen_audio")))p.Value.ResetGapDiagnostics();}
    /// <summary>
    /// Sums rendered and underrun samples over all screen-audio streams.
    /// </summary>
    public(long Rendered,long Underrun)SharedOutputSamples
    {
        get
        {
            long rendered=0,underrun=0;
            foreach(var p in _remotes.Where(p=>p.Key.EndsWith(":screen_audio")))
            {
                var v=p.Value.OutputSamples;
                rendered+=v.Rendered;underrun+=v.Underrun;
            }
            return(rendered,underrun);
        }
    }

    /// <summary>
    /// Only one application capture runs at a time; if StartAsync throws, the new capture is torn
    /// down and the exception rethrown.
    /// </summary>
    public async Task StartApplicationAsync(AudioApplication app,bool exclude=false)
    {
        await StopApplicationAsync();
        var audio=new ProcessAudio{BitrateKbps=_applicationBitrate};
        _application=audio;
        audio.Packet+=packet=>ApplicationPacket?.Invoke(packet);
        audio.Pcm16+=pcm=>ApplicationSamples?.Invoke(pcm);
        audio.Failed+=message=>{DeviceError?.Invoke(message);ApplicationStopped?.Invoke();};
        try{await audio.StartAsync(app,exclude);}catch{await StopApplicationAsync();throw;}
    }

    /// <summary>
    /// _application is cleared before awaiting disposal, so a second call returns straight away.
    /// </summary>
    public async Task StopApplicationAsync()
    {
        var audio=_application;if(audio==null)return;_application=null;
        await audio.DisposeAsync();
    }
    /// <summary>
    /// Cancelling first stops the watcher, recovery and RecoverDevice from starting new work. The
    /// recovery task is read under its lock, then the microphone, application and remotes close
    /// before the output. Processing is disposed last because the capture and the playback tap both
    /// call it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if(_stop.IsCancellationRequested)return;
        _stop.Cancel();
        await AudioCleanup.RunAsync("device watcher",()=>_deviceWatch);
        Task recovery;lock(_recoveryGate)recovery=_deviceRecovery;
        await AudioCleanup.RunAsync("device recovery",()=>recovery);
        AudioCleanup.Run("close microphone",CloseMicrophone);
        await AudioCleanup.RunAsync("application audio",StopApplicationAsync);
        foreach(var remote in _remotes.Values)AudioCleanup.Run("remote audio",remote.Dispose);
        _remotes.Clear();
        AudioCleanup.Run("close output",CloseOutput);
        AudioCleanup.Run("processing",()=>_processing?.Dispose());
    }

    /// <summary>
    /// Reads count frames of all channels and keeps channel 0 of each; with 4 channels and count
    /// 960 it reads 3840 samples and returns 960.
    /// </summary>
    private sealed class FirstChannelProvider(ISampleProvider source):ISampleProvider
    {
        public WaveFormat WaveFormat{get;}=NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate,1);
        public int Read(float[] buffer,int offset,int count)
        {
            var wide=new float[count*source.WaveFormat.Channels];
            int read=source.Read(wide,0,wide.Length)/source.WaveFormat.Channels;
            for(int i=0;i<read;i++)buffer[offset+i]=wide[i*source.WaveFormat.Channels];
            return read;
        }
    }

    /// <summary>
    /// Passes audio through unchanged and hands the same span to the tap after each read, on the
    /// output thread.
    /// </summary>
    private sealed class PlaybackTap(ISampleProvider source,Action<float[],int,int> tap):ISampleProvider
    {
        public WaveFormat WaveFormat=>source.WaveFormat;
        public int Read(float[] buffer,int offset,int count)
        {
            int read=source.Read(buffer,offset,count);
            tap(buffer,offset,read);
            return read;
        }
    }

    /// <summary>
    /// One decoded stream. Packets go to the jitter buffer, or to the shared playout when a clock
    /// is given; a background loop decodes them into Provider, and Samples wraps Provider for the
    /// mixer.
    /// </summary>
    private sealed class RemoteAudio:IDisposable
    {
        public ISampleProvider Samples{get;}
        private readonly ContinuousSamples _continuous;
        /// <summary>
        /// Holds at most 300 ms of interleaved stereo; overflow is discarded rather than blocking
        /// the decode loop.
        /// </summary>
        public BufferedWaveProvider Provider{get;}=new(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48_000,2)){BufferDuration=TimeSpan.FromMilliseconds(300),DiscardOnBufferOverflow=true,ReadFully=false};
        private readonly Concentus.IOpusDecoder _decoder=Concentus.OpusCodecFactory.CreateDecoder(48_000,2);
        public float Level;public long LevelAt;private readonly AudioJitterBuffer _jitter;private readonly SharedAudioPlayout? _shared;long _decodedPackets,_discardedLatePackets,_fecPackets,_plcPackets;
        public string SharedDiagnostics=>(_shared?.Diagnostics??_jitter.Diagnostics)+
            $", decodedPackets={Interlocked.Read(ref _decodedPackets)}, discardedLate={Interlocked.Read(ref _discardedLatePackets)}, fec={Interlocked.Read(ref _fecPackets)}, plc={Interlocked.Read(ref _plcPackets)}, pcmMs={Provider.BufferedDuration.TotalMilliseconds:F1}, rendered={_continuous.RenderedSamples}, underrun={_continuous.UnderrunSamples}";
        public(long Rendered,long Underrun)OutputSamples=>(_continuous.RenderedSamples,_continuous.UnderrunSamples);
        /// <summary>
        /// 48 kHz stereo is 96 interleaved samples per millisecond, so a 960-sample gap is 10 ms.
        /// </summary>
        public double LongestUnderrunMilliseconds=>_continuous.LongestUnderrunSamples/96d;
        public void ResetGapDiagnostics()=>_continuous.ResetGapDiagnostics();
        private readonly CancellationTokenSource _lifetime;
        private readonly Task _playback;
        private int _disposed;
        public float Volume{get;set;}=1;
        public RemoteAudio(Func<bool> deafened,CancellationToken stop,SharedMediaClock? clock,Action<string> failed,int voiceRecoveryMilliseconds)
        {
            _jitter=new(voiceRecoveryMilliseconds);
            _shared=clock==null?null:new(clock);
            _continuous=new(Provider.ToSampleProvider());
            Samples=_continuous;
            _lifetime=CancellationTokenSource.CreateLinkedTokenSource(stop);
            // Without a shared clock the loop wakes every 20 ms on a PeriodicTimer. With one it
            // runs as a long-running task, blocking on pacing.WaitForTick and passing decoded
            // audio through the time stretcher.
            _playback=Task.Factory.StartNew(async()=>
            {
                using var scheduling=_shared==null?null:new WindowsMediaThread(true);
                using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(20));
                using var pacing=new VideoPacingTimer(5);
                // 5760 samples per channel is the longest Opus frame (120 ms at 48 kHz); twice
                // that fits it interleaved in stereo.
                var decoded=new float[5760*2];var stretched=new float[5760*2];using var stretch=_shared==null?null:new AudioTimeStretch();
                try
                {
                    while(_shared==null?await timer.WaitForNextTickAsync(_lifetime.Token):pacing.WaitForTick(_lifetime.Token.WaitHandle))
                    {
                        // Decodes until at least 80 ms is buffered, with at most 50 packets per
                        // wake-up.
                        for(int packetPass=0;packetPass<50&&Provider.BufferedDuration.TotalMilliseconds<80;packetPass++)
                        {
                            bool retimed=false;
                            var nowMilliseconds=Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency;
                            // For the shared path the target delay is 40 ms plus the buffered PCM
                            // and the stretcher latency; for example 30 ms buffered and 10 ms
                            // latency give 80. A failed pop ends this wake-up.
                            if(_shared==null?!_jitter.TryPop(out var primary,out var fec,voiceRecoveryMilliseconds<=60||Provider.BufferedDuration.TotalMilliseconds<20):!_shared.TryPop(nowMilliseconds,40+Provider.BufferedDuration.TotalMilliseconds+(stretch?.LatencyMilliseconds??0),out primary,out fec,out retimed,Provider.BufferedDuration.TotalMilliseconds<=20))break;
                            try
                            {
                                // A present primary is decoded normally; if only FEC is present,
                                // it decodes one 960-sample frame from the redundant data; if
                                // neither is present, the empty input gives a concealment frame.
                                // Decode returns samples per channel, so doubling gives
                                // interleaved floats.
                                int samples=_decoder.Decode(primary??fec??Array.Empty<byte>(),decoded,primary==null?960:5760,primary==null&&fec!=null)*2;Interlocked.Increment(ref _decodedPackets);
                                if(primary==null&&fec==null)Interlocked.Increment(ref _plcPackets);else if(primary==null)Interlocked.Increment(ref _fecPackets);
                                // A retimed packet more than 100 ms late is dropped after decoding
                                // only when at least 5 packets wait and 40 ms is already buffered,
                                // so dropping cannot cause an underrun.
                                if(retimed&&(_shared?.LatenessMilliseconds??0)>100&&_shared!.BufferedPackets>=5&&Provider.BufferedDuration.TotalMilliseconds>=40){Interlocked.Increment(ref _discardedLatePackets);continue;}
                                // Deafening sets the volume to 0 but still writes the frame, so
                                // buffer timing is kept.
                                var volume=deafened()?0:Volume;float peak=0;
                                for(int i=0;i<samples;i++){decoded[i]*=volume;peak=Math.Max(peak,Math.Abs(decoded[i]));}
                                Level=peak;LevelAt=Environment.TickCount64;
                                if(stretch==null){var bytes=MemoryMarshal.AsBytes(decoded.AsSpan(0,samples)).ToArray();Provider.AddSamples(bytes,0,bytes.Length);}
                                else
                                {
                                    // Tempo is chosen from the buffered duration, the retime flag
                                    // and the queued packet count, and the stretcher is drained
                                    // fully after each put.
                                    stretch.Put(decoded,samples,SharedAudioTempo.Select(Provider.BufferedDuration.TotalMilliseconds,retimed,_shared!.BufferedPackets));
                                    for(int received;(received=stretch.Receive(stretched))>0;)
                                    {
                                        var bytes=MemoryMarshal.AsBytes(stretched.AsSpan(0,received)).ToArray();Provider.AddSamples(bytes,0,bytes.Length);
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                AppLog.Write("opus",ex.Message);
                            }
                            // Shared streams and short recovery windows add one packet per pass;
                            // otherwise decoding goes on until 40 ms is buffered.
                            if(_shared!=null||voiceRecoveryMilliseconds<=60||Provider.BufferedDuration.TotalMilliseconds>=40)break;
                        }
                    }
                }
                catch(OperationCanceledException){}
                catch(Exception ex)
                {
                    AppLog.Write("audio-playback",ex.ToString());
                    if(!_lifetime.IsCancellationRequested)failed(Localization.T("音频播放失败：")+ex.Message);
                }
                finally
                {
                    // The loop owns the decoder and the linked token source and frees them when it
                    // exits; Dispose only cancels.
                    _decoder?.Dispose();
                    _lifetime.Dispose();
                }
            },CancellationToken.None,_shared==null?TaskCreationOptions.None:TaskCreationOptions.LongRunning,TaskScheduler.Default).Unwrap();
        }
        public void Push(ushort sequence,uint stamp,byte[] payload)
        {
            if(_shared!=null)_shared.Push(sequence,stamp,payload);
            else _jitter.Push(sequence,payload);
        }
        public void Dispose()
        {
            // The exchange makes repeated Dispose calls do nothing.
            if(Interlocked.Exchange(ref _disposed,1)!=0)return;
            // The loop may already have disposed _lifetime after it ended.
            try{_lifetime.Cancel();}catch(ObjectDisposedException){}
            Provider.ClearBuffer();
        }
    }

    /// <summary>
    /// Always fills the full request, padding with silence, so MixingSampleProvider never sees a
    /// short read, which would make it drop the input. The padding is counted as underrun.
    /// </summary>
    private sealed class ContinuousSamples(ISampleProvider source):ISampleProvider
    {
        long _rendered,_underrun,_underrunRun,_longestUnderrun;
        public long RenderedSamples=>Interlocked.Read(ref _rendered);
        public long UnderrunSamples=>Interlocked.Read(ref _underrun);
        public long LongestUnderrunSamples=>Interlocked.Read(ref _longestUnderrun);
        public void ResetGapDiagnostics(){Interlocked.Exchange(ref _underrunRun,0);Interlocked.Exchange(ref _longestUnderrun,0);}
        public WaveFormat WaveFormat=>source.WaveFormat;
        public int Read(float[] buffer,int offset,int count)
        {
            int read=source.Read(buffer,offset,count);
            // Any real audio ends the current gap run.
            if(read>0)Interlocked.Exchange(ref _underrunRun,0);
            if(read<count)
            {
                Array.Clear(buffer,offset+read,count-read);
                // Silence before the first real sample is not counted as underrun.
                if(RenderedSamples>0)
                {
                    Interlocked.Add(ref _underrun,count-read);
                    long run=Interlocked.Add(ref _underrunRun,count-read);
                    // Example: two back-to-back 480-sample shortfalls make a 960-sample run (10
                    // ms) and raise the longest gap to at least that.
                    Interlocked.Exchange(ref _longestUnderrun,Math.Max(LongestUnderrunSamples,run));
                }
            }
            Interlocked.Add(ref _rendered,read);
            // Returns count, not read, so the padded samples count as delivered.
            return count;
        }
    }
}
