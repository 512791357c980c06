using System.Text.Json.Nodes;
using Cydario.Core;
using Xunit;

namespace Cydario.Tests;

public class CoreMessageTests
{
    [Fact]
    public void ComposesAndRendersMarkupWithMentionsAndSpoilers()
    {
        var html = MessageMarkup.Compose("hi @Bob **bold** ||secret||", [new ComposerMention(3, 4, 5, "@Bob")]);
        Assert.Contains("<span data-type=\"mention\" data-user-id=\"5\" class=\"mention\">@Bob</span>", html);
        Assert.Contains("<strong>bold</strong>", html);
        Assert.True(SpoilerMarkup.Contains(html));
        Assert.DoesNotContain("secret", SpoilerMarkup.Redact(html, "[spoiler]"));
        Assert.True(MessageNotifications.HasMention(html, 5));
        Assert.False(MessageNotifications.HasMention(html, 6));

        var (text, mentions) = MessageMarkup.ToComposer(html, _ => null, "unknown");
        Assert.Equal("hi @Bob **bold** ||secret||", text);
        Assert.Equal(new ComposerMention(3, 4, 5, "@Bob"), Assert.Single(mentions));
    }

    [Fact]
    public void QuoteFollowedByParagraphStaysApartWhenRecomposed()
    {
        var html = MessageMarkup.Compose("> quoted\n\nafter", structured: true);
        var (text, _) = MessageMarkup.ToComposer(html, _ => null, "unknown");
        Assert.Equal(html, MessageMarkup.Compose(text, structured: true));
    }

    [Fact]
    public void StaleOrOverlappingMentionRangesStayPlainText()
    {
        Assert.DoesNotContain("data-user-id", MessageMarkup.Compose("hi @Bob", [new ComposerMention(3, 4, 5, "@Rob")]));
        var html = MessageMarkup.Compose("hi @Bob", [new ComposerMention(3, 4, 5, "@Bob"), new ComposerMention(0, 5, 6, "hi @B")]);
        Assert.Contains("data-user-id=\"5\"", html);
        Assert.DoesNotContain("data-user-id=\"6\"", html);
        Assert.DoesNotContain("data-spoiler", MessageMarkup.Compose("a ||b"));
        Assert.DoesNotContain("data-spoiler", SpoilerMarkup.Normalize("<code>||x||</code>"));
    }

    [Fact]
    public void KeepsMentionsThroughComposerEdits()
    {
        var mention = new ComposerMention(3, 4, 5, "@Bob");
        Assert.Equal(mention with { Start = 8 }, Assert.Single(ComposerMention.AfterEdit("hi @Bob!", "hey you @Bob!", [mention])));
        Assert.Equal([mention], ComposerMention.AfterEdit("hi @Bob", "hi @Bob and more", [mention]));
        Assert.Empty(ComposerMention.AfterEdit("hi @Bob", "hi @Rob", [mention]));
    }

    [Fact]
    public void CountsRepeatedNoticesAndResolvesTrayState()
    {
        var notices = new TransientNotices();
        notices.Add("saved", 0, NoticeKind.Success);
        notices.Add("saved", 10, NoticeKind.Success);
        notices.Add("saved", 20, NoticeKind.Error);
        Assert.Equal([2, 1], notices.Items.Select(item => item.Count));
        for (var i = 0; i < 5; i++) notices.Add("n" + i, 30);
        Assert.Equal("n0", notices.Items[0].Message);
        Assert.True(notices.Expire(30 + TransientNotices.LifetimeMilliseconds));
        Assert.Empty(notices.Items);

        Assert.Equal(TrayPresenceKind.Deafened, TrayPresence.Resolve(true, false, true, true, false).Kind);
        Assert.Equal(TrayPresenceKind.Speaking, TrayPresence.Resolve(true, false, false, true, true).Kind);
        Assert.Equal(TrayPresenceKind.Unread, TrayPresence.Resolve(false, true, false, true, true).Kind);
        Assert.False(TrayPresence.Resolve(false, true, true, true, false).Muted);
    }

