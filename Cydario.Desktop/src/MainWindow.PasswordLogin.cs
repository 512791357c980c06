/*
 * Signs the user in from the login panel by checking the typed account and password, recording the
 * current session, authenticating at a fixed server and then opening the workspace. Each await is
 * followed by a check of that record against the live fields, so a newer attempt, a closing window
 * or a changed session quietly ends this one. The server and remember-login settings change before
 * connecting and are restored if connecting throws. The finally block always re-enables the inputs
 * and resets the button, whichever way the method exits.
 */
using System;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.IO.Packaging;
using System.Xaml;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Cydario.Core;
using XamlAnimatedGif;
namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// When supplied is non-null, its hooks replace the real login, connect, save, invite
        /// preview and invite continuation, and setOperation receives each progress step.
        /// </summary>
        private async Task LoginAsync(LoginHooks? supplied, Action<string> setOperation)
        {
            // Validation throws before any input is disabled, so there is nothing to restore on
            // these paths.
            if (string.IsNullOrWhiteSpace(IdentityBox.Text))
                throw new ArgumentException(Localization.T("请输入登录账号。"));
            if (PasswordBox.Password.Length == 0)
                throw new ArgumentException(Localization.T("请输入登录密码。"));
            // The zero-length case is caught first with its own message; after that, lengths 4
            // through 128 inclusive pass, so a length of 3 is rejected and 128 is accepted.
            if (PasswordBox.Password.Length < 4 || PasswordBox.Password.Length > 128)
                throw new ArgumentException(Localization.T("密码长度应为 4 至 128 个字符，请检查后重新输入。"));
            string account = IdentityBox.Text.Trim();
            string password = PasswordBox.Password;
            string inviteText = InviteBox.Text;
            bool rememberLogin = RememberBox.IsChecked == true;

            // Incrementing the version makes any earlier attempt still awaiting fail its currency
            // check.
            long attempt = ++_loginAttemptVersion;
            string? previousToken = _token;
            ServerConnection? previousConnection = _server;
            Border? loginModal = _modalHost;
            string? nativePasswordSetupInvite = _adoptedNativeInviteCode;
            _connecting = true;
            SetLoginInputsEnabled(false);
            LoginButton.IsEnabled = false;
            LoginButton.Content = Localization.T("正在登录…");
            // True only if no newer attempt started, the app is not exiting, the window and login
            // panel are visible, and the token and connection are the same objects as at the
            // start.
            bool attemptIsCurrent() => attempt == _loginAttemptVersion && !_exit && IsVisible && LoginPanel.IsVisible
                && previousToken == _token && ReferenceEquals(previousConnection, _server);
            try
            {
                try
                {
                    string attemptServer = _settings.Server;
                    // The pending friend invite is used only without hooks, when the option is on
                    // and the invite matches this server; it then replaces the typed invite, so
                    // loginInvite is empty.
                    NativeLinkIntent? usedNativeIntent = (supplied is null
                        && _useNativeFriendInviteForLogin
                        && _pendingNativeLink is { IsFriendInvite: true } pending
                        && pending.MatchesServer(attemptServer))
                        ? pending
                        : null;
                    string loginInvite = usedNativeIntent is null ? ExtractInvite(inviteText) : "";
                    PrepareNativeInviteLogin(attemptServer, loginInvite);
                    // This generation is recorded so the invite is opened at the end only if no
                    // newer native link arrived in the meantime.
                    long nativeInviteGeneration = _nativeLinkGeneration;
                    if (!string.IsNullOrEmpty(loginInvite)) CancelNativeEventIntent();
                    if (!string.IsNullOrEmpty(loginInvite))
                        setOperation(Localization.T("检查服务器邀请"));
                    // A declined confirmation or a stale attempt returns without error, and the
                    // finally block still restores the form.
                    if (!await ConfirmTemporaryLoginInviteAsync(attemptServer, loginInvite, attemptIsCurrent, supplied?.PreviewInvite) || !attemptIsCurrent())
                        return;
                    setOperation(Localization.T("验证登录信息"));
                    LoginCredentials credentials;
                    if (supplied is not null)
                        credentials = new LoginCredentials(await supplied.Login(attemptServer, account, password, loginInvite), null);
                    else credentials = await ServerConnection.LoginWithRememberedCredentialAsync(attemptServer, account, password, loginInvite, rememberLogin, default, usedNativeIntent?.Code);
                    LoginCredentials verified = credentials;
                    string token = verified.AccessToken;
                    // This repeats the currency check and also requires the same modal host as at
                    // the start.
                    if (attempt != _loginAttemptVersion || _exit || !IsVisible || !LoginPanel.IsVisible || previousToken != _token ||
                        !ReferenceEquals(previousConnection, _server) || !ReferenceEquals(loginModal, _modalHost)) return;
                    // The intent is cleared only if it is still the same pending object that was
                    // used.
                    if (usedNativeIntent is not null && ReferenceEquals(usedNativeIntent, _pendingNativeLink))
                        CancelNativeLinkIntent(true);
                    // These values are kept so a failed connect can roll the settings back.
                    string? previousServer = _settings.Server;
                    bool previousRememberLogin = _settings.RememberLogin;
                    _settings.Server = attemptServer;
                    _settings.RememberLogin = rememberLogin;
                    setOperation(Localization.T("打开工作区"));
                    _loginCommitting = true;
                    try
                    {
                        await (supplied?.Connect ?? ConnectAsync)(token);
                    }
                    catch (Exception)
                    {
                        _settings.Server = previousServer;
                        _settings.RememberLogin = previousRememberLogin;
                        // The session is reset only if it still holds this attempt's token, and
                        // the exception is rethrown to the caller.
                        if (_token == token) await ResetFailedLoginAsync();
                        throw;
                    }
                    // A stale attempt after connecting skips saving and opening the invite.
                    if (attempt != _loginAttemptVersion || _exit || !IsVisible || _token != token) return;
                    setOperation(Localization.T("保存此设备的登录设置"));
                    _settings.Identity = account;
                    // The access token is stored only when remember-login is checked.
                    _settings.SetToken(rememberLogin ? token : null, verified.RememberedToken);
                    (supplied?.Save ?? _settings.Save)();
                    PasswordBox.Clear();
                    CompleteNativeInviteLogin(loginInvite);
                    setOperation(Localization.T("打开服务器邀请"));
                    // The invite is opened only if one was entered, the token is unchanged and no
                    // newer native link has arrived.
                    if (!string.IsNullOrEmpty(loginInvite) && _token == token && nativeInviteGeneration == _nativeLinkGeneration)
                    {
                        if (supplied is not null)
                            await supplied.ContinueInvite(loginInvite);
                        else await OpenLoginVoiceInviteAsync(loginInvite, null, nativePasswordSetupInvite is not null && loginInvite == nativePasswordSetupInvite);
                    }
                }
                catch (ServerAccessCanceledException)
                {
                }
            }
            finally
            {
                _connecting = false;
                _loginCommitting = false;
                SetLoginInputsEnabled(true);
                LoginButton.IsEnabled = true;
                LoginButton.Content = Localization.T("进入 Cydario");
                // The banner is shown again whenever a native link remains pending, such as an
                // intent this attempt did not use.
                if (_pendingNativeLink is not null) ShowNativeLinkPendingBanner();
            }
        }
    }
}
