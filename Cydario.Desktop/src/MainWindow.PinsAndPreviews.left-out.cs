// Left out of the build (see the README): MainWindow members from MainWindow.PinsAndPreviews.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class ImagePreviewScope
    {
        public CancellationTokenSource imageCancellation;
        public CancellationToken imageToken;
        public Action close;
        public SurfaceContext imageContext;
        public bool imageLoading;
        public StackPanel recovery;
        public System.Windows.Controls.Image image;
        public AttachmentPreviewScope preview;
        internal void Release(){imageCancellation.Cancel();imageCancellation.Dispose();}
        /// <summary>
        /// The channel comes from attachment.SourceChannelId, not from a stored copy, unlike the
        /// scope above.
        /// </summary>
        internal bool IsCurrent()=>!imageToken.IsCancellationRequested&&preview.owner._closeMedia==close&&imageContext.SameSession(preview.owner)&&preview.owner.CanViewAttachmentSource(preview.attachment,preview.attachment.SourceChannelId)&&preview.attachment.RevealCurrent?.Invoke()!=false;
        internal Task RenewAsync()=>LoadImageAsync(true);
    }
    private sealed partial class CloudSettingsScope
    {
        public SurfaceContext context;
        public MainWindow owner;
        public long account;
        public string server;
        public int form;
        public Panel panel;
        public bool retired;
        public ServerConnection connection;
        public int choiceVersion;
        public StackPanel choices;
        public List<Button> controls;
        public object actionOwner;
        public CloudSettingsApi api;
        internal bool IsCurrent()
        {
                // retired is sticky: after one failed check the result stays false, even if the
                // settings form later matches again.
                if(!context.SameSession(owner)||account!=owner._cloudAccountGeneration||server!=owner._settings.Server||form!=owner._settingsFormGeneration||owner.SettingsOverlay.Visibility!=Visibility.Visible||!owner.SettingsBody.IsAncestorOf(panel)){retired=true;}return!retired;
        }
        internal Task<JsonNode?>QueryUserDataAsync()=>connection.QueryAsync("userData.get");
        internal Task FlushAsync()=>owner.FlushCloudChangesAsync(connection);
        internal Task AppendInboxAsync(Panel target)=>owner.AppendInboxPageAsync(target,connection,form);
        internal void RenderChoices()
        {
                // Bumping the version before rebuilding makes buttons from the last render carry
                // an older number.
                ++choiceVersion;
                choices.Children.Clear();controls.Clear();UiKit.Label(choices,owner._cloudStatus.Length>0?owner._cloudStatus:Localization.T("账号同步已启用。语言更改下次启动生效。"));
                foreach (var key in owner._cloudPreferenceConflicts.ToArray())
                {
                    // The local value is captured as JSON text, or "null" when there is none, at
                    // render time rather than at click time.
                    var local=owner.CurrentCloudPreferences().GetValueOrDefault(key)?.ToJsonString()??"null";
                    // A key with no entry in this switch gets the generic label.
                    var label=key switch{"language"=>Localization.T("语言"),"translationLanguage"=>Localization.T("翻译语言"),"theme"=>Localization.T("外观与聊天"),"notifications"=>Localization.T("通知"),"soundEffects"=>Localization.T("提示音"),"notificationMutes"=>Localization.T("静音"),_=>Localization.T("其他设置")};
                    UiKit.Label(choices,Localization.T("设置冲突：")+label);
                    // Re-renders only when resolution reports success and the form is still
                    // current.
                    AddChoice("保留本地设置",async()=>{if(await owner.ResolveCloudPreferenceLocallyAsync(key,local,actionOwner)&&IsCurrent())RenderChoices();});
                    AddChoice("使用云端设置",async()=>{if(await owner.RevertCloudPreferenceAsync(key,actionOwner)&&IsCurrent())RenderChoices();});
                }
                // Lists only drafts whose local value differs from the server's; a key the server
                // lacks is compared against null.
                foreach (var pair in owner._cloudPending.ToArray().Where(_=>!JsonNode.DeepEquals(_.Value,owner._cloudServerPending.GetValueOrDefault(_.Key))))
                {
                    var selected=pair.Value;var channel=Json.Int(selected["channelId"],0);var parent=Json.Int(selected["parentMessageId"],0);
                    var channelNode=owner._allChannels.FirstOrDefault(_=>AppState.ChannelId(_)==channel);var channelName=channelNode is null?null:Json.Str(channelNode["name"],"");
                        // Example: channel 12 missing from _allChannels with parent 40 gives the
                        // channel label, " #12 · ", the thread label and " #40".
                        var name=string.IsNullOrEmpty(channelName)?Localization.T("频道")+" #"+channel:channelName;if(parent>0)name+=" · "+Localization.T("讨论串")+" #"+parent;
                        UiKit.Label(choices,Localization.T("未同步草稿：")+name);choices.Children.Add(UiKit.Text(MessageMarkup.ToMarkdown(Json.Str(selected["content"],"")),12,"#F2F3F5",false));
                    // The && chain stops early: with no connection it skips the flush; a failed
                    // acceptance skips both the flush and the re-render.
                    AddChoice("保留本地版本并同步",async()=>{if(await owner.AcceptLocalCloudDraftSelectionAsync(pair.Key,selected,actionOwner)&&(connection is null||await owner.FlushCloudChangesAsync(connection))&&IsCurrent())RenderChoices();});
                    // The local selection is discarded before the server draft is applied.
                    AddChoice("使用云端版本",async()=>{owner.DiscardLocalCloudDraftSelection(pair.Key);if(owner.ApplyCloudDraft(pair.Key,owner._cloudServerPending[pair.Key],true)&&IsCurrent())RenderChoices();});
                }
        }
        internal Button AddChoice(string label,Func<Task> action)
        {
                // The version is captured now, so RunCloudDecision gets the render that created
                // the button even if RenderChoices has run since.
                var version=choiceVersion;var button=UiKit.Button(choices,Localization.T(label),()=>owner.RunCloudDecision(controls,choices,version,actionOwner,action,RenderChoices));controls.Add(button);return button;
        }
    }
}
