/*
 * Builds the community role settings pages and the composer's mention suggestions for the main
 * window. The role editors read a JsonNode carrying ownPosition, ownPermissions,
 * supportedPermissions and roleTemplates, lay out inputs on a settings panel, and on save check
 * the value against the caller's own rank. They then send a mutation through _server, refresh the
 * structure and re-render the roles page. The full role editor records the connection, account,
 * token and form generation when it is built, and refuses a save if any of them has changed since.
 * Mention code hooks the composer in InitializeMentions and caches users and role groups per
 * channel under a MentionScope. It then checks a picked choice again before ChooseMention inserts
 * it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Cydario.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

    private void EditScopedRoleRank(int communityId, JsonNode data, JsonNode role)
    {
        var page = BeginSettingsPage(Localization.T("社区身份组"));
        UiKit.Heading(page, Localization.T("调整等级") + " · " + Json.Str(role["name"]),
            Localization.T("数值越大，等级越高。成员的身份组从左到右按等级递减显示；同等级按创建顺序倒序排列。"));
        var position = UiKit.Input(page, Localization.T("身份组层级"), Json.Int(role["position"]).ToString(), 7);
        UiKit.Button(page, Localization.T("保存更改"), async () =>
        {
            // The level must be an integer from 1 to 1,000,000 and strictly below the caller's
            // ownPosition. For example, with ownPosition 20, a level of 19 passes, while 20 or 0
            // throws before anything is sent.
            if (!int.TryParse(position.Text, out var level) || level < 1 || level > 1_000_000 || level >= Json.Int(data["ownPosition"]))
            {
                throw new ArgumentException(Localization.T("身份组层级必须低于你自己的最高身份组。"));
            }

            // The role is cloned so that its other fields are sent back unchanged, and only the
            // ids and the new position are overwritten.
            var input = (JsonObject)role.DeepClone();
            input["communityId"] = communityId;
            input["roleId"] = Json.Int(role["id"]);
            input["position"] = level;
            await _server.MutateAsync("communities.roles.update", input);
            await RefreshStructureAsync();
            // The settings page is re-rendered only if the user is still viewing the same
            // community after the awaits. Otherwise the current view stays as it is.
            if (_communityId == communityId)
            {
                await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
            }
        }, true);
        UiKit.Button(page, Localization.T("取消"), async () =>
        {
            if (_communityId == communityId)
            {
                await RenderCommunitySettingsAsync(Localization.T("社区身份组"));
            }
        });
        RememberCommunitySettingsInputs();
    }

    /// <summary>
    /// This is a thin pass-through to _server, so callers and tests have one place to route member
    /// mutations.
    /// </summary>
    private Task<JsonNode> MutateScopedRoleMemberAsync(string route, JsonObject input) =>
        _server.MutateAsync(route, input);

    private Task RefreshScopedRoleMembersAsync() => RefreshStructureAsync();

    private Task ReopenScopedRoleEditorAsync() =>
        RenderCommunitySettingsAsync(Localization.T("社区身份组"));


    /// <summary>
    /// No scope exists for a channel id at or below 0, a disconnected or reconnecting server, a
    /// revoked channel, or a channel without VIEW_CHANNEL. Otherwise the scope bundles the
    /// connection, the account, the channel and both permission revision counters.
    /// </summary>
    private MentionScope? ActiveMentionScope(int channel) => channel <= 0
        || _server?.Connected != true || _reconnecting
        || MessageChannelRevoked(channel) || !ChannelAllows(channel, "VIEW_CHANNEL")
            ? null : new MentionScope(_server, _ownId, channel,
                _messageChannelAccessRevision, _messageChannelPermissionRevision);

    private MentionTargets? GetMentionTargets(int channel)
    {
        var scope = ActiveMentionScope(channel);
        // A cached entry is used only when its Scope compares equal to the scope built now, so
        // targets loaded under an older scope are not returned.
        return _mentionTargets.TryGetValue(channel, out var targets)
            && targets.Scope == scope ? targets : null;
    }

    private IEnumerable<MentionChoice> MentionChoicesForChannel(int channel, Action refresh)
    {
        if (ActiveMentionScope(channel) is null)
        {
            return [];
        }
        var targets = GetMentionTargets(channel);
        // TickCount64 is in milliseconds, so targets older than 10 seconds trigger a background
        // reload. For example, targets loaded at 5000 and read at 16000 are reloaded, yet still
        // returned for this call. The refresh callback lets the popup update once the load
        // finishes.
        if (targets is null || Environment.TickCount64 - targets.LoadedAt > 10000)
        {
            _ = LoadMentionTargetsAsync(channel, refresh);
        }
        if (targets is null)
        {
            return [];
        }
        // When the server list has no users, the local channel membership is used instead. Blocked
        // and unknown users are dropped, and so are blank names, "Deleted User" and banned users.
        // Role groups always come after users.
        var userIds = targets.Users ?? LocalMentionUsers(channel);
        var users = userIds.Where(id => !IsBlocked(id) && _users.ContainsKey(id))
            .Select(id => new MentionChoice(id, Json.Str(_users[id]["name"]), "user",
                _users[id]["avatar"], MessageRoleColorForUser(id), true))
            .Where(choice => !string.IsNullOrWhiteSpace(choice.Name)
                && choice.Name != "Deleted User"
                && !Json.Bool(_users[choice.Id]["banned"]));
        return users.Concat(targets.Groups);
    }

    /// <summary>
    /// Users who are not in the member view, or who have no role color, get a fixed fallback color.
    /// </summary>
    private string? MessageRoleColorForUser(int id) =>
        _vm.Members.FirstOrDefault(member => member.Id == id)?.Color ?? "#6B78AF";

    private IEnumerable<int> LocalMentionUsers(int channel)
    {
        var row = _allChannels.FirstOrDefault(item => Json.Int(item["id"]) == channel);
        if (row is null)
        {
            return [];
        }
        // For a DM, the ids come from the conversation's memberIds. Without that array, the
        // fallback is the caller plus the conversation's userId, or 0 when no conversation is
        // found.
        if (Json.Bool(row["isDm"]))
        {
            var conversation = _conversations?.FirstOrDefault(
                item => item is not null && Json.Int(item["channelId"]) == channel);
            var members = conversation?["memberIds"] as JsonArray;
            return members is null
                ? (IEnumerable<int>)[_ownId, conversation is null ? 0 : Json.Int(conversation["userId"])]
                : members.Select(id => Json.Int(id));
        }
        // Private channels and private discussions return no local candidates. They rely only on
        // targets loaded from the server.
        if (Json.Bool(row["private"]) || row["privateDiscussion"] is not null)
        {
            return [];
        }
        // A public channel offers every member id of its community, taken from the bootstrap's
        // community row. A missing community or missing memberIds gives an empty list.
        return (_bootstrap?["communities"]?.AsArray().FirstOrDefault(
            item => Json.Int(item?["id"]) == Json.Int(row["communityId"])))
            ?["memberIds"]?.AsArray().Select(id => Json.Int(id)) ?? [];
    }

    /// <summary>
    /// A choice is checked again at the moment it is picked, because the list it came from may be
    /// stale by then. A channel must still resolve to the same name. A member must still be
    /// unblocked, not banned, equally named and among the channel's users. A group must still
    /// appear in the cached groups with the same kind and name and still be mentionable.
    /// </summary>
    private bool MentionChoiceIsCurrent(MentionChoice choice, int channel)
    {
        if (ActiveMentionScope(channel) is null || !choice.CanMention)
        {
            return false;
        }
        if (choice.Kind == "channel")
        {
            return MessageChannelReferenceName(choice.Id) == choice.Name;
        }
        var targets = GetMentionTargets(channel);
        if (choice.IsMember)
        {
            return targets is not null && !IsBlocked(choice.Id)
                && _users.TryGetValue(choice.Id, out var user) && !Json.Bool(user["banned"])
                && Json.Str(user["name"]) == choice.Name
                && (targets.Users ?? LocalMentionUsers(channel)).Contains(choice.Id);
        }
        return targets is not null && targets.Groups.Any(item => item.Id == choice.Id
            && item.Kind == choice.Kind && item.Name == choice.Name && item.CanMention);
    }

    private void InitializeMentions()
    {
        // The highlight refresher is stored here, and TrackComposerMentions calls it without a
        // null check. So this method must run before the composer's first edit.
        _refreshPrimaryMentionHighlight = ComposerMentionHighlight.Bind(Composer, () => _composerMentions);
        // While an input method is composing text, suggestions stay closed. The flag is cleared
        // once the composed text is committed.
        TextCompositionManager.AddPreviewTextInputStartHandler(Composer, (_, _) =>
        {
            _composingText = true;
            CloseMentionSuggestions();
        });
        TextCompositionManager.AddPreviewTextInputHandler(Composer, (_, _) => _composingText = false);
        Composer.LostKeyboardFocus += (_, _) =>
        {
            _composingText = false;
            CloseMentionSuggestions();
        };
        Composer.SelectionChanged += (_, _) => RefreshMentionSuggestions();
        // A change in permissions or a loss of access closes the popup, so a list built under the
        // old rights cannot be picked from.
        MessageChannelPermissionsChanged += _ => CloseMentionSuggestions();
        MessageChannelAccessLost += _ => CloseMentionSuggestions();
    }

    private void TrackComposerMentions()
    {
        // While the channel is switching, the tracked mentions are not adjusted, so the swapped-in
        // text is not treated as a user edit. The previous text is still updated, so the next real
        // edit is compared against the new contents.
        if (!_switchingChannel)
        {
            _composerMentions = ComposerMention.AfterEdit(_mentionPreviousText, Composer.Text, _composerMentions);
        }
        _mentionPreviousText = Composer.Text;
        _refreshPrimaryMentionHighlight!();
        RefreshMentionSuggestions();
    }

    private void CloseMentionSuggestions()
    {
        _chooseMention = null;
        if (_mentionPopup is not null)
        {
            _mentionPopup.IsOpen = false;
            // Clearing PlacementTarget tells the popup apart from one anchored to the composer,
            // which is what RefreshMentionSuggestions checks before closing.
            _mentionPopup.PlacementTarget = null;
        }
    }

    private void RefreshMentionSuggestions()
    {
        if (_switchingChannel || _choosingMention || _composingText
            || !Composer.IsKeyboardFocusWithin || Composer.SelectionLength > 0)
        {
            // The popup is closed only if the composer owns it, so a popup anchored to another
            // control stays open.
            if (ReferenceEquals(_mentionPopup?.PlacementTarget, Composer))
            {
                CloseMentionSuggestions();
            }
            return;
        }
        // Only the text before the caret is matched. The regex's "channel" or "user" group marks
        // which trigger was typed, and its query group holds the text typed after it.
        var match = MentionQuery.Match(Composer.Text[..Composer.CaretIndex]);
        if (!match.Success)
        {
            CloseMentionSuggestions();
            return;
        }
        var channel = _channelId;
        if (ActiveMentionScope(channel) is null)
        {
            CloseMentionSuggestions();
            return;
        }
        var channelReference = match.Groups["channel"].Success;
        var query = match.Groups[channelReference ? "channelQuery" : "userQuery"].Value;
        _mentionStart = match.Groups[channelReference ? "channel" : "user"].Index;
        // If a tracked mention already starts at this trigger, it was completed earlier and no new
        // suggestions are offered.
        if (_composerMentions.Any(mention => mention.Start == _mentionStart))
        {
            CloseMentionSuggestions();
            return;
        }
        // The text and caret are captured now. A pick is accepted only if the channel, text, caret
        // and empty selection are all unchanged, and the choice is still current.
        var originalText = Composer.Text;
        var originalCaret = Composer.CaretIndex;
        var choices = channelReference
            ? ChannelMentionChoices()
            : MentionChoicesForChannel(channel, () => RefreshMentionSuggestions());
        ShowMentionSuggestions(Composer, choices, query, choice =>
        {
            if (_channelId != channel || Composer.Text != originalText || Composer.CaretIndex != originalCaret
                || Composer.SelectionLength > 0 || !MentionChoiceIsCurrent(choice, channel))
            {
                CloseMentionSuggestions();
                return;
            }
            ChooseMention(choice);
        });
    }

    /// <summary>
    /// Every channel with a reference name is offered, and channels whose name resolves to null are
    /// skipped.
    /// </summary>
    private IEnumerable<MentionChoice> ChannelMentionChoices() =>
        _allChannels.Select(channel => (Id: Json.Int(channel["id"]), Name: MessageChannelReferenceName(channel)))
            .Where(channel => channel.Name is not null)
            .Select(channel => new MentionChoice(channel.Id, channel.Name!, "channel", null, null, true));
}
