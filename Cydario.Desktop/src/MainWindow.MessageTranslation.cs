/*
 * Pulls incremental server state for the active connection and applies it piece by piece to the
 * window, and translates single messages on demand. SyncStateAsync snapshots cursor, reset,
 * access, permission, structure, read-state and bookmark revisions before its first await, and
 * re-checks them after every await so that a switched server or a newer request silently abandons
 * the rest. The cursor is stored only after every section has been applied, so an abandoned pass
 * is retried from the old cursor. TranslateMessageAsync registers an owner token per message in
 * _translationRequests so that only the newest request for a message may clear its in-progress
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Cydario.Core;

namespace Cydario.Desktop
{
  public partial class MainWindow : Window
  {

    private async Task TranslateMessageAsync(MessageItem message)
    {
      // Skips when translation is not allowed or the spoiler is no longer current, and also when a
      // translation is running whose request is missing or still current; a stale running request
      // may be replaced.
      if (!message.CanTranslate || message.SpoilerCurrent?.Invoke() == false || message.Translating && (!_translationRequests.TryGetValue(message, out TranslationRequest pending) || pending.Current()))
        return;
      string source = Json.Str(message.Data["content"], "");
      if (!ServerFeatures.CanTranslate((JsonNode) _serverFeatures, source))
      {
        Notice(Localization.T("当前服务器不支持剧透安全翻译，已停止翻译以保护隐藏内容。"));
        return;
      }
      string target = _settings.GetTranslationTarget();
      message.TranslationVisible = true;
      // Same source and target means the stored translation is reused and only shown.
      if (message.TranslationSource == source && message.TranslationTarget == target)
        return;
      // A null source marks the translation as not finished for the cached-reuse check above.
      message.TranslationSource = null;
      message.TranslationTarget = target;
      ServerConnection server = _server;
      if (server == null)
      {
        message.TranslationText = Localization.T("翻译暂时不可用，请稍后重试。");
        return;
      }
      if (!TranslationEntryCurrent(message))
      {
        message.TranslationVisible = false;
        return;
      }
      // Context captured here decides in RequestCurrent whether a late reply still belongs to this
      // view.
      var scope = CaptureSurfaceContext();
      var account = _cloudAccountGeneration;
      var origin = _settings.Server;
      int channel = _channelId;
      var load = _loadGeneration;
      // A fresh object identity marks this request as the owner of its entry in
      // _translationRequests.
      object owner = new object();

      bool OwnsRequest() => _translationRequests.TryGetValue(message, out TranslationRequest request) && ReferenceEquals(request.Owner, owner);
      bool RequestCurrent() => scope.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == origin && _channelId == channel && _loadGeneration == load;

      _translationRequests[message] = new TranslationRequest(owner, RequestCurrent);
      message.Translating = true;
      message.TranslationText = Localization.T("正在翻译…");
      try
      {
        try
        {
          JsonNode result = await server.MutateAsync("messages.translate", new { messageId = message.Id, target });
          // A reply arriving after a server, account, channel or load change is dropped.
          if (!RequestCurrent())
            return;
          string text = (result != null ? Json.Str(result["text"], "") : null) ?? "";
          // A blank result is routed into the catch below as a failure.
          if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException();
          // A note line is prepended when the source contains spoiler markup.
          message.TranslationText = SpoilerMarkup.Contains(source) ? Localization.T("剧透片段未翻译。") + "\n" + text : text;
          message.TranslationSource = source;
          message.TranslationTarget = target;
        }
        catch (Exception ex)
        {
          if (!RequestCurrent())
            return;
          message.TranslationSource = null;
          string str;
          // Precondition-failed and not-found both mean translation is not configured;
          // too-many-requests means rate or quota limits.
          if (ex is RpcException notConfigured && (notConfigured.Code == "PRECONDITION_FAILED" || notConfigured.Code == "NOT_FOUND"))
            str = Localization.T("服务器尚未启用微软翻译，请联系管理员配置。");
          else if (ex is RpcException limited && limited.Code == "TOO_MANY_REQUESTS")
            str = Localization.T("翻译请求过多或额度已用完，请稍后重试。");
          else
            str = Localization.T("翻译暂时不可用，请稍后重试。");
          message.TranslationText = str;
          // Only the exception type name is logged.
          AppLog.Write("translation", ex.GetType().Name);
        }
      }
      finally
      {
        // Only the request that still owns the entry clears it, so an older request cannot stop a
        // newer one.
        if (OwnsRequest())
        {
          // A request that went stale hides and clears its translation rather than leaving partial
          // text.
          if (!RequestCurrent())
          {
            message.TranslationVisible = false;
            message.TranslationText = "";
            message.TranslationSource = null;
          }
          message.Translating = false;
          _translationRequests.Remove(message);
        }
      }
    }
  }
}
