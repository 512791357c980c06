// Left out of the build (see the README): copies of MainWindow members from MainWindow.ComposerDrafts.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    void InitializeMentions()
    {
        TextCompositionManager.AddPreviewTextInputStartHandler(Composer, (_, _) => { _composingText = true; CloseMentionSuggestions(); });
        TextCompositionManager.AddPreviewTextInputHandler(Composer, (_, _) => _composingText = false);
        Composer.LostKeyboardFocus += (_, _) => { _composingText = false; CloseMentionSuggestions(); };
        Composer.SelectionChanged += (_, _) => RefreshMentionSuggestions();
    }

    void TrackComposerMentions()
    {
        // While a draft is being restored, the text jump is not treated as an edit that shifts
        // mentions.
        if (!_switchingChannel) _composerMentions = ComposerMention.AfterEdit(_mentionPreviousText, Composer.Text, _composerMentions);
        _mentionPreviousText = Composer.Text;
        RefreshMentionSuggestions();
    }

    void CloseMentionSuggestions()
    {
        if (_mentionPopup is not null) _mentionPopup.IsOpen = false;
    }

    void RefreshMentionSuggestions()
    {
        if (_switchingChannel || _choosingMention || _composingText || !Composer.IsKeyboardFocusWithin || Composer.SelectionLength > 0)
        {
            CloseMentionSuggestions();
            return;
        }
        var beforeCaret = Composer.Text[..Composer.CaretIndex];
        // An @ at the start or after whitespace, followed by up to 40 characters with no @ or line
        // break, up to the caret. Typing "hi @an" gives query "an" with the @ at index 3.
        var match = Regex.Match(beforeCaret, @"(?:^|\s)@([^@\r\n]{0,40})$", RegexOptions.CultureInvariant);
        if (!match.Success) { CloseMentionSuggestions(); return; }
        var query = match.Groups[1].Value;
        // The index of the @ itself, which ChooseMention later replaces from.
        _mentionStart = match.Groups[1].Index - 1;
        // An @ that already begins a recorded mention is not suggested again.
        if (_composerMentions.Any(mention => mention.Start == _mentionStart)) { CloseMentionSuggestions(); return; }
        // This reload is not awaited. The current list is used now and new results appear on a
        // later refresh.
        if (_groupMentionChannel != _channelId || Environment.TickCount64 - _groupMentionLoadedAt > 10000) _ = LoadGroupMentionChoicesAsync();
        var groupChoices = _groupMentionChannel == _channelId ? _groupMentionChoices : [];
        // Names that start with the query come before names that merely contain it, then
        // alphabetical order, with at most 8 shown.
        var matches = _vm.Members.Select(member => new MentionChoice(member.Id, member.Name, "user")).Concat(groupChoices).Where(member => member.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase)).OrderBy(member => !member.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase)).ThenBy(member => member.Name).Take(8).ToArray();
        if (matches.Length == 0) { CloseMentionSuggestions(); return; }
        // The popup and list are built once and reused after that.
        if (_mentionPopup is null)
        {
            _mentionChoices = new() { MinWidth = 240, MaxHeight = 250, DisplayMemberPath = nameof(MentionChoice.DisplayName), Focusable = false };
            _mentionChoices.PreviewMouseLeftButtonDown += (_, args) =>
            {
                // Choosing happens on mouse down and the event is handled there, so the composer
                // keeps keyboard focus and the popup is not closed by focus loss first.
                if (ItemsControl.ContainerFromElement(_mentionChoices, args.OriginalSource as DependencyObject) is ListBoxItem { DataContext: MentionChoice member })
                {
                    args.Handled = true;
                    ChooseMention(member);
                }
            };
            _mentionPopup = new() { PlacementTarget = Composer, Placement = PlacementMode.Top, StaysOpen = true, Child = new Border { Background = (Brush)FindResource("SurfaceBrush"), Padding = new Thickness(6), CornerRadius = new CornerRadius(8), Child = _mentionChoices } };
        }
        var previous = _mentionChoices!.SelectedItem as MentionChoice;
        _mentionChoices.ItemsSource = matches;
        // The highlight stays on the same (Id, Kind) choice when the list changes. If it is gone,
        // FindIndex gives -1 and the first row is chosen.
        _mentionChoices.SelectedIndex = Math.Max(0, Array.FindIndex(matches, item => previous is not null && item.Id == previous.Id && item.Kind == previous.Kind));
        _mentionPopup.IsOpen = true;
    }

    async Task LoadGroupMentionChoicesAsync()
    {
        var channel = _channelId;
        // Choices are cached per channel for 10 seconds. The channel and timestamp are set before
        // the first await, so calls that overlap the load return here instead of querying again.
        if (channel <= 0 || _groupMentionChannel == channel && Environment.TickCount64 - _groupMentionLoadedAt < 10000) return;
        _groupMentionChannel = channel;
        // Choices are cleared at once so suggestions never show the previous channel's groups
        // while loading.
        _groupMentionChoices = [];
        _groupMentionLoadedAt = Environment.TickCount64;
        var loaded = new List<MentionChoice>();
        try
        {
            var response = await _server!.QueryAsync("members.list", new { channelId = channel, page = 1, pageSize = 500 }, CancellationToken.None);
            loaded.AddRange(Json.Arr(Json.Obj(response?["data"])?["data"]).Select(item => new { id = Json.Int(item?["id"]), name = Json.Str(item?["name"], Json.Str(item?["nick"])) }).Where(item => item.id > 0 && item.name.Length > 0).Select(item => new MentionChoice(item.id, item.name, "user")));
        }
        catch (Exception error) when (ServerConnection.IsCancellation(error)) { return; }
        catch (Exception error) { Log(error, channel); }
        // Roles load even if the member query failed. A non-cancellation failure is logged and the
        // other list is kept.
        try
        {
            var response = await _server!.QueryAsync("communities.roles.list", new { channelId = channel }, CancellationToken.None);
            loaded.AddRange(Json.Arr(Json.Obj(response?["data"])?["roles"]).Where(item => Json.Bool(item?["mentionable"])).Select(item => new { id = Json.Int(item?["id"]), name = Json.Str(item?["name"], Json.Str(item?["label"])), position = Json.Int(item?["position"]) }).Where(item => item.id > 0 && item.name.Length > 0).OrderByDescending(item => item.position).Select(item => new MentionChoice(item.id, item.name, "role")));
        }
        catch (Exception error) when (ServerConnection.IsCancellation(error)) { return; }
        catch (Exception error) { Log(error, channel); }
        // The result is dropped if the channel changed during the awaits. Duplicates by (Kind, Id)
        // are removed, keeping members first and then roles from highest position down.
        if (channel == _channelId) _groupMentionChoices = loaded.DistinctBy(item => (item.Kind, item.Id)).ToArray();
    }
}
