using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using XamlAnimatedGif;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop
{
public partial class MainWindow:Window{

private void GamesClose_Click(object sender,RoutedEventArgs e){_gameVisible=false;UpdateTacticsVisibility();}
// Shared contextual actions.  The chosen message is captured when the menu opens; replying or the
// editor later target that message instead of whichever row most recently had hover/focus.
private Task JumpToMessageAsync(int channelId,int messageId){return NavigateToMessageAsync(channelId,messageId);}
private void ShowMessageMenu(FrameworkElement element,MessageItem message){
var menu=new ContextMenu();
AddMenu(menu,Localization.T("回复"),()=>SetReply(message));
AddMenu(menu,Localization.T("在讨论串中回复"),()=>_=ShowThreadAsync(message));
AddMenu(menu,Localization.T("添加表情回应"),()=>ShowEmojiPicker(message.Id));
AddMenu(menu,Localization.T("复制文字"),()=>Clipboard.SetText(message.Text));
if(message.CanTranslate){AddMenu(menu,Localization.T("翻译成中文"),()=>OpenTranslation(message.Text,"zh-CN"));AddMenu(menu,Localization.T("翻译成英文"),()=>OpenTranslation(message.Text,"en"));}

if(CanManageChannel(Json.Int(message.Data["channelId"],0),"PIN_MESSAGES"))AddMenu(menu,message.Pinned?Localization.T("取消置顶"):Localization.T("置顶消息"),()=>_=Safe(()=>_server.MutateAsync("messages.setPinned",new{messageId=message.Id,pinned=!message.Pinned},default)));
if(message.UserId==_ownId)AddMenu(menu,Localization.T("编辑消息"),()=>_=EditMessageAsync(message));
if(message.UserId==_ownId||CanManageChannel(Json.Int(message.Data["channelId"],0),"MANAGE_MESSAGES"))AddMenu(menu,Localization.T("删除消息"),()=>_=DeleteMessageAsync(message));
menu.PlacementTarget=element;menu.IsOpen=true;
}
private void ShowSearch(){var panel=OpenDrawer(Localization.T(IsHome&&_channelId>0?"搜索这段私信":"搜索消息和文件"), "details");var query=UiKit.Input(panel,Localization.T("搜索关键词或使用筛选条件"));var results=new StackPanel();panel.Children.Add(UiKit.Text(Localization.T("筛选：from:用户名 · in:频道 · has:image/video/audio/file/link · before:日期 · after:日期 · scope:dms/all"), 11, "#F2F3F5",false));var generation=_drawerGeneration;int request=0;int? scope=IsHome&&_channelId>0?_channelId:null;JsonNode next=null;JsonNode nextFile=null;string searched="";var seen=new HashSet<string>();Button more=null;async Task Load(bool reset){
// A reset bumps the request counter, so responses from earlier queries are ignored once they
// arrive. An empty query only clears the results and hides "load more".
if(generation!=_drawerGeneration)return;if(reset){results.Children.Clear();seen.Clear();next=null;nextFile=null;searched=query.Text.Trim();request++;if(searched.Length<1){more.Visibility=Visibility.Collapsed;return;}}
// The cursors and query are copied before the await, so a reset during the request cannot change
// which page this call appends.
if(string.IsNullOrWhiteSpace(searched)||(!reset&&next==null&&nextFile==null))return;var currentRequest=request;var cursor=next;var fileCursor=nextFile;var currentQuery=searched;
try{var response=await RequestParser.RunAsync(new RequestReader(_settings.Server+"/search?q="+Uri.EscapeDataString(currentQuery)+(scope is int id?"&channel="+id:"")+(fileCursor!=null?"&fileBeforeMessageId="+fileCursor["messageId"]+"&fileBeforeId="+fileCursor["id"]:"")+(cursor!=null?"&before="+cursor["id"]:"")+"&limit=20"));
// The file list comes either grouped under items.files or flat under files. Each entry may nest
// its data under attachment, and entries without a message id are skipped.
response.EnsureSuccessStatusCode();var body=Json.Parse(await response.Content.ReadAsStringAsync());if(generation!=_drawerGeneration||currentRequest!=request)return;panel.Children.Add(UiKit.Text(Localization.T("关键词："+currentQuery+"，找到 ")+(Json.Int(body["total"])+Json.Int(body["fileTotal"]))+Localization.T(" 条"), 12, "#B5BAC1",false));var files=new List<(int MessageId,JsonNode File)>();foreach(var item in Json.Obj(body["items"]) is{} grouped?Json.Arr(grouped["files"]):Json.Arr(body["files"])){var file=Json.Obj(item["attachment"])??item;var messageId=Json.Int(item["messageId"],Json.Int(file["messageId"]));if(file!=null&&messageId!=0)files.Add((messageId,file));}
foreach(var file in files.Concat(Json.Arr(body["results"]).Select(m=>(Json.Int(m["id"]),m!)))){
var (messageId,value)=file;
// Results are keyed by channel and message id, so a message found both through a file and through
// text is shown only once across pages.
int channelId=Json.Int(value["channelId"]);var key=channelId+":"+messageId;if(!seen.Add(key))continue;
if(value["attachment"]!=null){AddMessageResult(results,value,channelId);continue;}
var messageCard=new StackPanel();messageCard.Children.Add(UiKit.Text("# "+Json.Str(value["channel"],Localization.T("未知频道"))+" · "+Json.Str(value["author"])+" · "+DateText(Json.Arr(value["attachments"]).Count> 0?Json.Str(value["attachments"]![0]!["createdAt"]):null),11,"#B5BAC1",false));
messageCard.Children.Add(new RichMessage{Html=Json.Str(value["content"],"")});
// The local cache may not contain the message yet, so the action carries the server identifiers.
UiKit.Button(messageCard,Localization.T("跳转到消息"),()=>JumpToMessageAsync(channelId,messageId),false);results.Children.Add(UiKit.Card(messageCard));}
foreach(var value in Json.Arr(body["files"])){int channelId=Json.Int(value["channelId"]);int messageId=Json.Int(value["messageId"]);var key=channelId+":attachment:"+messageId+":"+value["id"];var fileCard=new StackPanel();fileCard.Children.Add(UiKit.Text("# "+Json.Str(value["channel"],Localization.T("未知频道"))+" · "+Json.Str(value["author"])+" · "+DateText(Json.Str(value["createdAt"])),11,"#B5BAC1",false));
fileCard.Children.Add(new RichMessage{Html=EscapeHtml(Json.Str(value["fileName"]))+$" <a data-type=\"action\" data-action=\"locate:{messageId}\">{Localization.T("定位到消息")}</a>"});results.Children.Add(UiKit.Card(fileCard));}
// "Load more" stays visible only while either the message cursor or the file cursor has a further
// page.
SearchCursor(body,next,nextFile,out next,out nextFile);more.Visibility=next!=null||nextFile!=null?Visibility.Visible:Visibility.Collapsed;}catch(Exception exception)when(exception is RpcException or HttpRequestException){Notice(RpcError.Message(exception));}}
UiKit.Button(panel,Localization.T("搜索"),()=>Load(true),true);query.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;_=Load(true);}};panel.Children.Add(results);more=UiKit.Button(panel,Localization.T("加载更多结果"),()=>Load(false),false);more.Visibility=Visibility.Collapsed;
// Every edit starts a new search from scratch; the request counter drops any response that is
// still pending.
query.Focus();query.TextChanged+=(_,_)=>Load(true);}
private void AddMessageResult(Panel panel,JsonNode raw,int channelId){var message=MakeMessage(raw);var card=new StackPanel();var channel=Json.Str(raw["channelName"],"");card.Children.Add(UiKit.Text((string.IsNullOrEmpty(channel)?"":"# "+channel+" · ")+message.Author+" · "+message.Time,11,"#B5BAC1",false));card.Children.Add(new RichMessage{Html=Json.Str(raw["content"],"")});UiKit.Button(card,Localization.T("跳转到消息"),()=>JumpToMessageAsync(channelId,message.Id),false);panel.Children.Add(UiKit.Card(card));}
}
}