    [Fact]
    public void BuildsAndParsesLinks()
    {
        const string server = "https://chat.example:8443/some/path";
        var message = new Uri(MessageLink.Create(server, 12, 34));
        Assert.Equal("https://chat.example:8443/?channel=12&message=34", message.AbsoluteUri);
        Assert.True(MessageLink.TryParse(message, out var channel, out var id) && (channel, id) == (12, 34));
        Assert.True(MessageLink.TryParseChannel(new Uri(MessageLink.CreateChannel(server, 7)), out channel) && channel == 7);
        Assert.True(InviteLink.TryParse(new Uri(InviteLink.Create(server, "abc_12")), out var code) && code == "abc_12");
        Assert.True(InviteLink.TryParseFriend(new Uri(InviteLink.Create(server, "Fr-1234", true)), out code) && code == "Fr-1234");
        Assert.True(EventLink.TryParse(new Uri(EventLink.Create(server, 42)), out var eventId) && eventId == 42);
        Assert.True(VoiceLink.TryParse(new Uri(VoiceLink.Create(server, 9)), out channel) && channel == 9);

        Assert.True(NativeLinkIntent.TryParse(NativeLinkIntent.Create(message), out var intent));
        Assert.Equal((12, 34, false), (intent.ChannelId, intent.MessageId, intent.IsInvite));
        Assert.True(intent.MatchesServer("https://chat.example:8443"));
        Assert.False(intent.MatchesServer("https://chat.example"));
        Assert.True(NativeLinkIntent.TryParse(NativeLinkIntent.Create(new Uri(InviteLink.Create(server, "abcd"))), out intent) && intent.IsInvite && intent.Code == "abcd");
        Assert.True(NativeLinkIntent.TryParse(NativeLinkIntent.Create(new Uri(EventLink.Create(server, 5))), out intent) && intent.EventId == 5);
        Assert.True(NativeLinkIntent.TryParse(NativeLinkIntent.Create(new Uri(VoiceLink.Create(server, 3))), out intent) && intent.ChannelId == 3 && intent.MessageId == 0);
        Assert.True(NativeEventIntent.TryParse(NativeEventIntent.Create(8), out eventId) && eventId == 8);
    }

