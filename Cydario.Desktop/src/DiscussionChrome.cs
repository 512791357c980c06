/*
 * Provides an inheritable Compact flag for sidebar styling and the view-model for one sidebar
 * entry. Setting Compact on a container reaches every descendant in the tree. Each entry carries
 * fixed identity fields plus change-notifying selection, mute and unread state for bindings.
 */
using System.Windows;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>
/// 讨论区侧栏附加样式（紧凑模式）。
/// </summary>
public static class DiscussionChrome
{
    /// <summary>紧凑模式开关，沿视觉树向下继承。</summary>
    public static readonly DependencyProperty CompactProperty = DependencyProperty.RegisterAttached(
        "Compact", typeof(bool), typeof(DiscussionChrome),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// The accessors follow the Get/Set naming that XAML needs to use Compact as an attached
    /// property.
    /// </summary>
    public static bool GetCompact(DependencyObject target) => (bool)target.GetValue(CompactProperty);

    public static void SetCompact(DependencyObject target, bool value) => target.SetValue(CompactProperty, value);
}

/// <summary>
/// 讨论区左侧栏的条目模型：私聊或公共频道，可标记选中、静音与未读。
///
/// 只承载侧栏条目的呈现状态，不持有任何讨论消息/成员引用。
/// </summary>
public sealed class DiscussionSidebarItem : Bindable
{
    private bool _selected;
    private bool _notificationsMuted;
    /// <summary>
    /// Starts empty rather than null so the Length check in HasUnread has a string to read.
    /// </summary>
    private string _unread;
    public DiscussionSidebarItem(int parent, int id, string name, bool isPrivate)
    {
        Parent = parent;
        Id = id;
        Name = name;
        IsPrivate = isPrivate;
        _unread = "";
    }
    public int Parent { get; }

    public int Id { get; }

    public string Name { get; }

    public bool IsPrivate { get; }

    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    public bool NotificationsMuted { get => _notificationsMuted; set => Set(ref _notificationsMuted, value); }

    /// <summary>未读标记文本：非空时 <see cref="HasUnread"/> 为真，变更时一并通知。</summary>
    public string Unread
    {
        get => _unread;
        set
        {
            // HasUnread is computed and has no setter of its own, so its notification goes out
            // here, only when Set reports that the text actually changed; assigning the same text
            // raises neither notification.
            if (Set(ref _unread, value))
                Changed(nameof(HasUnread));
        }
    }

    public bool HasUnread => Unread.Length > 0;
}
