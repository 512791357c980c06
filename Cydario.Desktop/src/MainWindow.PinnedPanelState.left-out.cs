// Left out of the build (see the README): MainWindow members from MainWindow.PinnedPanelState.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class MessageActionMenuScope
    {
        internal async void TranslateMessage()
        {
            // IsCurrent is passed through rather than checked here, so the translation call decides when
            // to consult it.
            await window.ChooseTranslationAsync(message, "en", IsCurrent);
        }

        internal async void ToggleMessagePin()
        {
            // Every action but translation and RunQuietly stops silently when IsCurrent reports false.
            if (!IsCurrent())
            {
                return;
            }
            await window.ToggleMessagePinAsync(message);
        }

        internal async void OpenThread()
        {
            if (!IsCurrent())
            {
                return;
            }
            // The delegate is made once and kept in openThreadAction, so repeated clicks reuse the same
            // instance; the same caching holds for refreshAttachmentsAction, forwardAction and quietAction below.
            await window.Safe(Localization.T("打开讨论串"), openThreadAction ?? (openThreadAction = OpenThreadAsync));
        }

        internal async void RefreshAttachments()
        {
            if (!IsCurrent())
            {
                return;
            }
            await window.Safe(Localization.T("刷新消息附件"), refreshAttachmentsAction ?? (refreshAttachmentsAction = RefreshAttachmentsAsync));
        }

        internal async void ForwardMessage()
        {
            if (!IsCurrent())
            {
                return;
            }
            await window.Safe(Localization.T("转发消息"), forwardAction ?? (forwardAction = ForwardAsync));
        }

        internal async void RunQuietly()
        {
            // The false argument selects a different Safe overload from the labelled calls above,
            // with no localized label.
            await window.Safe(quietAction ?? (quietAction = QuietWorkAsync), false);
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
            int sendModifiers = window._settings.EnterSends ? 0 : 2;
            if ((int)Keyboard.Modifiers != sendModifiers)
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
}
