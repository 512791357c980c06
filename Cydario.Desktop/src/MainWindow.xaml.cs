/*
 * Holds the state that the main chat window's members share across its partial class: account,
 * channel and voice identifiers, per-feature caches and pending-request sets, single-holder async
 * gates, dispatcher timers and weak side tables attached to UI objects; the controls that code
 * reaches by name come from MainWindow.xaml. Four user32 imports give global key state,
 * system-wide hotkey registration and removal, icon-handle release and virtual-key mapping, with
 * constants for the hotkey's modifier flags and key. Readonly fields declared without an
 * initializer can be assigned only in a constructor of this class and otherwise stay at their
 * default. The WPF controls and the
 * ObservableCollection fields belong to the window's dispatcher thread, since WPF objects may only
 * be touched from the thread that created them.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using Cydario.RemoteControl.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using DataFormats = System.Windows.DataFormats;
using Window = System.Windows.Window;
using Path = System.IO.Path;
using HtmlAgilityPack;
using Key = System.Windows.Input.Key;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Identifier passed to RegisterHotKey and UnregisterHotKey; the window handle and id given to
    /// UnregisterHotKey must match those used to register, or nothing is removed. Application
    /// hotkey ids must lie between 0x0000 and 0xBFFF, and this value is inside that range.
    /// </summary>
    private const int ReclaimHotkeyId = 5103;
    /// <summary>
    /// Modifier flags for RegisterHotKey, combined with bitwise OR. MOD_NOREPEAT stops Windows from
    /// sending repeated hotkey notifications while the combination stays held. For example,
    /// Ctrl+Shift without repeat is 0x0002 | 0x0004 | 0x4000 = 0x4006.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    /// <summary>
    /// Windows virtual-key code for F12, the kind of key argument RegisterHotKey takes alongside
    /// the modifier mask.
    /// </summary>
    private const uint VK_F12 = 0x7B;
    /// <summary>
    /// A single ControlCapability value built with bitwise OR from pointer movement, mouse buttons,
    /// wheel and keyboard.
    /// </summary>
    private const ControlCapability RemoteCaps =
        ControlCapability.Mouse | ControlCapability.Keyboard;

    /// <summary>
    /// Reads a key's state at the moment of the call rather than from the window's message queue,
    /// so it works even when this window lacks focus. The most significant bit of the returned
    /// short is set while the key is down, which makes the value negative: 0x8000 read as a short
    /// is -32768.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Registers a system-wide key combination for a window, after which Windows posts WM_HOTKEY
    /// carrying the id to that window. It returns false when the combination is already taken, and
    /// because SetLastError is true the reason can then be read through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    /// <summary>
    /// Removes a hotkey registration. It returns false, with an error code readable through
    /// Marshal.GetLastWin32Error, when no registration matches the given window and id.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    private readonly MainModel _vm = new();
    private readonly Settings _settings;
    private ServerConnection? _server;
    private VoiceSession? _voice;
    private JsonNode? _bootstrap;
    /// <summary>
    /// Keyed by int id. Assigning through the indexer replaces an existing entry, while Add with an
    /// existing key throws ArgumentException.
    /// </summary>
    private readonly Dictionary<int, JsonNode> _users = new();
    private readonly Dictionary<int, JsonObject> _voiceUsers = new();
    private readonly Dictionary<int, int> _unread = new();
    private readonly List<JsonNode> _allChannels = new();
    private readonly List<string> _attachmentPaths = new();
    private string? _token;
    private int _ownId, _communityId, _channelId;
    private int _loadGeneration;
    private bool _connecting;
    private bool _reconnecting;
    private bool _exit;
    private bool _closeReady;
    private bool _loadingChannels;
    private bool _sending, _muted, _deafened, _qaMode, _joiningVoice;
    private ChannelItem? _desiredVoiceChannel;
    private bool _recoveringVoice;
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds it at a time and other callers
    /// of WaitAsync queue until Release. A Release without a matching successful wait pushes the
    /// count past its maximum and throws SemaphoreFullException, so every release has to follow an
    /// acquire.
    /// </summary>
    private readonly SemaphoreSlim _voiceLifecycle = new(1, 1);
    private int? _replyId;
    private JsonNode? _olderCursor;
    /// <summary>
    /// Both times start at DateTime.MinValue. The gap between the current time and _lastTypingSent
    /// therefore spans many centuries on first use, so any elapsed-time check passes at once, and
    /// _typingExpires already counts as past.
    /// </summary>
    private DateTime _lastTypingSent = DateTime.MinValue;
    private DateTime _typingExpires = DateTime.MinValue;
    private readonly Dictionary<int, DateTime> _typingUsers = new();
    private Func<bool>? _typingCurrent;
    /// <summary>
    /// Readonly with no initializer, so it is assigned only in a constructor. A DispatcherTimer
    /// raises Tick on the dispatcher thread it belongs to, so tick handlers can touch controls
    /// directly, and a tick waits while that thread is busy.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// A Windows Forms NotifyIcon owns a native notification-area icon, which goes away when
    /// Visible is set to false or the object is disposed.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _tray;
    private int _watchUser;
    private string? _watchKind;
    /// <summary>
    /// Watched frames are painted through PaintFrame on the window's dispatcher; the presenter is
    /// made on first use, since a field initializer cannot reach the window.
    /// </summary>
    private DispatcherVideoPresenter? _videoFramePresenter;
    private DispatcherVideoPresenter _videoFrames => _videoFramePresenter ??= new(Dispatcher, PaintFrame);
    private FixedSurface _popout;
    private System.Windows.Controls.Image _popoutImage;
    private long _structureRefreshRequest;
    private bool _selectingExplicitDestination;
    private Func<HttpClient>? _uploadHttpClientFactory;
    private bool _inspectionActive;
    private ManagementApi? _activeInspectionApi;
    private SurfaceContext? _inspectionScope;
    /// <summary>
    /// Uses the same one-holder pattern as _voiceLifecycle. Awaiting WaitAsync frees the dispatcher
    /// thread while waiting, whereas a blocking Wait on that thread would freeze the window until
    /// another holder releases.
    /// </summary>
    private readonly SemaphoreSlim _inspectionGate = new(1, 1);
    /// <summary>
    /// A null delegate field has to be checked, for example with ?.Invoke(), because calling it
    /// directly throws NullReferenceException.
    /// </summary>
    private System.Action? _refreshManagementAccess;
    private System.Action? _closeMedia;
    private int _mediaSourceChannel;
    private Popup? _memberCard;
    private FrameworkElement? _memberCardAnchor;
    private int _memberCardUserId;
    private System.Action<string>? _memberVoiceClipboardWriter;
    private MemberVoiceApi? _memberVoiceApi;
    private System.Action? _refreshMemberVolumes;
    /// <summary>
    /// Two-level map in which the outer int key selects an inner map from int to int. Each inner
    /// map is its own object, so an outer key has no inner entries until a map is stored under it.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, int>> _mentionReadStates = [];
    /// <summary>
    /// HashSet.Add returns false for an id that is already present, so one call both tests for the
    /// id and records it.
    /// </summary>
    private readonly HashSet<int> _seenReadDeltaMessages = [];
    private bool _serverMentionDeltas;
    private readonly Dictionary<int, Func<bool>> _messagePinPending = [];
    /// <summary>
    /// ConditionalWeakTable matches keys by reference identity and does not keep them alive. Once a
    /// MessageItem is otherwise unreachable, its entry disappears with it, and two distinct
    /// MessageItem objects with equal contents still get separate entries.
    /// </summary>
    private readonly ConditionalWeakTable<MessageItem, object> _autoRefreshedAttachments = [];
    /// <summary>
    /// Unlike the weak table above, a plain HashSet holds its MessageItem entries strongly, so an
    /// item stays reachable until it is removed from this set.
    /// </summary>
    private readonly HashSet<MessageItem> _refreshingAttachments = [];
    private MessageBookmarks? _bookmarks;
    private HashSet<int> _bookmarkBusy = [];
    /// <summary>
    /// One-holder gate like _voiceLifecycle; each Release must pair with a successful wait.
    /// </summary>
    private readonly SemaphoreSlim _bookmarkSaveGate = new(1, 1);
    private StackPanel? _inboxBody;
    private Button? _bookmarkTabButton;
    private string? _inboxTab;
    private long _bookmarkLoadGeneration;
    private long _bookmarkAccessGeneration;
    private MessageBookmarks? _bookmarkFilterOwner;
    private string? _bookmarkFilterQuery;
    private int _bookmarkFilterIndex;
    private readonly HashSet<int> _revokedMessageChannels = [];
    private long _messageChannelAccessRevision;
    private long _messageChannelPermissionRevision;
    private int _attachmentPreviewChannel;
    private AttachmentItem? _attachmentPreview;
    private AttachmentItem? _lightboxAttachment;
    private readonly HashSet<InlineVideoPreview> _inlineAttachmentPreviews = [];
    private readonly HashSet<RemoteImage> _inlineAttachmentImages = [];
    /// <summary>
    /// Calling it takes two stages: invoking it with a connection returns a function, and that
    /// function, invoked with a connection, yields a Task to await.
    /// </summary>
    private System.Func<ServerConnection, Func<ServerConnection, Task>>? _suspendForwardBatch;
    private OlderMessagePage? _olderMessagePage;
    private (int Channel, int Generation)? _olderMessageLoad;
    private readonly Dictionary<int, HashSet<int>> _arrivedWhileReading = [];
    /// <summary>
    /// Readonly with no initializer, like the three fields after it, so each can be set only in a
    /// constructor. After that the reference cannot be replaced, and only the object's own state
    /// changes.
    /// </summary>
    private readonly MessagePageCache _messagePages;
    private readonly MessagePageDiskCache _diskMessagePages;
    private SurfaceContext? _messageRetentionSession;
    private int _provisionalMessagePageChannel;
    private readonly MessageSendAttempts _sendAttempts;
    private readonly MessageChangeJournal _messageChanges;
    private string? _messageAccount;
    private int _threadChannelId;
    private bool _messageHistoryDetached;
    private bool _threadHistoryDetached;
    private readonly Dictionary<int, MessageViewport> _messageViewports = [];
    private bool _restoringMessageViewport;
    private int _messageViewportRestore;
    private bool _mediaLayoutQueued;
    private int? _presentingMessagePage;
    private System.Action? _refreshPollEditorAccess;
    private ReadStateCoordinator? _readState;
    /// <summary>
    /// A tuple entry matches only when all three parts are equal, and a null third part counts as a
    /// value of its own. So (c, 4, null) and (c, 4, 0) are two different entries, while adding (c,
    /// 4, null) twice leaves one.
    /// </summary>
    private readonly HashSet<(ServerConnection, int, int?)> _pendingGroupReads = [];
    private long _messageSearchDrawerOpenVersion;
    private long _messageSearchAccessVersion;
    private System.Action<int?>? _invalidateMessageSearch;
    private System.Action? _cancelMessageSearch;
    /// <summary>
    /// Readonly and assigned in a constructor, like _timer; its Tick fires on the window's
    /// dispatcher thread.
    /// </summary>
    private readonly DispatcherTimer _messageHoldTimer;
    private FrameworkElement? _messageHoldRow;
    private MessageItem? _messageHoldItem;
    private int _messageHoldTouchId;
    private System.Windows.Point _messageHoldStart;
    private readonly Dictionary<MessageItem, TranslationRequest> _translationRequests = [];
    private Border? _modalHost;
    private IInputElement? _modalPreviousFocus;
    private bool _modalBusy;
    private System.Action? _modalUserDismissHandler;
    private Func<bool>? _modalPendingOwnerInvalid;
    private long _modalOpenVersion;
    private System.Action? _modalClosed;
    private ModalLayout _modalLayout;
    private UIElement? _modalFooter;
    private System.Windows.Controls.Control? _modalInitialFocus;
    private double _modalPreferredWidth;
    private int? _pendingNativeEvent;
    private string? _pendingNativeEventServer;
    private bool _nativeEventSessionReady;
    private Border? _nativeEventLoginBanner;
    private long _nativeEventGeneration;
    private NativeLinkIntent? _pendingNativeLink;
    private string? _pendingNativeLinkServer;
    private Border? _nativeLinkLoginBanner;
    private long _nativeLinkGeneration;
    private string? _adoptedNativeInviteCode;
    private string? _adoptedNativeInviteServer;
    private AdminFormApi? _nativeLinkAdminApi;
    private bool _useNativeFriendInviteForLogin;
    private bool _navigationOpen;
    private bool _navigating;
    private object? _navigationOwner;
    private Func<bool>? _navigationPendingCurrent;
    private FixedSurface? _quickSwitchWindow;
    private readonly Dictionary<int, int> _mentions = [];
    private object? _quickSwitchOwner;
    private Func<bool>? _quickSwitchCurrent;
    private System.Action? _cancelQuickSwitcher;
    /// <summary>
    /// Readonly with no initializer, so it is set only in a constructor and never replaced
    /// afterwards.
    /// </summary>
    private readonly ChannelHistory _channelHistory;
    private bool _replayingHistory;
    private System.Func<ServerConnection, Func<ServerConnection, Task>>? _suspendNotificationInbox;
    private JsonObject? _notificationMutes;
    private long _nextNotificationMuteExpiry;
    private readonly HashSet<PresenceRequest> _presencePending = [];
    private int _platformSettingsGeneration;
    /// <summary>
    /// One-holder gate like _voiceLifecycle: a second reader waits until the first releases.
    /// </summary>
    private readonly SemaphoreSlim _pollReadGate = new(1, 1);
    private readonly PollReadBudget _pollReadBudget;
    /// <summary>
    /// Each NativePollCard keeps its slot only while the card itself is reachable, and a weak table
    /// holds at most one value per key object.
    /// </summary>
    private readonly ConditionalWeakTable<NativePollCard, PollRefreshSlot> _pollRefreshSlots = [];
    /// <summary>
    /// Nullable second key part: (7, null) and (7, 0) are distinct keys, since null is not treated
    /// as zero.
    /// </summary>
    private readonly Dictionary<(int, int?), JsonObject> _pendingPollSends = [];
    private System.Action<ThreadReadScope, ThreadReadScope>? _restoreThreadPollEditor;
    private System.Action? _invalidatePollVoters;
    private int _pollVotersMessageId;
    private IInputElement? _settingsPreviousFocus;
    private JsonNode? _privateCall;
    private string? _callSnapshotEpoch;
    private long _callSnapshotRevision;
    private long _privateCallChanges;
    private bool _privateCallsAvailable;
    private string? _joiningPrivateCall;
    /// <summary>
    /// A CancellationTokenSource can hold native resources once its WaitHandle is used or
    /// CancelAfter is called, and Dispose releases them. Calling Cancel after Dispose throws
    /// ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource? _privateCallJoinCancellation;
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so ids that differ only in letter
    /// case are kept as separate entries.
    /// </summary>
    private readonly HashSet<string> _endedPrivateCalls = [];
    /// <summary>
    /// Readonly DispatcherTimer, assigned in a constructor and ticking on the dispatcher thread.
    /// </summary>
    private readonly DispatcherTimer _callRingTimer;
    private bool _callTimerReady;
    private Border? _privateCallHost;
    private string? _endingPrivateCall;
    private readonly HashSet<string> _privateCallAcceptPending = [];
    private readonly HashSet<string> _privateCallEndPending = [];
    private System.Action? _privateDiscussionStateChanged;
    private Func<string?>? _profileImageFilePicker;
    private int _reactionDetailsMessage;
    private StackPanel? _reactionDetailsPanel;
    private Func<bool>? _reactionDetailsCurrent;
    private long _reactionDetailsRenderVersion;
    private System.Action? _refreshRecentLoginAccess;
    private bool _replyMention;
    private bool _syncingReplyMention;
    private bool _composerReplyMissing;
    private string? _composerReplyLabel;
    /// <summary>
    /// Widths are in WPF device-independent units of 1/96 inch, so 420 units is 4.375 inches and
    /// 340 units about 3.54 inches at any DPI setting. Together the two minimums come to 760 units.
    /// </summary>
    private const double MinimumChatWidth = 420;
    private const double MinimumDiscussionWidth = 340;
    private bool _channelTreeCompact;
    private bool _narrowMembers;
    private System.Windows.Controls.ToolTip? _focusedChannelName;

    private long _presenceWriteVersion;
    private int _activityLauncherChannel;
    private System.Action? _invalidateGeneratedInvite;
    private System.Action? _invalidateInvitationAccess;
    /// <summary>
    /// A compile-time constant whose text is copied into every use. Comparing with == against it is
    /// ordinal and case-sensitive, so only exactly "advanced-screen" matches.
    /// </summary>
    private const string AdvancedScreenKind = "advanced-screen";
    private AdvancedRoom? _advancedRoom;
    private AdvancedMedia? _advancedPublisher;
    private AdvancedMedia? _advancedViewer;
    private bool _checkingAdvancedShare;
    private readonly ConditionalWeakTable<AttachmentItem, object> _downloadFallbackIds = [];
    private readonly Dictionary<AttachmentDownloadKey, AttachmentDownloadTransfer> _attachmentDownloads = [];
    private readonly Dictionary<int, string> _sendErrors = [];
    private StackPanel? _audioSessionPanel;
    private string? _audioSessionSignature;
    /// <summary>
    /// Starts as an empty map rather than null, so lookups and enumeration work before any data
    /// arrives. The field's type offers no Add or Remove, so new contents arrive by assigning
    /// another dictionary to it.
    /// </summary>
    private IReadOnlyDictionary<int, VoiceSession.AudioListener[]> _audioListeners =
        new Dictionary<int, VoiceSession.AudioListener[]>();
    private bool _audioListenersLoading;
    private long _audioListenersAt;
    private string? _audioListenersSignature;
    private MicrophoneMonitor? _microphoneCheck;
    private DispatcherTimer? _microphoneCheckTimer;
    private VoiceSession? _microphoneCheckVoice;
    private bool _restoreMuted;
    private bool _restoreDeafened;
    private int _microphoneCheckGeneration;
    /// <summary>
    /// A (UserId, MessageId) pair can be present only once, so Add returns true the first time a
    /// pair is seen and false on every later try. UserId is an int while MessageId is a long.
    /// </summary>
    private readonly HashSet<(int UserId, long MessageId)> _notifiedBookmarkReminders = [];
    /// <summary>
    /// StringComparer.Ordinal matches keys character for character, case-sensitive and
    /// culture-independent, which is the same behaviour as the default string comparer.
    /// </summary>
    private readonly Dictionary<string, TacticsBoardView> _gameViews =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A List, so the same (connection, subscription) pair can appear more than once; nothing
    /// rejects duplicates, unlike the sets nearby.
    /// </summary>
    private readonly List<(ServerConnection Connection, int Subscription)> _gameSubscriptions = [];
    private TacticsBoardView? _gameView;
    private int _gameChannel;
    private bool _gameVisible;
    private bool _openingGame;
    private ChannelTopicSurface? _channelTopicSurface;
    private JsonObject? _channelTopicPermissions;
    private SurfaceContext? _channelTopicPermissionScope;
    private (int Account, int Channel, object Scope, Func<bool> Current)? _messageJumpPending;
    /// <summary>
    /// Does not keep the MessageItem alive. TryGetTarget returns false once the item has been
    /// collected, so the reference can be empty even while this field is non-null.
    /// </summary>
    private WeakReference<MessageItem>? _threadEntryParent;
    private int _threadEntryParentGeneration;
    private System.Windows.Controls.ContextMenu? _messageActionMenu;
    private System.Action? _stopPinnedUpdates;
    private System.Func<ServerConnection, Func<ServerConnection, Task>>? _suspendPinnedDrawer;
    private JsonObject? _cloudPending;
    private readonly HashSet<string> _oversizedLocalDrafts = [];
    private readonly Dictionary<string, int> _cloudDraftVersions = [];
    private readonly Dictionary<string, int> _cloudPreferenceVersions = [];
    private readonly Dictionary<string, string> _cloudPreferenceBaseline = [];
    private readonly Dictionary<string, JsonNode?> _cloudPreferenceSnapshots = [];
    private readonly HashSet<string> _cloudPreferenceConflicts = [];
    /// <summary>
    /// Ordinal keys; each value pairs a text with an int version, and storing a key again through
    /// the indexer replaces both parts together.
    /// </summary>
    private readonly Dictionary<string, (string Value, int Version)> _cloudPreferenceInFlight =
        new(StringComparer.Ordinal);
    private string? _cloudFile;
    private DispatcherTimer? _cloudPersistTimer;
    private bool _cloudReady;
    private long _cloudAccountGeneration;
    private object? _cloudSaveOwner;
    private string _cloudStatus = "";
    private readonly Dictionary<string, JsonNode?> _cloudDraftSnapshots = [];
    private System.Action? _invalidateCommunityAudit;
    private System.Func<Task>? _reloadCommunityAudit;
    private System.Action? _invalidateCommunityBans;
    private System.Func<Task>? _reloadCommunityBans;
    private int _selectedScopedRole;
    /// <summary>
    /// Starts as an empty array rather than null, so Length and enumeration are valid before any
    /// mention is recorded.
    /// </summary>
    private ComposerMention[] _composerMentions = [];
    private string _mentionPreviousText = "";
    private Popup? _mentionPopup;
    private ListBox? _mentionChoices;
    /// <summary>
    /// -1 lies outside every valid character index of a text, which starts at 0, so it cannot be
    /// taken for a real position.
    /// </summary>
    private int _mentionStart = -1;
    private Action<MentionChoice>? _chooseMention;
    private bool _composingText;
    private bool _choosingMention;
    private readonly Dictionary<int, MentionTargets> _mentionTargets = [];
    private readonly HashSet<MentionScope> _mentionRequests = [];
    private System.Action? _refreshPrimaryMentionHighlight;
    private (SurfaceContext Scope, JsonObject Permissions)? _privateDiscussionEditPermissions;
    private readonly Dictionary<int, string> _messageEdits = [];
    private readonly Dictionary<int, ComposerMention[]> _messageEditMentions = [];
    private readonly Dictionary<int, JsonObject> _messageEditExpected = [];
    private readonly Dictionary<int, (object Owner, Func<bool> Current, Action<MessageItem, MessageItem> Replace)> _savingMessageEdits = [];
    /// <summary>
    /// Readonly DispatcherTimer assigned in a constructor; its Tick runs on the dispatcher thread.
    /// </summary>
    private readonly DispatcherTimer _draftSaveTimer;
    private bool _draftTimerInitialized;
    /// <summary>
    /// Compared with OrdinalIgnoreCase, so "A.PNG" and "a.png" count as one entry and adding the
    /// second leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> _spoilerAttachmentPaths =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed weakly by TextBox identity, so each editor control can carry at most one entry, and
    /// that entry is dropped when the control is collected.
    /// </summary>
    private readonly ConditionalWeakTable<TextBox, object> _boundMessageEditors = [];
    private long _nextCustomStatusExpiry;
    private int _profileCustomStatusUser;
    private TextBlock? _profileCustomStatusText;
    private readonly HashSet<DmOpenRequest> _dmOpenPending = [];
    private long _dmOpenIntentVersion;
    private readonly HashSet<DmCloseRequest> _dmClosePending = [];
    private System.Func<bool>? _directRowsCurrent;
    private System.Func<bool>? _friendRowsCurrent;
    private readonly Dictionary<int, DiscussionSidebarItem[]> _publicDiscussionRows = [];
    private readonly Dictionary<int, object> _discussionSidebarRequests = [];
    private readonly Dictionary<int, object> _discussionSidebarRefreshes = [];
    private DiscussionSidebarItem? _openPublicDiscussionRow;
    private int _discussionSidebarCommunity;
    private long _discussionOpenIntent;
    private int _emojiManagementGeneration;

    private Popup? _emojiPopup;
    private int? _emojiTargetMessage;
    private int _emojiChannel, _emojiAccount;
    private ServerConnection? _emojiConnection;
    private Func<int, string, Task>? _emojiReact;
    private TextBox? _emojiEditor;
    private Func<bool>? _emojiCanInsert;
    private bool _emojiBusy;

    /// <summary>
    /// DependencyObject seals Equals and GetHashCode to reference identity, so each
    /// FrameworkElement key matches only itself. Unlike the weak tables, this dictionary keeps its
    /// keys alive until they are removed.
    /// </summary>
    private readonly Dictionary<FrameworkElement, FixedSurface> _floatingSurfaces = new();
    private FixedSurface? _modalWindow;
    /// <summary>
    /// Readonly elements with no initializer, so this one and _fixedSurfaceScrim are created in a
    /// constructor and the same instances are kept for the window's lifetime.
    /// </summary>
    private readonly Grid _fixedSurfaceLayer;
    private FixedSurface? _fixedDialog;
    private readonly Border _fixedSurfaceScrim;
    private bool _fixedStackActive;
    private bool _workspaceEnabledBeforeFixed;
    private FixedSurface? _lastTopFixedSurface;
    private readonly List<(UIElement Element, bool Enabled)> _fixedHeaderState = [];
    private int _fixedSurfaceOrder;

    private string _focusSignature = "";
    private readonly Dictionary<int, Button> _focusSpeakerCards = new();
    private Border? _focusAdvancedSharePreview;
    private DiscussionOrigin? _discussionOrigin;
    private readonly Dictionary<int, string> _forumTitles = [];
    private readonly Dictionary<int, HashSet<string>> _forumSelectedTags = [];
    private MessageViewport? _forumBrowseViewport;
    private System.Action? _invalidateGroupManagement;
    private System.Action? _invalidateScheduledEvents;
    private bool _recordingBusy;
    private long _loginAttemptVersion;
    private bool _loginCommitting;
    private Border? _activityPanel;
    private StackPanel? _activityBody;
    private Grid? _friendsContent;
    private System.Func<string?>? _eventCoverFilePicker;
    private System.Func<BitmapSource, Task<string>>? _eventCoverUpload;
    private System.Action<string>? _eventLinkClipboardWriter;
    private System.Action<string>? _externalMessageLink;
    private EventApi? _eventLinkApi;
    private long _eventLinkVersion;
    private System.Func<Task>? _reloadScheduledEvents;
    private System.Func<bool>? _scheduledListOwnerCurrent;
    private int _scheduledListCommunity;
    private string _scheduledListView = "";
    private string _scheduledListQuery = "";
    private long _scheduledBadgeVersion;
    private WeakReference<System.Windows.Controls.MenuItem>? _scheduledEventMenu;
    private int _scheduledSurfaceCommunity;
    private int _scheduledEventUnread;
    private int _scheduledBadgeCommunity;
    private int _scheduledBadgeAccount;
    private long _serverAccessGeneration;
    private object? _serverAccessLoginOwner;
    private JsonObject? _serverFeatures;
    private RemoteControl.Integration.ControlCoordinator? _remote;
    private RemoteViewSelection? _remoteViewSelection;
    private ControlPumpScheduler? _remoteScheduler;
    private HighResolutionTimer? _remoteResolution;
    private LowLevelInputHook? _inputHook;
    private Window? _remoteBanner;
    private bool _reclaimHotkeyRegistered;
    private CaptureSource? _sharedSource;
    private long _remoteHealthAt;
    private double _lastRemoteX, _lastRemoteY;
    /// <summary>
    /// Adding a button or key that is already present leaves a single entry, so repeated down
    /// events for a held button or an auto-repeating key would not stack up in these sets.
    /// </summary>
    private readonly HashSet<MouseButton> _remoteButtons = [];
    private bool _releasingRemoteCapture;
    private bool _remoteComposing;
    private readonly HashSet<Key> _remoteKeys = [];
    /// <summary>
    /// volatile gives reads acquire and writes release ordering, so a reader on another thread sees
    /// the latest reference written. Reference assignment is atomic in .NET, so a reader gets
    /// either the old region or the new one, never a mix. A read followed by a write is still not
    /// atomic as a pair.
    /// </summary>
    private volatile SharedControlRegion? _sharedControlRegion;
    private VoiceSession? _remoteVoiceSession;
    private System.Action<bool>? _remoteSharingChanged;
    private SettingsContext _communitySettingsContext;
    private bool _settingsContextInvalid;
    private List<(System.Windows.Controls.Control Input, object Value)> _communitySettingsBaseline = [];

    private string _settingsPage = "platform-notifications";

    private bool _settingsDirty, _savingSettings;
    private int _settingsFormGeneration;
    private System.Func<Task>? _saveSettings;

    private readonly Dictionary<string, FrameworkElement> _settingsAnchors = [];
    private StackPanel? _settingsSectionNavigation;
    private TextBlock? _settingsSearchEmpty;

    /// <summary>
    /// Weak table keyed by TextBlock identity: at most one SlowModeView per text block, released
    /// with the block.
    /// </summary>
    private readonly ConditionalWeakTable<TextBlock, SlowModeView> _slowModeViews = [];

    private readonly Dictionary<int, string> _relationships = [];
    /// <summary>
    /// ObservableCollection raises CollectionChanged on every add, remove, move or replace, so
    /// bound WPF lists update per change. A WPF collection view requires those changes on the
    /// dispatcher thread unless collection synchronization is enabled.
    /// </summary>
    private readonly ObservableCollection<SocialPerson> _directRows = [];
    private JsonArray? _conversations;

    private int _socialNavigationGeneration;
    private bool _socialInitialized;
    private bool _socialAvailable;
    private bool _socialAgain;
    private bool _socialSelecting;
    /// <summary>
    /// Awaiting a stored Task that has already finished returns at once. If that Task faulted, its
    /// exception is rethrown to every awaiter.
    /// </summary>
    private Task? _socialRefreshTask;
    private ServerConnection? _socialRefreshConnection;
    private SurfaceContext? _socialRefreshSession;
    private long _socialRefreshAccountGeneration;
    private string? _socialRefreshServer;

    private string _friendTab = Cydario.Core.Localization.T("在线");
    private ListBox? _directList;
    private ListBox? _friendList;
    private Button? _friendsNavigation;
    private TextBox? _friendSearch;
    private TextBlock? _friendCount, _friendEmpty, _socialStatus;
    private StackPanel? _friendAdd;
    private Grid? _friendResults;
    private readonly Dictionary<string, Button> _friendTabs = [];
    private readonly HashSet<SocialMutationKey> _socialPending = [];

    private readonly Dictionary<NotificationTone, long> _lastSound = [];
    private int _playingSounds;
    private bool _voiceJoinedSound;
    private System.Func<NotificationTone, string, double, Task>? _notificationPlayback;
    private string _syncCursor = "";
    private long _syncResetRevision;
    private readonly HashSet<long> _seenSyncEvents = [];
    private DateTime _nextStateSync;
    private bool _stateSyncRunning;

    private VoiceSession? _watchStatsSession;
    private long _watchStatsGeneration;
    private int _watchStatsUser;
    private string? _watchStatsKind;
    private string? _receiveConsumerId;
    private StreamRateSampler? _receiveRates;
    private ReceiveSample? _watchSample;
    private long _paintedFrames;
    private long _lastReceiveDiagnostic;
    private long? _lastPaintedAt;
    private int _receiveDiagnosticPending;
    /// <summary>
    /// 3500 ms is 3.5 seconds. As a const, it is copied into every use at compile time.
    /// </summary>
    private const int WatchSampleLifetimeMs = 3500;
    /// <summary>
    /// AsyncLocal flows with the async execution context. A value set before an await is seen by
    /// that flow's continuations and by tasks started from it. A value set inside an awaited async
    /// method or started task does not flow back out to the caller, and separate flows never see
    /// each other's values.
    /// </summary>
    private readonly AsyncLocal<SurfaceContext?> _confirmationSurface = new();
    private TacticsBoardView? _tactics;
    private bool _openingTactics;
    private bool _tacticsVisible;
    private int _tacticsChannel;
    private int _tacticsSubscription;
    private ServerConnection? _tacticsConnection;
    private Func<bool>? _activityEscapePending;

    private readonly HashSet<int> _threadNewReplyIds = [];
    private TextBlock? _threadNewRepliesLabel;
    private System.Func<Task>? _reloadThreadDirectory;
    private System.Func<Task>? _reloadThreadAccess;
    private TextBox? _threadReplyEditor;
    private Button? _threadReplySend;
    private bool _threadReplyAllowed;
    private bool _threadReplyAccessGranted;
    private bool _threadChannelPermissionDenied;
    private ThreadReadScope _threadReadScope;
    private readonly TransientNotices _notices = new();

    private TrayNotification? _trayNotification;
    private long _trayActivation, _exactMessageNavigation;
    private System.Drawing.Icon? _trayBaseIcon;
    /// <summary>
    /// One icon per (kind, stale) pair, so (K, false) and (K, true) are separate entries for a kind
    /// K, giving at most twice as many entries as TrayPresenceKind has values.
    /// </summary>
    private readonly Dictionary<(TrayPresenceKind Kind, bool Stale), System.Drawing.Icon> _trayStateIcons = [];
    private TrayPresence? _lastTrayPresence;
    private long _lastTrayTick;
    private System.Windows.Forms.ToolStripMenuItem? _trayMuteItem, _trayDeafenItem;
    /// <summary>
    /// Frees a native icon handle. An Icon made with Icon.FromHandle does not own its handle, so
    /// disposing that Icon leaves the handle allocated; a handle from Bitmap.GetHicon, for
    /// instance, is released only through DestroyIcon.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// Readonly DispatcherTimer assigned in a constructor; while the dispatcher thread is busy, its
    /// ticks are delayed rather than run on another thread.
    /// </summary>
    private readonly DispatcherTimer _updateTimer;
    private CancellationTokenSource? _updateCancellation;
    private bool _checkingUpdate;
    private DesktopRelease? _availableUpdate;
    private string? _updateInstaller;
    private string? _updateStatus;
    private TextBlock? _updateStatusText;

    private int _videoLevel;
    private bool _updatingVideoPresentation;
    private WindowState _videoWindowState;
    private int _videoLevelBeforeFullscreen;
    private string? _videoPresentation;
    private bool _videoPreviewMini;
    private bool _watchMemberRailShown;
    private bool _pinWatchControls;
    private DispatcherTimer? _watchControlsTimer;
    private int _presentationWatchUser;
    private string? _presentationWatchKind;
    private int _zoomWatchUser;
    private string? _zoomWatchKind;

    private System.Action<string>? _inviteClipboardWriter;
    private VoiceStatistics? _voiceStatistics;
    private float _microphoneLevel;
    /// <summary>
    /// A first-in first-out queue: Dequeue removes the oldest sample. Nullable entries let a slot
    /// record that no value was available at that point.
    /// </summary>
    private readonly Queue<double?> _latencyHistory = [];
    private StackPanel? _statsBody;
    private Popup? _voiceDetailsPopup;
    private StackPanel? _voiceDetailsBody;

    /// <summary>
    /// An HwndSource wraps a WPF window's Win32 handle. Its Handle is the kind of nint that
    /// RegisterHotKey and UnregisterHotKey take, and AddHook lets window messages such as WM_HOTKEY
    /// be observed.
    /// </summary>
    private HwndSource? _windowSource;
    /// <summary>
    /// Readonly DispatcherTimer assigned only in a constructor; ticks arrive on the window's
    /// dispatcher thread.
    /// </summary>
    private readonly DispatcherTimer _inputTimer;
    private System.Func<int, bool>? _readTalkKey;
    private VoiceSession? _talkSession;
    private SurfaceContext? _talkContext;
    private int _talkKey;
    private bool _talkEnabled;
    private bool _talkReleaseRequired;
    private bool _pushToTalkHeld;
    private System.Func<long>? _talkClock;
    private long _talkReleaseDeadline;
    private bool _talkPhysicalHeld;
    private int _talkDelay;
    private const int MessageHistoryPageLimit = 50;
    private bool _atLatest;
    private bool _switchingChannel;
    private bool _readingByUpwardWheel;
    private ScrollViewer? _messageThumbAtEnd;
    private int _drawerGeneration;
    private int _threadId;
    private string? _drawerMode;
    /// <summary>
    /// Bound lists see each change to this ObservableCollection as it happens, so changes must be
    /// made on the dispatcher thread.
    /// </summary>
    private readonly ObservableCollection<MessageItem> _threadMessages = [];
    private JsonNode? _threadCursor;
    private readonly Dictionary<int, Button> _speakerCards = new();
    private long _lastSpeakerTick;
    private bool _markReadPending;
    private IInputElement? _drawerPreviousFocus;
    private bool _drawerDocked;
    private int _openProfileUserId;

    /// <summary>
    /// Translates between key codes according to mapType: 0 maps a virtual-key code to a scan code,
    /// 1 a scan code to a virtual-key code, and 2 a virtual-key code to an unshifted character
    /// value. It returns 0 when no translation exists.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
