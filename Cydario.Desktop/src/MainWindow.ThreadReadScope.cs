/*
 * Declares private types nested in the main window. ThreadReadScope is the mutable state of one
 * open reply thread: its delegates, controls, flags and counters. Three immutable records carry a
 * saved scroll position, a page of thread messages with its cursor, and the data behind a tray
 * notification.
 */
using Cydario.Core;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Size = System.Windows.Size;
using Windows = System.Windows;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pairs a scroll viewer with a message id and two positions, Top and Offset. As a sealed
    /// record it cannot be changed after creation and compares by value.
    /// </summary>
    private sealed record ThreadViewport(
        ScrollViewer Scroll,
        int MessageId,
        double Top,
        double Offset);

    /// <summary>
    /// Holds one page of messages with the JSON cursor for further paging and a flag saying whether
    /// newer messages exist.
    /// </summary>
    private sealed record ThreadJumpPage(
        IReadOnlyList<MessageItem> Messages,
        JsonNode Cursor,
        bool HasNewer);

    /// <summary>
    /// The members marked required must all be set in the object initializer, or the code does not
    /// compile. Every other field starts at its default.
    /// </summary>
    private sealed class ThreadReadScope
    {
        public required Func<bool> Current;
        public required Func<bool> OwnSurface;
        public required Func<string, JsonNode, Task<JsonNode>> Query;
        public required StackPanel Panel;
        public required int Root;
        public required int Channel;
        public required int Generation;
        /// <summary>
        /// Starts at -1, unlike the other counters, which start at zero.
        /// </summary>
        public int ObservedThreadRevision = -1;
        public int ParentChannel;
        public bool Private;
        public int? Target;
        public bool Resolving;
        public bool Retired;
        public string ThreadAccessFingerprint = "";
        public bool Loading;
        public bool ReadDenied;
        public string Mode = "";
        public string Error = "";
        public bool ControlsLoading;
        public bool ControlsReady;
        public bool RootDeleted;
        public long Version;
        public long ThreadAccessEventVersion;
        public TextBlock Status;
        public TextBlock TypingStatus;
        public TextBlock SlowModeHint;
        /// <summary>
        /// Being readonly, the dictionary reference never changes, but its entries can still be
        /// added and removed.
        /// </summary>
        public readonly Dictionary<int, DateTime> TypingUsers = [];
        public Action<ContextMenu> PopulateManagement;
        public Action<IEnumerable<string>> StageAttachments;
        public Func<Task> ChooseAttachments;
        public TextBlock AccessNotice;
        public TextBlock ReplyPrompt;
        public FrameworkElement ParentPreview;
        public ItemsControl MessageList;
        public bool MediaLayoutQueued;
        public long ViewportIntent;
        /// <summary>
        /// Each scope creates its own draft, so reply text is never shared between scopes.
        /// </summary>
        public ComposerDraft ReplyDraft = new();
        public Button Older;
        public Button Latest;
        public Button Retry;
        public Button ComposerActions;
        public Button ComposerEmoji;
        public Func<Task> RetryRead;
        public Func<ServerConnection, Task> Reconnect;
        public Func<Func<bool>, Task> EnsureControls;
        public StackPanel ReplyBar;
        public TextBlock ReplyLabel;
        public Button ReplyCancel;
        public CheckBox ReplyMention;
        public TextBox ReplyEditor;
        public bool UpdatingReply;
        public bool ReplySending;
        public bool HasLocalReplyDraft;
        public object ControlsOwner;
        public Func<bool> ControlsCurrent;
    }
    /// <summary>
    /// Open has the same shape as the scope's EnsureControls: it takes a Func&lt;bool&gt; and
    /// returns a Task.
    /// </summary>
    private sealed record TrayNotification(
        SurfaceContext Session,
        long Account,
        string Server,
        Func<Func<bool>, Task> Open);
}
