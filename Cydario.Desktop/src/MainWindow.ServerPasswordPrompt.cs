/*
 * Rebuilds the server connection when access needs a password, and keeps a renewed sign-in token.
 * ServerAccess snapshots the access generation, account, token, server address and connection, and
 * every step of ReconnectAsync throws ServerAccessCanceledException once that snapshot no longer
 * matches the window. ServerPasswordPrompt enables its buttons from the password box and from
 * whether it is still the active dialog, and cancelling settles its completion source with that
 * same exception.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed class ServerAccess
    {
        public string token;
        public MainWindow owner;
        public ServerConnection connection;
        public string server;
        public long generation;
        public int account;
        public ServerAccessApi api;

        /// <summary>
        /// Sends the captured server address and token together with the password; no cancellation
        /// token is passed.
        /// </summary>
        internal Task<JsonNode> ConnectAsync(ServerConnection current, string password) => current.ConnectAsync(server, token, password, default);

        /// <summary>
        /// A newer access attempt bumps _serverAccessGeneration, which makes every older
        /// ServerAccess stale even if all its other values still match.
        /// </summary>
        internal bool IsCurrent() => generation == owner._serverAccessGeneration && owner._ownId == account && owner._token == token
            && owner._settings.Server == server && ReferenceEquals(owner._server, connection);

        /// <summary>
        /// Also fails once the window is exiting or hidden.
        /// </summary>
        internal bool IsAlive() => !owner._exit && owner.IsVisible && IsCurrent();

        internal void EnsureAlive()
        {
            if (!IsAlive()) throw new ServerAccessCanceledException(generation);
        }

        internal async Task<JsonNode> ReconnectAsync(string password)
        {
            // Liveness is checked again after each await, because disposing and connecting can
            // outlast the state they started in.
            EnsureAlive();
            await api.Dispose(connection);
            EnsureAlive();
            // The new connection is stored both here and on the window, so the reference check in
            // IsCurrent still matches afterwards.
            connection = new ServerConnection();
            owner._server = connection;
            JsonNode result = await api.Connect(connection, password);
            EnsureAlive();
            return result;
        }
    }

    private sealed partial class ServerPasswordPrompt
    {
        /// <summary>
        /// A password dialog whose completion source delivers the connect result or a cancellation.
        /// </summary>
        public MainWindow owner;
        public object loginOwner;
        public bool loginEnabled;
        public bool alive;
        public PasswordBox input;
        public TaskCompletionSource<JsonNode> completion;
        public long generation;
        public FixedSurface dialog;
        public Func<bool> current;
        public Button submit;
        public bool pending;
        public Button cancel;
        public TextBlock error;
        public Func<string, Task<JsonNode>> connect;

        internal void RestoreLogin()
        {
            // Only the prompt that still owns the login panel restores it to its saved enabled
            // state; a prompt that another has replaced leaves it alone.
            if (owner._serverAccessLoginOwner != loginOwner) return;
            owner._serverAccessLoginOwner = null;
            owner.LoginPanel.IsEnabled = loginEnabled;
        }

        internal void Cancel()
        {
            // The alive flag makes Cancel run only once, however many events trigger it.
            if (!alive) return;
            alive = false;
            input.Clear();
            RestoreLogin();
            // TrySetException has no effect on a completion that is already settled.
            completion.TrySetException(new ServerAccessCanceledException(generation));
            dialog?.ForceClose();
        }

        internal bool IsActive() => alive && current() && ReferenceEquals(owner._fixedDialog, dialog);

        internal void UpdateState()
        {
            // Submit needs an active dialog, no request pending and a non-empty password; with an
            // empty password Cancel becomes the default button instead.
            submit.IsEnabled = IsActive() && !pending && input.Password.Length > 0;
            submit.IsDefault = submit.IsEnabled;
            cancel.IsDefault = input.Password.Length == 0;
            input.IsEnabled = !pending;
        }

        internal void CancelOnEvent(object sender, EventArgs e) => Cancel();

        internal void UpdateOnEvent(object sender, RoutedEventArgs e) => UpdateState();

        internal void FocusOnEvent(object sender, RoutedEventArgs e)
        {
            if (IsActive() && !pending) input.Focus();
        }

        internal void CancelOnClick(object sender, RoutedEventArgs e) => Cancel();

        internal async void SubmitOnClick(object sender, RoutedEventArgs e) => await SubmitAsync();

        internal async void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter cancels when focus is on the cancel button or the password is empty; otherwise
            // it submits.
            if (ReferenceEquals(Keyboard.FocusedElement, cancel) || input.Password.Length == 0)
                Cancel();
            else
                await SubmitAsync();
        }

        internal void CancelIfStale(object sender, EventArgs e)
        {
            if (!current()) Cancel();
        }

        internal void FocusIfIdle()
        {
            if (!IsActive() || pending) return;
            // Focus moves to the password box only when nothing else holds it, or when the dialog
            // itself does.
            if (Keyboard.FocusedElement == null || ReferenceEquals(Keyboard.FocusedElement, dialog))
                input.Focus();
        }
    }

    private sealed partial class LoginTokenScope
    {
        public MainWindow owner;
        public string token;
        public bool remember;

        /// <summary>
        /// Replaces only the stored token; the remember flag is left unchanged.
        /// </summary>
        internal void RenewToken(string renewed) => token = renewed;
    }
}
