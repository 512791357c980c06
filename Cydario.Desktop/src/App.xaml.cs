/*
 * Keeps the desktop app to one instance per session by means of a named mutex. Startup arguments
 * are checked first. A second copy forwards its event id or link through EventActivationChannel,
 * signals the running copy's activation event and exits. The first copy holds any startup intent
 * in fields that the main window takes once through the Take methods, and later intents or
 * activation signals are queued onto the UI dispatcher to bring the window forward. The exit code
 * is 2 for bad configuration or arguments and 3 when forwarding fails.
 */
using Cydario.Core;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace Cydario.Desktop;

public partial class App : Application {
    private Exception? _labConfigurationError;
    private NativeLinkIntent? _initialLinkIntent;
    private bool _initialLinkRejected;
    private EventActivationChannel? _eventActivation;
    private int? _initialEventIntent;
    private Mutex? _instance;
    private EventWaitHandle? _activation;
    private RegisteredWaitHandle? _activationWait;

    public App() {
        // Reading Server and InstanceSlot validates the lab profile. A failure is stored for
        // OnStartup, which reports it and exits with code 2; in that case language setup is
        // skipped.
        if(ControlLabProfile.Enabled) {
            try {
                _=ControlLabProfile.Server;
                _=ControlLabProfile.InstanceSlot;
            } catch(InvalidDataException invalid) {
                _labConfigurationError=invalid;
                return;
            }
        }
        Localization.Configure(Settings.Load().Language);
    }
    private static bool ParseStartupEvent(string raw, out int id) {
        if(NativeEventIntent.TryParse(raw, out id))
            return true;
        id=0;
        return false;
    }
    private static bool ParseStartupLink(string raw, out NativeLinkIntent? intent) {
        if(NativeLinkIntent.TryParse(raw, out var parsed)) {
            intent=parsed;
            return true;
        }
        intent=null;
        return false;
    }
    /// <summary>
    /// The configured server, the one the window signs in to.
    /// </summary>
    private static string TrustedInitialLinkServer
        =>Settings.Load().Server;
    /// <summary>
    /// Each Take method reads its field and clears it, so a held value is handed out only once.
    /// </summary>
    internal bool TakeInitialLinkRejection() {
        var rejected=_initialLinkRejected;
        _initialLinkRejected=false;
        return rejected;
    }
    /// <summary>
    /// Event and link intents exclude each other, so holding one clears the other.
    /// </summary>
    internal void HoldInitialEventIntent(int id) {
        _initialLinkRejected=false;
        _initialLinkIntent=null;
        _initialEventIntent=id;
    }
    internal void HoldInitialLinkIntent(NativeLinkIntent intent) {
        // A link for a different server is not kept. It sets the rejection flag and leaves any
        // earlier held intent in place.
        if(!intent.MatchesServer(TrustedInitialLinkServer)) {
            _initialLinkRejected=true;
            return;
        }
        _initialLinkRejected=false;
        _initialEventIntent=null;
        _initialLinkIntent=intent;
    }
    internal NativeLinkIntent? TakeInitialLinkIntent() {
        var intent=_initialLinkIntent;
        _initialLinkIntent=null;
        return intent;
    }
    internal int? TakeInitialEventIntent() {
        var id=_initialEventIntent;
        _initialEventIntent=null;
        return id;
    }
    protected override void OnStartup(StartupEventArgs e) {
        SmoothScroll.Initialize();
        if(_labConfigurationError!=null) {
            Dialogs.Alert(Localization.T("Cydario 远程控制隔离测试版"),Localization.T("隔离测试配置缺失或无效。请在程序目录配置 cydario-control-lab.json，服务器必须是 HTTPS 本地或私网地址。"));
            Shutdown(2);
            return;
        }
        // In relaunch mode, startup waits up to 15 seconds for the given process to exit and quits
        // if it is still running. An id with no matching process throws ArgumentException, and
        // startup then carries on.
        if(e.Args.Length==2&&e.Args[0]=="--wait-pid"&&int.TryParse(e.Args[1],out var parentPid)) {
            try {
                using var parent=Process.GetProcessById(parentPid);
                if(!parent.WaitForExit(15_000)) {
                    Shutdown();
                    return;
                }
            } catch(ArgumentException) {}
        }
        var activationId=0;
        NativeLinkIntent? activationLink=null;
        var relauncherMode=e.Args.Length==2&&e.Args[0]=="--wait-pid"&&int.TryParse(e.Args[1],out _);
        // The allowed arguments are none, the --wait-pid pair, or exactly one value that parses as
        // an event id or, failing that, as a link. For example, two unrelated arguments, or a
        // single unparsable one, end with exit code 2.
        if(e.Args.Length!=0&&!relauncherMode&&(e.Args.Length!=1||!ParseStartupEvent(e.Args[0],out activationId)&&!ParseStartupLink(e.Args[0],out activationLink))) {
            Shutdown(2);
            return;
        }
        var name=@"Local\CydarioNativeDesktop"+(ControlLabProfile.Enabled?"Lab"+ControlLabProfile.InstanceSlot:"");
        // The calling thread takes ownership of the mutex. created is false when another process
        // already holds the name.
        _instance=new Mutex(true,name,out var created);
        if(!created) {
            // Only a positive event id is forwarded. If the send fails, the app exits with code 3
            // before sending the activation signal.
            if(activationId>0&&!EventActivationChannel.Send(name,activationId)) {
                Dialogs.Alert("Cydario", Localization.T("无法将活动链接交给已运行的 Cydario。请从任务栏打开应用后重试；旧版本可能需要先退出。"));
                Shutdown(3);
                return;
            }
            if(activationLink!=null&&!EventActivationChannel.SendLink(name,activationLink)) {
                Dialogs.Alert("Cydario", Localization.T("无法将链接交给已运行的 Cydario。请退出旧版本后重试。"));
                Shutdown(3);
                return;
            }
            try {
                // Signals the running copy to show its window. If that event does not exist, the
                // user is told the app is already running; either way this copy exits with the
                // default code.
                using var activation=EventWaitHandle.OpenExisting(name+"Activate");
                activation.Set();
            } catch(WaitHandleCannotBeOpenedException) {
                Dialogs.Alert(ControlLabProfile.Enabled?ControlLabProfile.DisplayName:"Cydario", Localization.T("Cydario 已在运行，请从任务栏或系统托盘打开。"));
            }
            Shutdown();
            return;
        }
        if(activationLink!=null)
            HoldInitialLinkIntent(activationLink);
        else if(activationId>0)
            HoldInitialEventIntent(activationId);
        // Channel callbacks are queued onto the UI dispatcher. If the main window does not exist
        // yet, the intent is held instead, where a link can still be rejected by the server check.
        _eventActivation=new EventActivationChannel(name, id=>Dispatcher.BeginInvoke(()=> {
            if(MainWindow is MainWindow window) {
                window.Show();
                window.WindowState=WindowState.Normal;
                window.Activate();
                _=window.ReceiveNativeEventIntentAsync(id);
            } else {
                HoldInitialEventIntent(id);
            }
        }), intent=>Dispatcher.BeginInvoke(()=> {
            if(MainWindow is MainWindow window) {
                window.Show();
                window.WindowState=WindowState.Normal;
                window.Activate();
                _=window.ReceiveNativeLinkIntentAsync(intent);
            } else {
                HoldInitialLinkIntent(intent);
            }
        }));
        // An auto-reset event wakes the registered wait once per signal. The wait is not one-shot,
        // so it keeps firing for every later launch.
        _activation=new EventWaitHandle(false, EventResetMode.AutoReset, name+"Activate");
        _activationWait=ThreadPool.RegisterWaitForSingleObject(_activation,(_,_)=>Dispatcher.BeginInvoke(()=> {
            MainWindow?.Show();
            if(MainWindow is{} window) {
                window.WindowState=WindowState.Normal;
                window.Activate();
            }
        }),null,Timeout.Infinite,false);
        // Unhandled UI exceptions are logged, reported to the user and marked handled, so the app
        // keeps running.
        DispatcherUnhandledException+=(_,error)=> {
            AppLog.Write("ui-error",error.Exception.ToString());
            Dialogs.Alert("Cydario", Localization.T("此操作未能完成。请重试；如仍有问题，可在设置中导出日志。"));
            error.Handled=true;
        };
        base.OnStartup(e);
        new MainWindow().Show();
    }

    /// <summary>
    /// Calls to this method are omitted unless the DEBUG symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void QaExitTrace(string phase) {}

    /// <summary>
    /// The mutex is disposed last, after the channel and the activation wait have been torn down.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) {
        Cydario.Core.Media.NotificationTones.ClosePlayback();
        _eventActivation?.Dispose();
        _activationWait?.Unregister(null);
        _activation?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
