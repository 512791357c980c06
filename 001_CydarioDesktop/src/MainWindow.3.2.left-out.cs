// Left out of the build (see the README): copies of MainWindow members from MainWindow.3.2.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Control;
using Cydario.Control.Windows;
using Cydario.Core;
using static Cydario.Core.Localization;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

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
}
