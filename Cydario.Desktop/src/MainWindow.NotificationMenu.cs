/*
 * Shows content in the media lightbox overlay with its own action bar, and adds notification-mode
 * and group-mention items to a context menu. OpenMediaSurface first invokes the stored _closeMedia
 * delegate, so a surface still open is torn down before the new one appears. The close delegate it
 * returns is the one stored in _closeMedia and wired to the close button. Menu clicks write
 * straight into _settings and save at once, so each change persists without a separate apply step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Cydario.Core;
using Cydario.Core.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using FormsClipboard = System.Windows.Forms.Clipboard;

namespace Cydario.Desktop;

public partial class MainWindow
{
    internal Action OpenMediaSurface(UIElement content, Action? closed = null, AttachmentItem? attachment = null)
    {_closeMedia?.Invoke();
        // The element focused before opening is captured here so that closing can give keyboard
        // focus back to it, provided it is still visible then.
        var focus=Keyboard.FocusedElement;MediaLightbox.Children.Add(content);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(14),Background=UiKit.Brush("#CC15161C")};
        Button ImageButton(string icon,string tip,Action click){
            var button=new Button{Tag=icon,Content=tip,ToolTip=tip};
            button.Click+=(_,_)=>click();
            actions.Children.Add(button);
            return button;
        }
        Action close=() => {
            // Saves the viewport for whichever channel is current when closing runs, so the list
            // position is kept across the overlay.
            _messageViewports[_channelId]=CaptureMessageViewport();
            _closeMedia=null;
            MediaLightbox.Children.Clear();
            MediaLightbox.Visibility=Visibility.Collapsed;
            // Snaps back to the newest message unless history is detached; assumes the message
            // list is not empty.
            if(!_messageHistoryDetached) MessageList.ScrollIntoView(_vm.Messages[^1]);
            UpdateLatestIndicator();
            if(focus is FrameworkElement element&&element.IsVisible) element.Focus();
            closed?.Invoke();
        };
        if(attachment is not null){
            // The button starts with an empty action. The attachment then replaces the icon name
            // in Tag, and Download_Click is attached as the real handler.
            var download=ImageButton("download",Localization.T("下载文件"),()=>{});
            download.Tag=attachment;download.Click+=Download_Click;}
        ImageButton("close",Localization.T("关闭"),close);
        // The close delegate is stored only after the lightbox is filled, so a later
        // OpenMediaSurface call can clear this surface through it first.
        MediaLightbox.Children.Add(actions);_closeMedia=close;MediaLightbox.Visibility=Visibility.Visible;
        MediaLightbox.Focus();
        return close;
    }
    void AddNotificationMenu(ContextMenu menu,int id,bool channel)
    {
        // The same key indexes both NotificationOverrides and GroupMentionSuppressions for this
        // target.
        var key=MessageNotifications.Key(_settings,_ownId,id,channel);
        MessageNotificationMode? selected =
            _settings.NotificationOverrides.TryGetValue(key,out var configured)
            ?configured:null;
        // A channel with no explicit override that is in MutedChannels shows as muted. For
        // example, with no override and id 42 in the muted set, selected becomes None and the last
        // option is checked.
        if(selected is null&&channel&&_settings.MutedChannels.Contains(id))
            selected=MessageNotificationMode.None;
        var notifications=new MenuItem{Header=Localization.T("消息通知")};
        (string Text,MessageNotificationMode? Mode)[] modes=[
            (channel?Localization.T("继承服务器通知设置"):Localization.T("默认（所有消息）"),null),
            (Localization.T("所有消息"),MessageNotificationMode.All),
            (Localization.T("仅提及和回复我"),MessageNotificationMode.Mentions),
            (Localization.T("不提醒"),MessageNotificationMode.None)];
        foreach(var option in modes)
        {
            var item=new MenuItem{Header=option.Text,IsCheckable=true,
                IsChecked=selected==option.Mode};
            item.Click+=(_,_)=>
            {
                // Removing before setting means the inheriting option, whose mode is null, simply
                // drops the override. Taking the channel out of MutedChannels stops it from
                // forcing None on the next build.
                _settings.NotificationOverrides.Remove(key);
                if(option.Mode is {} value) _settings.NotificationOverrides[key]=value;
                if(channel)_settings.MutedChannels.Remove(id);
                _settings.Save();
                RefreshNavigationBadges();
            };
            notifications.Items.Add(item);
        }
        menu.Items.Add(notifications);
        AddNotificationMuteMenu(menu,id,channel);
        // Channels get no group-mention items; the loop below runs only for other targets.
        if(channel) return;
        foreach(var everyone in new[]{true,false})
        {
            // This value only sets the checked state when the menu is built.
            var suppression=_settings.GroupMentionSuppressions.GetValueOrDefault(key)
                            ??new GroupMentionSuppression(false,false);
            var item=new MenuItem{Header=everyone
                ?Localization.T("屏蔽 @everyone 和 @here 提醒"):Localization.T("屏蔽身份组提及提醒"),
                IsCheckable=true,IsChecked=everyone?suppression.Everyone:suppression.Roles};
            item.Click+=(_,_)=>
            {
                // Reading again at click time means toggling one flag keeps the other flag's
                // current value, not the value seen when the menu was built.
                var current=_settings.GroupMentionSuppressions.GetValueOrDefault(key)
                            ??new GroupMentionSuppression(false,false);
                var replacement=everyone?current with{Everyone=!current.Everyone}
                    :current with{Roles=!current.Roles};
                // When both flags end up false the entry is deleted rather than stored. For
                // example, {Everyone=true, Roles=false} toggled on Everyone gives both false and
                // removes the key.
                if(!replacement.Everyone&&!replacement.Roles)
                    _settings.GroupMentionSuppressions.Remove(key);
                else _settings.GroupMentionSuppressions[key]=replacement;
                _settings.Save();
            };
            notifications.Items.Add(item);
        }
    }
}
