/*
 * Holds small static projection and predicate helpers for the main window, plus a few actions. The
 * helpers turn JSON nodes, UI items and dictionary entries into choices, ids, keys and filters.
 * Reads go through the Json helpers with defaults, so a missing field yields 0, an empty string or
 * false instead of throwing. The actions open the data folder or the notices file through the
 * shell, open a notification, and wire a hex text box to a saturation palette, a hue slider and
 * swatch buttons.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    static Choice ChoiceFromNode(JsonNode channel) => new(Json.Int(channel["id"], 0), Json.Str(channel["name"], ""));
    static int PositionOf(JsonNode item) => Json.Int(item["position"], 0);
    static int IdOf(JsonNode item) => Json.Int(item["id"], 0);
    static int ChoiceId(Choice choice) => choice.Id;
    /// <summary>
    /// Reads the combo as a three-way filter: index 0 gives null, meaning no filter; index 1 gives
    /// true; any other index gives false, so index 2 gives false.
    /// </summary>
    static (string Key, bool? Value) ComboFilter(KeyValuePair<string, ComboBox> pair) =>
        (pair.Key, pair.Value.SelectedIndex != 0 ? pair.Value.SelectedIndex == 1 : null);
    static bool IsNotNull(JsonNode? node) => node != null;
    static JsonNode NodeOf(JsonNode? node) => node!;
    static bool IsVoiceChannel(ChannelItem channel) => channel.IsVoice;
    static bool IsTextChannel(ChannelItem channel) => !channel.IsVoice;
    static Choice ChoiceFromChannel(ChannelItem channel) => new(channel.Id, channel.Name);

    /// <summary>
    /// Keeps only users who share audio without also sharing their screen, and only entries whose
    /// key parses as an int.
    /// </summary>
    static bool IsSharingAudioOnly(KeyValuePair<string, JsonNode?> pair) =>
        pair.Value is { } state && Json.Bool(state["sharingAudio"], false)
            && !Json.Bool(state["sharingScreen"], false) && int.TryParse(pair.Key, out _);

    static AudioDevice AudioDeviceFromName(string name) => new(name, name);
    static Choice ChoiceFromRole(JsonObject role) => new(Json.Int(role["id"], 0), Json.Str(role["name"], ""));
    static MentionChoice MentionFromRole(JsonObject role) =>
        new(Json.Int(role["id"], 0), Json.Str(role["name"], ""), "role");
    /// <summary>
    /// The with-expression sets CanMention on a copy of the role choice, and it is true only when
    /// the role id is in allowedRoles. A role with no id reads as 0.
    /// </summary>
    static MentionChoice MentionRoleChoice(JsonObject role, HashSet<int> allowedRoles) =>
        MentionFromRole(role) with { CanMention = allowedRoles.Contains(Json.Int(role["id"], 0)) };
    static int MessageId(MessageItem message) => message.Id;
    /// <summary>
    /// Takes the last item in the group's order, so the result depends on how the messages were
    /// ordered before grouping.
    /// </summary>
    static MessageItem LastOfGroup(IGrouping<int, MessageItem> group) => group.Last();
    static long MessageCreatedAt(MessageItem message) => Json.Long(message.Data["createdAt"], 0L);
    static JsonNode CloneMessageData(MessageItem message) => message.Data.DeepClone();
    static bool HasFile(JsonNode? node) => node?["file"] != null;
    static bool IsBlocked(KeyValuePair<string, JsonNode?> pair) => pair.Value is { } value && Json.Bool(value["blocked"], false);
    /// <summary>
    /// Here the node value itself is the flag, and a null or missing value reads as false.
    /// </summary>
    static bool IsEnabled(KeyValuePair<string, JsonNode?> pair) => Json.Bool(pair.Value, false);
    static Choice ChoiceFromMember(MemberItem member) => new(member.Id, member.Name);
    static bool IsChecked(KeyValuePair<string, CheckBox> item) => item.Value.IsChecked.GetValueOrDefault();
    static string CheckBoxKey(KeyValuePair<string, CheckBox> item) => item.Key;
    static (int Id, int Position) RolePosition(JsonNode role) => (Json.Int(role["id"], 0), Json.Int(role["position"], 0));
    static string EmojiGroup(EmojiEntry emoji) => emoji.DisplayGroup;
    /// <summary>
    /// The emoji name fills both of the first two arguments.
    /// </summary>
    static EmojiOption EmojiOptionFromNode(JsonNode emoji) =>
        new(Json.Str(emoji["name"], ""), Json.Str(emoji["name"], ""), true);
    static string NodeKey(KeyValuePair<string, JsonNode?> pair) => pair.Key;
    /// <summary>
    /// Joins the user id and the kind with no separator, so user 12 with kind "screen" gives
    /// "12screen".
    /// </summary>
    static string StreamKey(StreamItem stream) => stream.UserId.ToString() + stream.Kind;
    static string TextOf(JsonNode? node) => Json.Str(node, "");
    static int IntOf(JsonNode? node) => Json.Int(node, 0);
    static int PersonUserId(SocialPerson person) => person.UserId;
    static bool IsJoined(CommunityItem community) => community.IsMember;
    static bool IsOne(JsonNode? id) => Json.Int(id, 0) == 1;
    static int MemberGroupPosition(MemberItem member) => member.GroupPosition;
    static int MemberGroupId(MemberItem member) => member.Group.Id;
    static string MemberName(MemberItem member) => member.Name;
    static int MemberId(MemberItem member) => member.Id;
    static bool MemberOnline(MemberItem member) => member.Online;
    /// <summary>
    /// A non-numeric key maps to 0, and IsPositiveId can then drop it.
    /// </summary>
    static int UserIdFromKey(KeyValuePair<string, JsonNode?> user) => int.TryParse(user.Key, out int id) ? id : 0;
    static bool IsPositiveId(int id) => id > 0;
    static JsonNode IdNode(int id) => JsonValue.Create(id);
    static int PairKey(KeyValuePair<int, int> pair) => pair.Key;
    static int PairValue(KeyValuePair<int, int> pair) => pair.Value;
    static int EmojiKey(KeyValuePair<int, JsonNode> pair) => pair.Key;
    static string EmojiName(KeyValuePair<int, JsonNode> pair) => Json.Str(pair.Value["name"], "");
    /// <summary>
    /// A null channel compares null with "TEXT", which gives false. The match is case-sensitive.
    /// </summary>
    static bool IsTextChannelNode(JsonNode? channel) => (channel != null ? Json.Str(channel["type"], "") : null) == "TEXT";
    /// <summary>
    /// Keeps any child that is not a FrameworkElement or has no string Tag; only the tag
    /// "sound-preview" is excluded.
    /// </summary>
    static bool IsNotSoundPreview(DependencyObject child) => (child as FrameworkElement)?.Tag as string != "sound-preview";
    static int ChannelIdOf(JsonNode? notification) => notification != null ? Json.Int(notification["channelId"], 0) : 0;
    static double ColumnWidth(ColumnDefinition column) => column.ActualWidth;

    static Task OpenDataDirectoryAsync()
    {
        // Shell execution lets the OS open the folder with its default handler. Returning a
        // completed task lets the method serve where a Func<Task> is expected.
        Process.Start(new ProcessStartInfo(Cydario.Core.Settings.DataDirectory) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    static Task OpenThirdPartyNoticesAsync()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md");
        // When the notices file is not next to the executable, this looks five directories up. If
        // neither path exists, nothing opens.
        if (!File.Exists(path))
            path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../THIRD_PARTY_NOTICES.md"));
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    Func<Task> PreviewAttachmentAction(AttachmentItem attachment) => () => PreviewAttachmentAsync(attachment);

    /// <summary>
    /// The notification is marked read first. After the await, the action stops unless the window
    /// still holds the same connection and the same settings form generation. This way a reconnect
    /// or a reopened form during the call never closes settings or jumps to a message.
    /// </summary>
    Func<Task> OpenNotificationAction(JsonNode item, ServerConnection connection, int generation) => async () =>
    {
        await connection.MutateAsync("notifications.read", new { ids = new[] { Json.Int(item["id"], 0) } });
        if (!ReferenceEquals(_server, connection) || generation != _settingsFormGeneration) return;
        CloseSettings_Click(this, new RoutedEventArgs());
        await JumpToMessageAsync(Json.Int(item["channelId"], 0), Json.Int(item["messageId"], 0));
    };


    static void ConnectColorPicker(TextBox input, SaturationPalette palette, Slider hue)
    {
        // All three handlers share this flag. Setting hue.Value raises ValueChanged, and setting
        // input.Text raises TextChanged, so without the flag each update would write back to the
        // control that started it.
        bool syncing = false;

        void SyncFromInput()
        {
            // Only a complete "#RRGGBB" value is applied, so partial text typed along the way is
            // ignored.
            if (syncing || !System.Text.RegularExpressions.Regex.IsMatch(input.Text, "^#[0-9a-fA-F]{6}$")) return;
            Color color = (Color)ColorConverter.ConvertFromString(input.Text);
            syncing = true;
            palette.SetColor(color);
            hue.Value = palette.Hue;
            syncing = false;
        }

        void SyncToInput()
        {
            if (syncing) return;
            syncing = true;
            // Color.ToString gives "#AARRGGBB", and removing two characters at index 1 drops the
            // alpha: "#FF12AB34" becomes "#12AB34".
            input.Text = palette.Color.ToString().Remove(1, 2);
            syncing = false;
        }

        hue.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            palette.Hue = hue.Value;
            // Changing the hue alone does not redraw the palette, so the redraw is requested here
            // before the text is updated.
            palette.InvalidateVisual();
            SyncToInput();
        };
        input.TextChanged += (_, _) => SyncFromInput();
    }

    static void ConnectColorSwatch(Button swatch, TextBox input, string hex)
    {
        void UpdateBorder()
        {
            // The swatch is highlighted when the box holds its hex, compared case-insensitively.
            // The thickness stays 2 in both cases, so only the brush changes and the swatch keeps
            // its size.
            swatch.BorderBrush = input.Text.Equals(hex, StringComparison.OrdinalIgnoreCase)
                ? UiKit.Brush("#D0B0DF")
                : Brushes.Transparent;
            swatch.BorderThickness = new Thickness(2);
        }

        // Setting the text raises TextChanged, which updates every swatch bound to this box and
        // any color picker connected to it.
        swatch.Click += (_, _) => input.Text = hex;
        input.TextChanged += (_, _) => UpdateBorder();
    }

}
