// Left out of the build (see the README): copies of MainWindow members from MainWindow.ViewportAndModals.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    sealed record MessageViewport(bool AtLatest,int? AnchorId,double AnchorTop,double VerticalOffset,
        bool DetachedHistory=false);

    MessageViewport CaptureMessageViewport()
    {
        var scroll=MessageScrollViewer();
        if(scroll==null)return new(_atLatest,null,0,0,_messageHistoryDetached);
        foreach(var message in _vm.Messages){
            if(MessageList.ItemContainerGenerator.ContainerFromItem(message)
                is not FrameworkElement container)continue;
            var top=container.TransformToAncestor(scroll).Transform(new Point()).Y;
            if(top+container.ActualHeight>0&&top<scroll.ActualHeight)
                return new(_atLatest&&!_messageHistoryDetached,message.Id,top,scroll.VerticalOffset,_messageHistoryDetached);
        }
        return new(_atLatest&&!_messageHistoryDetached,null,0,scroll.VerticalOffset,
            _messageHistoryDetached);
    }

    void RememberMessageViewport()
    {
        // Never overwrite the reader's place while replacing a channel or
        // during the asynchronous complete-latest reconciliation after a
        // detachment. During that reconciliation `_atLatest` is intentionally
        // true, but the loaded rows are still the old cached window.
        if(_channelId==0||_switchingChannel||_restoringMessageViewport||!MessageList.IsVisible||
            _vm.Messages.Count==0)
            return;
        if(_messageViewports.Count>=128&&!_messageViewports.ContainsKey(_channelId))
            _messageViewports.Remove(_messageViewports.Keys.First());
        _messageViewports[_channelId]=CaptureMessageViewport();
        _messagePages.Put(_channelId,new JsonObject{
            ["messages"]=new JsonArray(_vm.Messages.Select(m=>m.Data.DeepClone()).ToArray()),
            ["nextCursor"]=_olderCursor?.DeepClone(),
            ["hasNewer"]=_messageHistoryDetached});
    }

    async Task TranslateMessageAsync(MessageItem message)
    {
        if(message.Translating)return;
        if(message.TranslationVisible && !string.IsNullOrWhiteSpace(message.TranslatedContent))
        {
            message.TranslationVisible=false;
            return;
        }
        message.Translating=true;
        try
        {
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
            client.DefaultRequestHeaders.UserAgent.ParseAdd(RuntimeUserAgent.Agent);
            using var response=await client.PostAsJsonAsync(Settings.TranslateApiBaseUrl,
                new{text=message.Content,targetLanguage=_settings.GetTranslationTarget()});
            var body=await response.Content.ReadAsStringAsync();
            if(!response.IsSuccessStatusCode)throw new HttpRequestException(HttpApiException.ErrorMessage(body,(int)response.StatusCode));
            var result=JsonNode.Parse(body)?["translatedText"]?.ToString();
            if(string.IsNullOrWhiteSpace(result))throw new InvalidOperationException(Localization.T("翻译结果为空"));
            message.TranslatedContent=result.Trim();message.TranslationVisible=true;
        }
        catch(Exception error){UiKit.Info(TranslateErrorMaybeUnavailable(error),Localization.T("翻译失败"));}
        finally{message.Translating=false;}
    }

    async void QuickSwitch_Click(object sender,RoutedEventArgs e)=>await ShowQuickSwitcherAsync();
    async void Inbox_Click(object sender,RoutedEventArgs e)=>await ShowQuickSwitcherAsync(true);
    async Task ShowQuickSwitcherAsync(bool unreadOnly=false)
    {
        if(_modalHost!=null||_navigationOpen||_navigating||_server?.Connected is not true
            ||SettingsOverlay.IsVisible||DrawerPanel.IsVisible||_inspectionActive)return;
        _navigationOpen=true;
        try{await Safe(async()=>await OpenQuickSwitcher(unreadOnly),false);}
        finally{_navigationOpen=false;}
    }

    async Task RefreshMessageWindowAsync(int channel,ObservableCollection<MessageItem> target,
        int? parent=null)
    {
        var packet=await _server!.QueryAsync("messages.query",new{channelId=channel,threadParentId=parent,limit=50});
        if(target==null||packet?["messages"] is not JsonArray rows||channel!=_channelId||MainModel.CollectionFor(target)!=_vm.Messages)return;
        var page=rows.Where(m=>m!=null).OrderBy(m=>Json.Long(m!["createdAt"],0)).ThenBy(m=>Json.Int(m!["id"],0)).ToArray();
        _olderCursor=packet["nextCursor"]?.DeepClone();_messageHistoryDetached=Json.Bool(packet["hasNewer"],false);
        if(page.Length>0)foreach(var message in page)ApplyMessage(channel,message!);
        _messagePages.Put(channel,new JsonObject{["messages"]=new JsonArray(_vm.Messages.Select(m=>m.Data.DeepClone()).ToArray()),
            ["nextCursor"]=_olderCursor?.DeepClone(),["hasNewer"]=_messageHistoryDetached});
    }
}
