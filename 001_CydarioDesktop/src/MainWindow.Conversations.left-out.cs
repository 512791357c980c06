// Left out of the build (see the README): MainWindow members from MainWindow.Conversations.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Text.Json.Nodes;
using System.Windows;
using Cydario.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
#pragma warning disable CS0219, CS8073

namespace Cydario.Desktop;

public partial class MainWindow
{
    (Action ReloadThread, Action ShowDiscussions) ThreadScopeActions(ThreadReadScope scope)
    {
        // Both actions are async lambdas wrapped in `Safe`. They check the scope only when they
        // fire, so an action from a scope that is no longer current does nothing.
        Action reloadThread = async () => await Safe(() => scope.Current() ? LoadThreadAsync(false, null, null, null, null) : Task.CompletedTask);
        Action showDiscussions = async () => await Safe(() => scope.Current() ? ShowPrivateDiscussionsAsync(scope.Channel) : Task.CompletedTask);
        return (reloadThread, showDiscussions);
    }


    (RoutedEventHandler OpenActions, RoutedEventHandler InsertEmoji) ThreadReplyActionHandlers(WpfButton actions, ThreadReadScope scope, WpfTextBox draft)
    {
        // This check runs before the picker opens and is also passed into it. A draft that becomes
        // read-only, or a send that starts while the picker is open, therefore blocks the insert.
        bool ThreadReplyContextCurrent() => scope.Current() && _threadReplyAllowed && !draft.IsReadOnly && !scope.ReplySending;
        RoutedEventHandler openActions = (_, _) => OpenThreadComposerActions(actions, scope);
        RoutedEventHandler insertEmoji = (_, _) =>
        {
            if (ThreadReplyContextCurrent())
                ShowEmojiPicker(null, null, draft, _threadReplySend, ThreadReplyContextCurrent);
        };
        return (openActions, insertEmoji);
    }
}
