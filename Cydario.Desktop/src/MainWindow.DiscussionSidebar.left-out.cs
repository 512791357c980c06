// Left out of the build (see the README): MainWindow members from MainWindow.DiscussionSidebar.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private static FrameworkElement EmojiManagementPreview(JsonNode file)
    {
        var row = new Grid { Height = 56, Margin = new System.Windows.Thickness(0, 0, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var frame = new Grid { Width = 56, Height = 56 };
        var preview = new Border { CornerRadius = new CornerRadius(8), Background = UiKit.Brush("#35313E"), Child = frame };
        row.Children.Add(preview);
        var placeholder = new Path
        {
            Data = Geometry.Parse("M3,3 L21,3 21,21 3,21 Z M3,17 L9,11 14,16 17,13 21,17 M16,7 L17,7"), Stroke = UiKit.Brush("#949BA4"),
            StrokeThickness = 1.5, Width = 24, Height = 24, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        frame.Children.Add(placeholder);
        var image = new RemoteImage { File = file, Width = 56, Height = 56, Stretch = Stretch.Uniform };
        frame.Children.Add(image);
        var status = UiKit.Text("", 12, "#949BA4", false);
        status.Margin = new System.Windows.Thickness(12, 0, 0, 0);
        status.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(status, 1);
        row.Children.Add(status);
        void UpdatePreview()
        {
            // The placeholder icon sits under the image and is hidden only once the image has
            // loaded.
            placeholder.Visibility = image.State == RemoteImageState.Loaded ? Visibility.Collapsed : Visibility.Visible;
            // Loaded and None show no status. Loading shows a loading message, and any other state
            // shows the failure text for image.FailureKind.
            var (visible, text) = image.State == RemoteImageState.Loaded ? (Visibility.Collapsed, "") :
                image.State == RemoteImageState.None ? (Visibility.Collapsed, "") :
                image.State == RemoteImageState.Loading ? (Visibility.Visible, T("正在加载预览…")) : (Visibility.Visible, Media.ImageLoadStatus(image.FailureKind));
            // The status column shrinks to Auto while text shows and returns to star sizing
            // otherwise.
            row.ColumnDefinitions[1].Width = visible == Visibility.Visible ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            status.Visibility = visible; status.Text = text;
            AutomationProperties.SetName(status, text);
        }
        image.PreviewStateChanged += (_, _) => UpdatePreview();
        // The first call syncs the row with whatever state the image already has before any change
        // event fires.
        UpdatePreview();
        return row;
    }
    // The other version's thread attachment strip (scoped attachment selections); the built AddThreadAttachments in
    // MainWindow.DiscussionSidebar.cs draws the reply draft's own attachments (RenderThreadReplyAttachments).
    private Action AddThreadAttachments(ThreadReadScope scope, Panel footer)
    {
        var rows = new StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var files = new ScrollViewer { Content = rows, MaxHeight = 92, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        footer.Children.Add(files);
        // eligible is shared by reference. CommandPanel updates it during each render, and
        // ChooseAttachments reads it when picking files.
        int eligible = 0;
        scope.StageAttachments = paths => _ = FormatFailure(() => StageScopedFilesAsync(scope, paths.ToArray(), generation => generation == _drawerGeneration, SelectThreadAttachments));
        scope.ChooseAttachments = () => SafeResult(async () => await StageScopedFilesAsync(scope, PickScopedAttachmentFilesAsync(eligible), generation => generation == _drawerGeneration, SelectThreadAttachments), []);
        Render();
        // Render is returned so the caller can redraw the strip after outside changes.
        return Render;
        void SelectThreadAttachments()
        {
            if (_drawerGeneration != scope.Generation || _selectedAttachments is not { } selected || selected.Scope.Id != scope.Channel) return;
            // A null result from Add means the files were not accepted. Selections over 10 files
            // are also rejected and leave the current selection as it was.
            var selection = selected.Value.Add(scope.RootSelected ? selected.Scope.Thread!.Root : scope.Root);
            if (selection is null || selection.Count > 10) return;
            selected.Value = selection; Render(); AttachmentsChanged();
        }
        void Render()
        {
            Dispatcher.Invoke(() =>
            {
                // Rows are cleared before the ownership checks, so a strip for a closed or
                // replaced scope ends up empty.
                rows.Children.Clear(); if (_drawerMode != "thread" || _threadReadScope != scope || _selectedAttachments is not { } selected || selected.Scope.Id != scope.Channel) return;
                var files = selected.Value.ToList();
                // The footer collapses when no files are selected. The command panel is still
                // appended after the file rows.
                footer.Visibility = files.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                files.Add(Attachment.CommandPanel(files.Count, ref eligible, SelectAttachment, InvalidAttachment));
                foreach (var item in files) rows.Children.Add(item);
                void SelectAttachment(int index)
                {
                    if (_drawerGeneration != scope.Generation || _threadReadScope is not { } activeScope || index < 0 || index >= activeScope.Attachments.Count || _selectedAttachments is not { } selected || selected.Scope.Id != activeScope.Channel) return;
                    var value = selected.Value; value.RemoveAt(index); selected.Value = value;
                    Render(); AttachmentsChanged();
                }
                void InvalidAttachment(string file) => Popup.Show(string.Format(T("已跳过不受支持的附件：{0}"), System.IO.Path.GetFileName(file))).From(ToastKind.Error);
            });
        }
    }
}
