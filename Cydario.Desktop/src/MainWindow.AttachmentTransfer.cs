/*
 * Holds the main window's nested helper types for attachment transfers, channel topics, cloud
 * settings and mentions. A download transfer takes over one or more buttons tagged with its
 * attachment. Each button shows a shared progress text, a byte-count tooltip and a cancel name
 * while the transfer runs. Report pushes new values to every button that still shows progress, and
 * Detach or Restore put back the saved content, tooltip and name. The other types are plain
 * records and a mutable upload state, with mention choices building their own display text.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class AttachmentDownloadTransfer
    {
        /// <summary>
        /// One shared descriptor lets each attached button be watched for Tag changes without
        /// subclassing Button.
        /// </summary>
        private static readonly DependencyPropertyDescriptor TagProperty = DependencyPropertyDescriptor
            .FromProperty(FrameworkElement.TagProperty, typeof(Button));

        /// <summary>
        /// Returns true only when the button already shows this transfer's progress. Binding a new
        /// button, or a button whose progress was replaced, returns false.
        /// </summary>
        public bool Attach(Button button, AttachmentItem attachment)
        {
            // A button tagged with another attachment is never taken over.
            if (!ReferenceEquals(button.Tag, attachment))
            {
                return false;
            }
            Control? existing = controls.Find(control => ReferenceEquals(control.Button, button));
            if (existing is not null)
            {
                if (ReferenceEquals(existing.Progress, button.Content))
                {
                    return true;
                }
                // The old entry is dropped so one button never has two Tag watchers or two saved
                // originals.
                Detach(existing);
            }
            TextBlock progress = new()
            {
                Text = label,
                MinWidth = 24,
                TextAlignment = TextAlignment.Center
            };
            // The button's original content, tooltip and automation name are captured here so
            // Detach can put them back.
            Control control = new(button, button.Content, button.ToolTip,
                AutomationProperties.GetName(button), progress,
                (_, _) =>
                {
                    Control? attached = controls.Find(value =>
                        ReferenceEquals(value.Button, button));
                    if (attached is not null)
                    {
                        Detach(attached);
                    }
                });
            controls.Add(control);
            TagProperty.AddValueChanged(button, control.TagChanged);
            button.SetCurrentValue(ContentControl.ContentProperty, progress);
            button.SetCurrentValue(FrameworkElement.ToolTipProperty, tooltip);
            button.SetCurrentValue(AutomationProperties.NameProperty, cancelName);
            return false;
        }

        /// <summary>
        /// For example, 512 of 2048 bytes gives "25%", and an unknown or zero total gives "…". For
        /// 3145728 bytes, the tooltip reads "3.0 MB".
        /// </summary>
        public void Report(long bytes, long? total)
        {
            label = total is > 0
                ? Math.Min(100, bytes * 100.0 / total.Value).ToString("0") + "%"
                : "…";
            string previous = tooltip;
            tooltip = cancelName + " · " + (bytes / 1048576.0).ToString("0.0") + " MB";
            foreach (Control control in controls)
            {
                // Skips buttons whose content was replaced since attaching.
                if (!ReferenceEquals(control.Button.Content, control.Progress))
                {
                    continue;
                }
                control.Progress.Text = label;
                // The tooltip is only updated if it still holds the value set last time, so a
                // tooltip set by other code is left alone.
                if (Equals(control.Button.ToolTip, previous))
                {
                    control.Button.SetCurrentValue(FrameworkElement.ToolTipProperty, tooltip);
                }
            }
        }

        private void Detach(Control control)
        {
            Button button = control.Button;
            TagProperty.RemoveValueChanged(button, control.TagChanged);
            controls.Remove(control);
            // Each property is restored only if it still holds the transfer's value, so later
            // changes by other code are kept.
            if (ReferenceEquals(button.Content, control.Progress))
            {
                button.SetCurrentValue(ContentControl.ContentProperty, control.Original);
            }
            if (Equals(button.ToolTip, tooltip))
            {
                button.SetCurrentValue(FrameworkElement.ToolTipProperty, control.Tooltip);
            }
            if (AutomationProperties.GetName(button) == cancelName)
            {
                button.SetCurrentValue(AutomationProperties.NameProperty, control.Name);
            }
        }

        public void Restore()
        {
            // The list is copied first because Detach removes entries while the loop runs.
            foreach (Control control in controls.ToArray())
            {
                Detach(control);
            }
        }

        private sealed record Control(
            Button Button,
            object Original,
            object Tooltip,
            string Name,
            TextBlock Progress,
            EventHandler TagChanged);
    }

    private sealed class AttachmentUploadState
    {
        public string Status = "";
        public double Percent;
        public bool Failed;
        public bool Completed;
        public string UploadId = "";
        public long ReuseUntil;
        public long FileLength;
        public DateTime FileModified;
        public bool Spoiler;
        /// <summary>
        /// Optional callback, so callers must check it for null before invoking it.
        /// </summary>
        public Action? Refresh;
    }

    private sealed record ChannelTopicSurface(
        SurfaceContext Scope,
        int ChannelId,
        TextBlock ChannelName,
        TextBox Text);
    private sealed record CloudSettingsApi(
        Func<Task<JsonNode?>> Get,
        Func<Task> Flush,
        Func<Panel, Task> Notifications);

    private sealed record MentionChoice(
        int Id,
        string Name,
        string Kind = "user",
        JsonNode? Avatar = null,
        string? Color = null,
        bool CanMention = true)
    {
        public string DisplayName => Kind switch
        {
            "role" => CanMention
                ? "@" + Name + " · " + Localization.T("身份组")
                : "@" + Name + " · " + Localization.T("不可提及"),
            "channel" => "#" + Name,
            _ => Name
        };
        public bool IsMember => Kind == "user";
        /// <summary>
        /// A whole text element is taken, so an emoji or combined character is never split.
        /// </summary>
        public string Initial => string.IsNullOrWhiteSpace(Name)
            ? "?"
            : StringInfo.GetNextTextElement(Name);
    }
}