    [Fact]
    public void RejectsLinksThatAreNotCanonical()
    {
        Assert.False(MessageLink.TryParse(new Uri("https://chat.example/?channel=1&channel=2"), out _, out _));
        Assert.False(EventLink.TryParse(new Uri("https://chat.example/?event=042"), out _));
        Assert.False(VoiceLink.TryParse(new Uri("https://chat.example/?voice=1&invite=x"), out _));
        Assert.False(InviteLink.TryParseFriend(new Uri("https://chat.example/?friendInvite=a!"), out _));
        Assert.False(NativeLinkIntent.TryParse("cydario://link/?url=" + Uri.EscapeDataString("http://chat.example/?voice=1"), out _));
        Assert.False(NativeLinkIntent.TryParse("cydario://link/?url=https://chat.example/?voice=1", out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => MessageLink.Create("https://chat.example", 0, 1));
    }

    [Fact]
    public void WebLinksBelongToTheDefaultServer()
    {
        // The default server is the API host; links copied from the web origin open in it too.
        Assert.True(MessageLink.MatchesServer(Settings.DefaultServer, new Uri(ServiceEndpoints.Legacy + "/?channel=1&message=2")));
        Assert.True(MessageLink.MatchesServer(Settings.DefaultServer, new Uri(ServiceEndpoints.Api + "/?channel=1")));
        Assert.False(MessageLink.MatchesServer(Settings.DefaultServer, new Uri("https://other.example/?channel=1")));
        Assert.Equal(ServiceEndpoints.Api, ServiceEndpoints.MigrateServer(ServiceEndpoints.Legacy + "/"));
    }

    [Fact]
    public void AppliesNotificationModesAndMutes()
    {
        var settings = new Settings { Server = "https://chat.example" };
        Assert.Equal(MessageNotificationMode.All, MessageNotifications.Resolve(settings, 1, 2, 3));
        settings.NotificationOverrides[MessageNotifications.Key(settings, 1, 2, false)] = MessageNotificationMode.Mentions;
        Assert.Equal(MessageNotificationMode.Mentions, MessageNotifications.Resolve(settings, 1, 2, 3));
        settings.MutedChannels.Add(3);
        Assert.Equal(MessageNotificationMode.None, MessageNotifications.Resolve(settings, 1, 2, 3));
        settings.NotificationOverrides[MessageNotifications.Key(settings, 1, 3, true)] = MessageNotificationMode.All;
        Assert.Equal(MessageNotificationMode.All, MessageNotifications.Resolve(settings, 1, 2, 3));
        settings.NotificationOverrides[MessageNotifications.Key(settings, 1, 3, true)] = (MessageNotificationMode)99;
        Assert.Equal(MessageNotificationMode.None, MessageNotifications.Resolve(settings, 1, 2, 3));

        Assert.False(MessageNotifications.Includes(MessageNotificationMode.Mentions, false, false));
        Assert.True(MessageNotifications.Includes(MessageNotificationMode.Mentions, false, true));
        Assert.False(MessageNotifications.Includes(MessageNotificationMode.None, true, true));
        Assert.False(MessageNotifications.AllowsMentionSource(4, new GroupMentionSuppression(Everyone: true)));

        var mutes = new JsonObject { ["channel:3"] = 100L, ["community:2"] = null };
        Assert.True(NotificationMutes.Muted(mutes, 3, 0, 99));
        Assert.False(NotificationMutes.Muted(mutes, 3, 0, 100));
        Assert.True(NotificationMutes.Muted(mutes, 4, 2, 100));
        Assert.Equal(100, NotificationMutes.NextExpiry(mutes, 50));
        Assert.True(NotificationMutes.AllowsNotification(true, mentioned: true));
    }

    [Fact]
    public void CachesPagesPerAccountAndReusesSendAttempts()
    {
        var pages = new MessagePageCache(capacity: 2);
        pages.SetAccount("https://chat.example", 1);
        pages.Put(1, new JsonObject { ["items"] = "a" });
        pages.Put(2, new JsonObject { ["items"] = "b" });
        var first = pages.Get(1)!;
        first["items"] = "changed";
        Assert.Equal("a", Json.Str(pages.Get(1)?["items"]));
        pages.Put(3, new JsonObject { ["items"] = "c" });
        Assert.Null(pages.Get(2));
        pages.SetAccount("https://chat.example/", 1);
        Assert.NotNull(pages.Get(1));
        pages.SetAccount("https://chat.example", 2);
        Assert.Null(pages.Get(1));

        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var attempts = new MessageSendAttempts(directory);
            attempts.SetAccount("https://chat.example", 1);
            var id = attempts.Identify(5, new JsonObject { ["content"] = "hi" });
            Assert.Equal(id, attempts.Identify(5, new JsonObject { ["content"] = "hi", ["clientMessageId"] = "x" }));
            var restarted = new MessageSendAttempts(directory);
            restarted.SetAccount("https://chat.example", 1);
            Assert.Equal(id, restarted.Identify(5, new JsonObject { ["content"] = "hi" }));
            Assert.NotEqual(id, restarted.Identify(5, new JsonObject { ["content"] = "other" }));
            restarted.Complete(5, restarted.Identify(5, new JsonObject { ["content"] = "other" }));
            Assert.NotEqual(id, restarted.Identify(5, new JsonObject { ["content"] = "hi" }));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void ConvertsScheduledEventTimes()
    {
        var value = ScheduledEventTime.Parse("2024-07-01 20:30", "Asia/Shanghai");
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 12, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), value);
        Assert.Equal("2024-07-01 14:30", ScheduledEventTime.Format(value, "Europe/Berlin"));
        Assert.Throws<ArgumentException>(() => ScheduledEventTime.Parse("2024-03-31 02:30", "Europe/Berlin"));
        Assert.Throws<ArgumentException>(() => ScheduledEventTime.Parse("2024-10-27 02:30", "Europe/Berlin"));
        Assert.Throws<ArgumentException>(() => ScheduledEventTime.Parse("2024-7-1 20:30", "UTC"));
        Assert.Throws<ArgumentException>(() => ScheduledEventTime.Zone("Mars/Olympus"));
    }

    [Fact]
    public void DraftsReadsAndVotesInPolls()
    {
        var draft = PollDraft.Create(" Lunch? ", [new(" Yes "), new("No", "👎")], false, 60);
        Assert.Equal("Lunch?", Json.Str(draft["question"]));
        Assert.Equal("Yes", Json.Str(draft["options"]?[0]?["text"]));
        Assert.Throws<ArgumentException>(() => PollDraft.Create("Q", [new("A"), new("A ")], false, 60));
        Assert.Throws<ArgumentException>(() => PollDraft.Create("Q", [new("A"), new("B")], false, 61));

        var state = JsonNode.Parse("""{"question":"Lunch?","options":[{"id":1,"text":"Yes","votes":3},{"id":2,"text":"No","votes":1}],"expiresAt":1000,"totalVoters":4,"revision":1,"selectedOptionIds":[2,7],"canVote":true}""")!;
        var poll = PollView.Read(state);
        Assert.Equal(75, poll.Percentage(poll.Options[0]));
        Assert.Equal([2], poll.SelectedOptionIds);
        Assert.Equal([1], poll.ValidateSelection([1, 1], 999));
        Assert.Throws<ArgumentException>(() => poll.ValidateSelection([1, 2], 999));
        Assert.Throws<InvalidOperationException>(() => poll.ValidateSelection([1], 1000));
        state["options"]![1]!["id"] = 1;
        Assert.Throws<InvalidOperationException>(() => PollView.Read(state));
    }
}
