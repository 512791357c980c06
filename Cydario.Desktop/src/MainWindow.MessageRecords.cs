/*
 * Nested helper types for the main window: small records hold view state or bundle the async
 * callbacks that the window's search, notification and voice features call. ModalLayout is a
 * DockPanel that docks a scrolling footer at the bottom and limits that footer's height each time
 * it is measured.
 */
using Cydario;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial record MemberVoiceApi;
    private sealed record VolumeParticipant(int Id, string Name)
    {
        /// <summary>
        /// ToString returns the display name, so a list or combo box without an item template shows
        /// the name.
        /// </summary>
        public override string ToString() => Name;
    }
    private sealed record BookmarkMenuTag(int MessageId);
    private sealed record OlderMessagePage(int Channel, int Generation, JsonNode Cursor, Task<JsonNode> Result);
    /// <summary>
    /// Only AtLatest is required. The other fields default to null, zero and false.
    /// </summary>
    private sealed record MessageViewport(
        bool AtLatest,
        int? MessageId = null,
        double Top = 0,
        double Offset = 0,
        bool Detached = false);
    private sealed record PollDuration(int Minutes, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record MessageSearchApi(
        Func<JsonObject, Task<JsonNode>> Search,
        Func<int, Task<JsonNode>> GetOne,
        Func<JsonNode, Func<bool>, Action, Task> Navigate,
        Func<AttachmentItem, Task> Preview);
    private sealed record TranslationRequest(object Owner, Func<bool> Current);
    private sealed class ModalLayout : DockPanel
    {
        private ScrollViewer _footer;
        public void SetFooter(UIElement content)
        {
            // The old footer's Content is cleared so the content element no longer has that
            // ScrollViewer as its parent and can be placed again.
            if (_footer is not null)
            {
                Children.Remove(_footer);
                _footer.Content = null;
            }
            _footer = UiKit.Scroll(content);
            DockPanel.SetDock(_footer, Dock.Bottom);
            // Inserting at index 0 lets the footer claim the bottom edge before any later child
            // that fills the remaining space.
            Children.Insert(0, _footer);
        }
        protected override Size MeasureOverride(Size availableSize)
        {
            // The cap is 55% of the height, but at least 120 and never more than 75%. At 800 the
            // cap is 440, at 160 it is 120, and at 100 it is 75. Unbounded height means no cap.
            if (_footer is not null)
                _footer.MaxHeight = double.IsFinite(availableSize.Height)
                    ? Math.Min(availableSize.Height * 0.75, Math.Max(120, availableSize.Height * 0.55))
                    : double.PositiveInfinity;
            return base.MeasureOverride(availableSize);
        }
    }
}
