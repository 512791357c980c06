// Left out of the build (see the README): MainWindow members from MainWindow.MessageTranslation.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop
{
public partial class MainWindow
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
}
}
