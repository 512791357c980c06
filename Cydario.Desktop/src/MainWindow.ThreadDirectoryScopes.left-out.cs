// Left out of the build (see the README): MainWindow members from MainWindow.ThreadDirectoryScopes.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class RelationshipMenuScope
    {
        /// <summary>
        /// async void lets these be attached directly as handlers; the awaited outcome is not
        /// passed back to whoever triggered them.
        /// </summary>
        internal async void Accept()
        {
            await Run("accept");
        }

        internal async void Decline()
        {
            await Run("decline");
        }

        internal async void Cancel()
        {
            await Run("cancel");
        }

        internal async void Unblock()
        {
            await Run("unblock");
        }

        internal async void Request()
        {
            await Run("request");
        }

        /// <summary>
        /// The ??= stores the method group in blockAction on first use, so later calls hand the same
        /// delegate instance to ConfirmUserBlock; relation == "friend" is passed as a plain bool.
        /// </summary>
        internal void Block()
        {
            if (IsCurrent())
                owner.ConfirmUserBlock(id, relation == "friend", blockAction ??= BlockIfStillCurrentAsync);
        }

        /// <summary>
        /// The check runs when the confirmation callback fires, not when it was set up, so
        /// Apply("block") happens only if IsStillCurrent() still holds then; otherwise a completed task lets the
        /// caller await without branching.
        /// </summary>
        internal Task BlockIfStillCurrentAsync() => IsStillCurrent() ? Apply("block") : Task.CompletedTask;
    }
    /// <summary>
    /// Pairs an action string with a row so the pair can be run later through RunAsync, which
    /// forwards the action to the row's Apply.
    /// </summary>
    private sealed class RelationshipAction
    {
        public string Action;
        public RelationshipMenuScope Row;

        internal Task RunAsync() => Row.Apply(Action);
    }
}
