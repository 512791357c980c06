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
    private async Task SyncStateAsync(ServerConnection connection)
    {
      // One pass at a time, and only for the connection currently held in _server.
      if (_stateSyncRunning || (object) _server != (object) connection)
        return;
      _stateSyncRunning = true;
      // The next sync is scheduled before any work, so it stays scheduled even when this pass
      // throws or returns early.
      _nextStateSync = DateTime.UtcNow.AddSeconds(15.0);
      try
      {
        // These snapshots let the local checks below detect anything that changed while an await
        // was pending.
        ReadStateCoordinator readState = _readState;
        long readRevision = readState.Revision;
        MessageBookmarks bookmarks = _bookmarks;
        long bookmarkRevision = bookmarks.Revision;
        string requestedCursor = _syncCursor;
        var requestedResetRevision = _syncResetRevision;
        var accessRevision = _messageChannelAccessRevision;
        var permissionRevision = _messageChannelPermissionRevision;
        var structureRequest = _structureRefreshRequest;

        bool CursorCurrent() => (object) _server == (object) connection && _syncCursor == requestedCursor;
        bool SyncCurrent() => CursorCurrent() && _syncResetRevision == requestedResetRevision && _messageChannelAccessRevision == accessRevision && _messageChannelPermissionRevision == permissionRevision;
        bool StructureCurrent() => SyncCurrent() && _structureRefreshRequest == structureRequest;

        JsonNode result;
        try
        {
          result = await connection.QueryAsync("others.syncState", new { cursor = requestedCursor });
        }
        catch (RpcException ex) when (ex.Code == "NOT_FOUND")
        {
          // An unknown cursor is dropped only if no newer cursor was stored meanwhile, so the next
          // pass asks from scratch.
          if (CursorCurrent())
            _syncCursor = null;
          return;
        }
        // Nothing is applied unless the reply carries a non-blank string cursor; the stored cursor
        // then stays as it was.
        if (!SyncCurrent() || !(result?["cursor"] is JsonValue cursorValue) || !cursorValue.TryGetValue<string>(out string cursor) || string.IsNullOrWhiteSpace(cursor))
          return;

        ApplyServerFeatures(result["features"], false);
        JsonNode callsClock = result["callsClock"];
        if (callsClock != null)
        {
          string epoch = Json.Str(callsClock["epoch"], "");
          long revision = Json.Long(callsClock["revision"], 0L);
          // A new epoch always wins; within one epoch an equal or newer revision is accepted, so
          // stored revision 7 takes 7 or 9 but ignores 5.
          if (epoch != _callSnapshotEpoch || revision >= _callSnapshotRevision)
          {
            _callSnapshotEpoch = epoch;
            _callSnapshotRevision = revision;
            JsonNode privateCall = result["privateCall"];
            if (privateCall != null)
            {
              // Cloned so that tagging epoch and revision leaves the reply untouched.
              JsonNode call = privateCall.DeepClone();
              call["_callEpoch"] = (JsonNode) epoch;
              call["_callRevision"] = (JsonNode) revision;
              await ReceivePrivateCallAsync(call);
            }
            else if (_privateCall != null)
            {
              // No call in the snapshot ends the local one: a copy of it is marked ended and
              // carries the new clock.
              JsonNode call = _privateCall.DeepClone();
              call["state"] = (JsonNode) "ended";
              call["_callEpoch"] = (JsonNode) epoch;
              call["_callRevision"] = (JsonNode) revision;
              await ReceivePrivateCallAsync(call);
            }
          }
        }

        if (!SyncCurrent())
          return;
        JsonNode userData = result["userData"];
        if (userData != null)
          ApplyCloudUserData(userData);
        // Pending local cloud changes are flushed after the server's user data is merged.
        await FlushCloudChangesAsync(connection);
        if (!SyncCurrent())
          return;

        bool reset = Json.Bool(result["reset"]);
        HashSet<int> changedChannels = Json.Arr(result["messageSequences"])
          .Where(node => MessageSequenceAdvanced(connection, node))
          .Select(node => Json.Int(node?["channelId"]))
          .ToHashSet();
        // The non-short-circuit | evaluates both sides; any of a reset request, a reset reply or a
        // structure payload triggers a structure refresh.
        if (requestedCursor == "reset" | reset || result["structure"] != null)
        {
          Task<bool> refresh = RefreshStructureAsync(StructureCurrent, null);
          // StructureCurrent captures this variable, not its value, so reassigning it makes the
          // refresh compare against the request value seen once it has started.
          structureRequest = _structureRefreshRequest;
          if (!await refresh)
            return;
        }

        if (!SyncCurrent())
          return;
        // Bookmarks apply only if the bookmark store was not replaced during the awaits, and the
        // captured revision goes with them.
        if (ReferenceEquals(bookmarks, _bookmarks))
          ApplyBookmarkState(result, new long?(bookmarkRevision));
        JsonNode users = result["users"];
        if (users != null)
        {
          // Users are replaced wholesale, so avatars in the channel and thread lists are re-read
          // afterwards.
          _users.Clear();
          foreach (JsonNode user in Json.Arr(users))
          {
            if (user != null)
              _users[Json.Int(user["id"])] = user.DeepClone();
          }
          CloseUnavailableProfiles();
          _vm.OwnName = UserName(_ownId);
          _vm.OwnAvatar = _users.GetValueOrDefault(_ownId)?["avatar"];
          foreach (MessageItem item in _vm.Messages.Concat(_threadMessages))
            item.Avatar = _users.GetValueOrDefault(item.UserId)?["avatar"];
          RefreshMembers();
          RefreshSocialRows();
          RefreshVoiceLabels();
        }
        JsonNode roles = result["roles"];
        if (roles != null)
        {
          // Message search access is invalidated only when the role JSON text actually differs.
          if (_bootstrap?["roles"]?.ToJsonString() != roles.ToJsonString())
            InvalidateMessageSearchAccess();
          _bootstrap["roles"] = roles.DeepClone();
          RefreshMembers();
          RefreshVoiceLabels();
          foreach (MessageItem item in _vm.Messages.Concat(_threadMessages))
            item.NameColor = MessageRoleColor(item.Data);
        }
        JsonNode publicSettings = result["publicSettings"];
        if (publicSettings != null)
          _bootstrap["publicSettings"] = publicSettings.DeepClone();
        JsonNode emojis = result["emojis"];
        if (emojis != null)
        {
          _bootstrap["emojis"] = emojis.DeepClone();
          MediaStore.SetEmojis(emojis);
        }
        JsonNode voiceMap = result["voiceMap"];
        if (voiceMap != null)
        {
          _voiceUsers.Clear();
          foreach (KeyValuePair<string, JsonNode> entry in Json.Obj(voiceMap))
          {
            // Keys that are not integers are skipped; a null entry yields an empty user object for
            // that room.
            if (int.TryParse(entry.Key, out int voiceChannelId))
            {
              JsonObject voiceUsers = entry.Value == null ? null : Json.Obj(entry.Value["users"]).DeepClone().AsObject();
              _voiceUsers[voiceChannelId] = voiceUsers ?? new JsonObject();
            }
          }
          RefreshVoiceLabels();
          RenderVoiceCards();
        }
        // Server read state is applied only when the coordinator and its revision are unchanged
        // and no local read intent is pending, so in-flight local changes are not overwritten.
        if (ReferenceEquals(readState, _readState) && readRevision == readState.Revision && !readState.HasPendingIntent)
        {
          JsonNode manualUnread = result["manualUnreadChannelIds"];
          if (manualUnread != null)
            readState.Restore(Json.Arr(manualUnread).Select(n => Json.Int(n)));
          JsonNode readStates = result["readStates"];
          if (readStates != null)
          {
            _unread.Clear();
            foreach (KeyValuePair<string, JsonNode> entry in Json.Obj(readStates))
            {
              if (int.TryParse(entry.Key, out int unreadChannelId))
                _unread[unreadChannelId] = Json.Int(entry.Value);
            }
          }
          RestoreMentionReadStates(result["mentionReadStates"]);
          // When the reply omits mention read states, entries judged outdated are cleared by
          // passing null.
          if (result["mentionReadStates"] == null)
          {
            foreach (int messageId in _mentionReadStates.Keys.Where(id => MentionReadStateOutdated(connection, id)).ToArray())
              ApplyMentionReadState(messageId, null);
          }
          RefreshNavigationBadges();
          RefreshSocialRows();
        }
        if (Json.Bool(result["socialChanged"]))
          await RefreshSocialAsync();

        if (!SyncCurrent())
          return;
        foreach (JsonNode channelNode in Json.Arr(result["channelIds"]))
          InvalidateRetainedMessagePage(Json.Int(channelNode), true);

        // The open channel reloads only on a reset or when its message sequence advanced; the
        // captured id detects navigation during the await.
        if (_channelId != 0 && (reset || changedChannels.Contains(_channelId)))
        {
          int channelId = _channelId;
          await RefreshMessageWindowAsync(channelId, _vm.Messages);
          if (!SyncCurrent())
            return;
          if (_channelId == channelId && !_messageHistoryDetached)
            await LoadMessagesAsync();
          if (!SyncCurrent())
            return;
          // The thread reloads only when it belongs to this channel and the same drawer generation
          // is still open.
          if (_channelId == channelId && _threadChannelId == channelId && _threadId != 0)
          {
            int threadId = _threadId;
            int drawerGeneration = _drawerGeneration;
            await RefreshMessageWindowAsync(_threadChannelId, _threadMessages, new int?(threadId));
            if (!SyncCurrent())
              return;
            if (_threadId == threadId && _drawerGeneration == drawerGeneration && !_threadHistoryDetached)
              await LoadThreadAsync();
          }
        }

        if (!SyncCurrent())
          return;
        // Committing the cursor last means an abandoned pass repeats from the old cursor.
        _syncCursor = cursor;
        // The last colon-separated segment is the high-water mark: for a cursor ending in ":42",
        // seen event ids up to 42 are forgotten.
        if (long.TryParse(cursor.Split(':', StringSplitOptions.None).LastOrDefault(), out long through))
          _seenSyncEvents.RemoveWhere(id => id <= through);
      }
      finally
      {
        _stateSyncRunning = false;
      }
    }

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
