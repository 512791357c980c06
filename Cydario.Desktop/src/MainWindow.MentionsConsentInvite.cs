/*
 * Window-side helpers for three flows: mentions kept per message while it is being edited, a
 * consent prompt that resolves once within a deadline, and an invite form that copies a generated
 * link. Each helper holds a back-reference to the window. On every call, it rechecks live window
 * state, such as the bound message, the open modal host, the community and permissions, instead of
 * relying only on its own fields. The consent prompt's timer, buttons and Cancel all converge on
 * one TaskCompletionSource, so the first outcome wins. The invite form discards its link whenever
 * the window invalidates it.
 */
using Cydario.Core;
using TextBlock = System.Windows.Controls.TextBlock;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Cydario.Desktop;
public partial class MainWindow
{
    private sealed class MessageEditMentions
    {
        public TextBox box = null!;
        public MainWindow owner = null!;

        internal bool IsEditing()
        {
            // A box counts as editing only when it is bound to a message that is flagged Editing
            // and that the window still treats as the current entry.
            return box.DataContext is MessageItem message && message.Editing && owner.MessageEntryCurrent(message);
        }

        internal ComposerMention[] GetMentions()
        {
            if (box.DataContext is not MessageItem message)
            {
                return Array.Empty<ComposerMention>();
            }
            // Unknown message ids yield an empty array, so callers never receive null.
            return owner._messageEditMentions.GetValueOrDefault(message.Id) ?? Array.Empty<ComposerMention>();
        }

        internal void SetMentions(ComposerMention[] mentions)
        {
            // Writes from a box that is no longer editing are dropped, so a stale box cannot
            // overwrite another edit's mentions.
            if (IsEditing() && box.DataContext is MessageItem message)
            {
                owner._messageEditMentions[message.Id] = mentions;
            }
        }

        internal int ChannelId()
        {
            if (box.DataContext is not MessageItem message)
            {
                return 0;
            }
            // A missing channelId gives 0, the same as an unbound box.
            return Json.Int(message.Data["channelId"], 0);
        }
    }

    private sealed class TimedConsent
    {
        public DispatcherTimer timer = null!;
        public Func<bool> current = null!;
        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds, compared against the current tick
        /// count on every check.
        /// </summary>
        public long expires;
        public Border host = null!;
        public MainWindow owner = null!;
        public TaskCompletionSource<bool> complete = null!;
        public Button deny = null!;

        internal void Finish(bool allow)
        {
            timer.Stop();
            // Allow only counts if the context is still current, the deadline has not passed, and
            // this prompt is still the open modal; otherwise the result is false.
            bool allowed = allow && current() && Environment.TickCount64 < expires && ReferenceEquals(host, owner._modalHost);
            // A failed TrySetResult means Cancel or an earlier Finish already resolved the prompt,
            // so a late click or tick leaves the modal alone.
            if (!complete.TrySetResult(allowed))
            {
                return;
            }
            // The modal is closed only if this prompt owns it, so a newer modal is never closed.
            if (ReferenceEquals(host, owner._modalHost))
            {
                owner.CloseModal();
            }
        }

        internal Task DenyAsync()
        {
            Finish(false);
            return Task.CompletedTask;
        }

        internal Task AllowAsync()
        {
            Finish(true);
            return Task.CompletedTask;
        }

        internal void Cancel()
        {
            // Cancel resolves false without closing the modal.
            timer.Stop();
            complete.TrySetResult(false);
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            // Each tick ends the prompt as denied once the context is stale, the modal was
            // replaced, or the deadline has passed.
            if (!current() || !ReferenceEquals(host, owner._modalHost) || Environment.TickCount64 >= expires)
            {
                Finish(false);
            }
        }

        internal void FocusDeny()
        {
            if (ReferenceEquals(host, owner._modalHost))
            {
                deny.Focus();
            }
        }
    }

    private sealed partial class InviteForm
    {
        public bool manager;
        public MainWindow owner = null!;
        public int communityId;
        public SurfaceContext context = null!;
        public int? targetChannelId;
        public long invitationVersion;
        public TextBox result = null!;
        public TextBlock accessNotice = null!;
        public Action invalidate = null!;
        public AdminFormApi supplied = null!;
        public ComboBox uses = null!;
        public ComboBox days = null!;
        public CheckBox temporary = null!;

        internal bool CanCreateTemporary()
        {
            // Temporary invites require a manager form, server support, loaded bootstrap data, and
            // this community listed there without a system key.
            if (manager && owner.SupportsServerFeature("temporaryInvites"))
            {
                JsonNode? bootstrap = owner._bootstrap;
                if (bootstrap is null)
                {
                    return false;
                }
                return Json.Arr(bootstrap["communities"]).Any(IsOwnCommunity);
            }
            return false;
        }

        internal bool IsOwnCommunity(JsonNode? c)
        {
            if (c is not null && Json.Int(c["id"], 0) == communityId)
            {
                return string.IsNullOrEmpty(Json.Str(c["systemKey"], ""));
            }
            return false;
        }

        internal bool IsCurrent()
        {
            if (context.ModalCurrent(owner))
            {
                // Because && binds tighter than ||, non-manager forms skip the check on community
                // and permission.
                if (!manager || communityId == owner._communityId && owner.CommunityPermission("MANAGE_INVITES"))
                {
                    // A voice target channel must still be invitable; forms without a target skip
                    // this check.
                    return !targetChannelId.HasValue || owner.CanInviteVoice(targetChannelId.Value);
                }
            }
            return false;
        }

        internal void Invalidate()
        {
            if (!context.ModalCurrent(owner) || !manager)
            {
                return;
            }
            // Bumping the version and clearing the result means a link made before the change can
            // no longer be copied.
            invitationVersion++;
            result.Clear();
            accessNotice.Text = Localization.T("服务器或权限已变化，请重新生成邀请链接。");
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The window hook is cleared only if it still points at this form's delegate, so a
            // newer form's hook survives.
            if (ReferenceEquals(owner._invalidateGeneratedInvite, invalidate))
            {
                owner._invalidateGeneratedInvite = null;
            }
        }

        internal bool IsTargetChannel(JsonNode c)
        {
            // Only valid when targetChannelId is set; reading Value on a null Nullable throws.
            return Json.Int(c["id"], 0) == targetChannelId!.Value;
        }

        internal Task CopyAsync()
        {
            // A stale form quietly clears its link instead of copying it.
            if (!IsCurrent())
            {
                result.Clear();
                return Task.CompletedTask;
            }
            if (result.Text.Length == 0)
            {
                throw new ArgumentException(Localization.T("请先生成邀请链接。"));
            }
            // A writer set on the window takes precedence over the system clipboard.
            Action<string> writer = owner._inviteClipboardWriter ?? Clipboard.SetText;
            ClipboardText.Copy(result.Text, writer);
            owner.Notice(Localization.T("邀请链接已复制。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }
}
