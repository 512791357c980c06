/*
 * Wires the main window's per-message actions, action-menu rows, thread reply box and
 * pinned-messages panel to shared window state. Each helper keeps a window reference and the
 * identity it was built for (drawer generation, connection, account, channel). Handlers re-check
 * that identity before changing UI or calling the server, so results that arrive late from an
 * older drawer are dropped. The pinned panel keeps its own pin dictionary that message-change
 * events update in place. On disconnect the panel clears itself and hands back a resume callback
 * that reloads it once a matching connection returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class ms
    {
        internal async void TranslateMessage()
        {
            // emc is passed through rather than checked here, so the translation call decides when
            // to consult it.
            await elw.ChooseTranslationAsync(message, "en", emc);
        }

        internal async void ToggleMessagePin()
        {
            // Every action but translation and RunQuietly stops silently when emc reports false.
            if (!emc())
            {
                return;
            }
            await elw.ToggleMessagePinAsync(message);
        }

        internal async void OpenThread()
        {
            if (!emc())
            {
                return;
            }
            // The delegate is made once and kept in elx, so repeated clicks reuse the same
            // instance; the same caching holds for ely, elz and ema below.
            await elw.Safe(Localization.T("打开讨论串"), elx ?? (elx = emf));
        }

        internal async void RefreshAttachments()
        {
            if (!emc())
            {
                return;
            }
            await elw.Safe(Localization.T("刷新消息附件"), ely ?? (ely = emi));
        }

        internal async void ForwardMessage()
        {
            if (!emc())
            {
                return;
            }
            await elw.Safe(Localization.T("转发消息"), elz ?? (elz = emk));
        }

        internal async void RunQuietly()
        {
            // The false argument selects a different Safe overload from the labelled calls above,
            // with no localized label.
            await elw.Safe(ema ?? (ema = emo), false);
        }
    }

    private sealed class ActionMenuScope
    {
        public StackPanel panel;
        public MainWindow window;

        /// <summary>
        /// Each row is a full-width button holding a 24px icon and the label. Clicking it runs
        /// action with no arguments.
        /// </summary>
        internal void AddRow(string icon, string label, Action action)
        {
            DockPanel dockPanel = new DockPanel();
            dockPanel.Children.Add(new VoiceIcon
            {
                Kind = icon, Width = 24, Height = 24, Margin = new Thickness(0, 0, 16, 0)
            });
            dockPanel.Children.Add(UiKit.Text(label, 15, "#F2F3F5", true));
            Button automationElement = new Button
            {
                Content = dockPanel, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(16),
                Margin = new Thickness(0, 8, 0, 0)
            };
            // The visible label doubles as the accessible name, so screen readers announce the
            // same text.
            AutomationProperties.SetName(automationElement, label);
            automationElement.Click += delegate { action(); };
            panel.Children.Add(automationElement);
        }

        internal void OpenInvite()
        {
            // The current modal is closed before the invite opens, so the two never stack.
            window.CloseModal();
            window.ShowInvite(true);
        }
    }

    private sealed class ThreadComposerScope
    {
        public ThreadReadScope scope;

        public MainWindow window;

        public TextBox draft;

        public int draftChannel;

        public int draftParent;

        /// <summary>
        /// Start time of the last typing signal; signals closer together than TypingSendInterval
        /// are skipped.
        /// </summary>
        public DateTime lastThreadTyping;

        public TextBlock sendError;

        public Action attachments;

        public TextBlock slowModeHint;

        /// <summary>
        /// Drawer generation captured at creation and compared with window._drawerGeneration, so
        /// handlers left over from an older drawer do nothing.
        /// </summary>
        public int generation;

        internal bool IsScopeChannel(ChannelItem row)
        {
            return row.Id == scope.Channel;
        }

        internal Task ReloadThread()
        {
            return window.LoadThreadAsync(true, null);
        }

        internal Task RefreshThread()
        {
            return window.LoadThreadAsync(false, null);
        }

        internal Task RetryReadAsync()
        {
            return scope.RetryRead?.Invoke() ?? Task.CompletedTask;
        }

        internal async void OnDraftChanged(object a, TextChangedEventArgs b)
        {
            if (!scope.Current())
            {
                return;
            }
            // Mentions are recomputed from the old stored text and the new box text, keeping
            // mention ranges aligned after the edit.
            scope.ReplyDraft = scope.ReplyDraft with
            {
                Mentions = ComposerMention.AfterEdit(scope.ReplyDraft.Text, draft.Text, scope.ReplyDraft.Mentions)
            };
            window.StoreThreadReplyQuote(scope);
            window.QueueCloudDraft(draftChannel, draft.Text, "", draftParent, scope.ReplyDraft.Mentions);
            // A typing signal goes out only on a live connection, for a focused, editable,
            // non-empty box that is not mid-send, with send permission at platform and channel
            // level, and only once per interval.
            if (window._server?.Connected != true || draft.IsReadOnly || !draft.IsKeyboardFocusWithin ||
                scope.ReplySending || string.IsNullOrWhiteSpace(draft.Text) ||
                !window.CanPlatform("SEND_MESSAGES") ||
                !window.ChannelAllows(draftChannel, "SEND_MESSAGES") ||
                DateTime.UtcNow - lastThreadTyping < TypingSendInterval)
            {
                return;
            }
            // The timestamp is set before awaiting, so edits made while the call is pending hit
            // the interval check instead of sending duplicates.
            lastThreadTyping = DateTime.UtcNow;
            try
            {
                // Any failure of the typing signal is swallowed; the draft has already been saved
                // above.
                await window._server.MutateAsync("messages.signalTyping", new
                {
                    channelId = draftChannel, parentMessageId = draftParent
                });
            }
            catch
            {
            }
        }

        internal ComposerMention[] GetMentions()
        {
            return scope.ReplyDraft.Mentions;
        }

        internal void SetMentions(ComposerMention[] mentions)
        {
            scope.ReplyDraft = scope.ReplyDraft with
            {
                Mentions = mentions
            };
            window.StoreThreadReplyQuote(scope);
            // Mirrors OnDraftChanged's save path, so a mention picked from a list is stored and
            // synced like typed text.
            window.QueueCloudDraft(draftChannel, draft.Text, "", draftParent, mentions);
        }

        internal void OnDraftKeyDown(object a, KeyEventArgs args)
        {
            if (args.Key != Key.Enter || !scope.Current() || !(window._threadReplySend?.IsEnabled ?? false))
            {
                return;
            }
            // Keyboard.Modifiers must match exactly: with EnterSends, plain Enter (0) sends;
            // otherwise only Ctrl+Enter (Control = 2) does, and Ctrl+Shift+Enter (6) does not.
            int num = window._settings.EnterSends ? 0 : 2;
            if ((int)Keyboard.Modifiers != num)
            {
                return;
            }
            // Marking the key handled keeps the TextBox from inserting a newline. The raised Click
            // then runs the send button's normal handler.
            args.Handled = true;
            window._threadReplySend.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        internal int GetChannel()
        {
            return scope.Channel;
        }

        internal void OnSendEnabledChanged(object a, DependencyPropertyChangedEventArgs b)
        {
            // Undoes any re-enable of the send button while replies are not allowed, but only for
            // the drawer this scope belongs to.
            if (generation == window._drawerGeneration && !window._threadReplyAllowed && (window._threadReplySend?.IsEnabled ?? false))
            {
                window._threadReplySend.IsEnabled = false;
            }
        }

        internal async Task EnsureControlsAsync(Func<bool> readCurrent)
        {
            if (scope.Private)
            {
                return;
            }
            if (!readCurrent() || scope.ReadDenied)
            {
                return;
            }
            // Once controls are built, only the access reload runs, if one is registered.
            if (scope.ControlsReady)
            {
                if (window._reloadThreadAccess != null)
                {
                    await window._reloadThreadAccess();
                }
                return;
            }
            // A load already running for a still-current reader is left alone; a stale one gets
            // taken over below.
            if (scope.ControlsLoading && (scope.ControlsCurrent?.Invoke() ?? false))
            {
                return;
            }
            // A fresh owner token marks this call as the latest loader.
            object owner = new object();
            scope.ControlsOwner = owner;
            scope.ControlsLoading = true;
            scope.ControlsCurrent = readCurrent;
            try
            {
                await window.AddThreadControlsAsync(scope, readCurrent);
                // Controls count as ready only if the thread is still current after the await.
                if (scope.Current() && (readCurrent() || window._reloadThreadAccess != null))
                {
                    scope.ControlsReady = true;
                }
            }
            finally
            {
                // Only the latest owner clears the loading flag, so an older call finishing late
                // cannot end a newer load.
                if (scope.ControlsOwner == owner)
                {
                    scope.ControlsLoading = false;
                }
            }
        }
    }

    private sealed partial class mz
    {
        public bool suspended;

        public int generation;

        public MainWindow window;

        public ServerConnection connection;

        public int account;

        public int channel;

        public SurfaceContext session;

        public bool denied;

        public Dictionary<int, JsonNode> pins;

        public HashSet<int> pendingUnpins;

        public StackPanel rows;

        public Func<int, int, Task> navigate;

        public bool busy;

        public TextBlock status;

        public Func<Task<JsonNode>> query;

        public Button refresh;

        public string server;

        public Func<ServerConnection, Func<ServerConnection, Task>> suspend;

        public int loadGeneration;

        internal bool IsCurrent()
        {
            // Any change of drawer, connection, account, channel or session, suspension, channel
            // revocation or lost view permission makes the panel stale.
            return !suspended && generation == window._drawerGeneration && connection == window._server && account == window._ownId && channel == window._channelId && session.SameSession(window) && !window.MessageChannelRevoked(channel) &&
                   window.ChannelAllows(channel, "VIEW_CHANNEL");
        }

        internal bool IsPinnedInChannel(JsonNode raw)
        {
            // Only top-level messages count (parentMessageId ≤ 0), so pinned thread replies never
            // appear here.
            return Json.Int(raw["channelId"]) == channel && Json.Int(raw["parentMessageId"]) <= 0 &&
                   Json.Bool(raw["pinned"]);
        }

        internal bool CanUnpin()
        {
            return !denied && IsCurrent() && window.CanWriteMessageActions(channel) && window.SupportsServerFeature("explicitMessagePin") &&
                   window.CanManageChannel(channel, "PIN_MESSAGES");
        }

        internal void Render()
        {
            rows.Children.Clear();
            // Newest createdAt comes first; ties go to the higher id. For example, ids 7 and 9
            // with equal createdAt render as 9, 7.
            foreach (JsonNode raw in pins.Values.OrderByDescending(delegate(JsonNode raw)
                                      {
                                          return Json.Long(raw["createdAt"]);
                                      }).ThenByDescending(
                                      delegate(JsonNode raw)
                                      {
                                          return Json.Int(raw["id"]);
                                      }))
            {
                // The unpin callback is omitted while an unpin for that id is pending or unpinning
                // is not permitted, so the row shows no unpin action.
                window.AddMessageResult(rows, raw, channel, (target, id) => OpenPinAsync(id, target), CanUnpin() && !pendingUnpins.Contains(Json.Int(raw["id"])) ? (Func<int, Task>)UnpinAsync : null);
            }
            // The empty-state text shows only when idle and no status message is present, so it
            // never hides a loading or error line.
            if (!busy && pins.Count == 0 && string.IsNullOrEmpty(status.Text))
            {
                rows.Children.Add(UiKit.Text(Localization.T("这里还没有置顶消息。"), 14, "#949BA4"));
            }
        }

        internal void OnMessageChanged(int target, int id, JsonNode raw)
        {
            if (target != channel || denied || !IsCurrent())
            {
                return;
            }
            if (raw != null && IsPinnedInChannel(raw))
            {
                // A deep clone is stored so later changes to the event's node do not alter the
                // cached pin.
                pins[id] = raw.DeepClone();
            }
            else if (!pins.Remove(id))
            {
                return;
            }
            Render();
        }

        internal Func<ServerConnection, Task> Suspend(ServerConnection previous)
        {
            // Returning null means no resume is arranged: a query is set, the connection differs,
            // or the panel is already stale.
            if (query != null || previous != connection || !IsCurrent())
            {
                return null;
            }
            suspended = true;
            pins.Clear();
            rows.Children.Clear();
            refresh.IsEnabled = false;
            status.Text = Localization.T("连接中断");
            // The returned callback is run later with the new connection to reload the panel.
            return ResumeAsync;
        }

        internal Task ResumeAsync(ServerConnection replacement)
        {
            // Every identity the panel was opened under must still hold, including drawer mode,
            // visibility, token, community and server; otherwise resume does nothing.
            if (window._exit || replacement != window._server || !replacement.Connected || generation != window._drawerGeneration || window._drawerMode != "pinned" || !window.DrawerPanel.IsVisible || account != window._ownId ||
                session.Token != window._token || session.CommunityId != window._communityId || server != window._settings.Server || channel != window._channelId)
            {
                return Task.CompletedTask;
            }
            if (window.MessageChannelRevoked(channel) || !window.ChannelAllows(channel, "VIEW_CHANNEL"))
            {
                // A channel that became unviewable closes the drawer instead of showing an empty
                // panel.
                window.CloseDrawer();
                return Task.CompletedTask;
            }
            return window.ShowPinnedAsync();
        }

        internal void Detach()
        {
            window._messageChanges.Changed -= OnMessageChanged;
            // The hook is cleared only if it is still this panel's, so a newer drawer's suspend
            // callback survives.
            if (window._suspendPinnedDrawer == suspend)
            {
                window._suspendPinnedDrawer = null;
            }
        }
    }
}
