// Left out of the build (see the README): MainWindow members from MainWindow.ChannelListClicks.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task LoadMoreInboxAsync(ServerConnection connection, Panel panel, int generation, int? beforeId)
    {
        var result = await connection.QueryAsync("notifications.get", InboxPageInput(beforeId)).ConfigureAwait(true);
        // A reply that arrives after a server switch or a rebuilt settings form is dropped, so an
        // old page is never added to the new panel.
        if (_server != connection || generation != _settingsFormGeneration)
        {
            return;
        }
        // A null result or a missing array is treated as an empty page.
        var notes = (result is null ? null : Json.Arr(result["notifications"])) ?? new JsonArray();
        foreach (var note in notes)
        {
            if (note == null)
            {
                continue;
            }
            // Each notification is cloned so the click handler keeps its own copy of the note.
            var item = note.DeepClone();
            var r = item;
            UiKit.Button(panel, T("消息通知：") + UserName(Json.Int(r["authorId"], 0)) + " · " + DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(r["createdAt"], 0)).ToLocalTime().ToString("g"), async () => await OpenInboxAsync(new MessagePayload { type = "inbox", messageId = Json.Int(r["messageId"], 0), context = Json.Int(r["contextId"], 0) }, new Message { id = Json.Int(r["messageId"], 0) }).ConfigureAwait(true), false);
        }
        // A cursor of 0 or less means there are no more pages.
        var next = result is null ? 0 : Json.Int(result["nextCursor"], 0);
        if (next > 0)
        {
            var more = new Button { Content = T("加载更多"), Margin = new Thickness(0, 8, 0, 0) };
            // The button removes itself before loading, so each page adds at most one "load more"
            // button at the bottom; a failed load puts it back, enabled, so the page can be retried.
            more.Click += async (_, _) => { if (generation != _settingsFormGeneration) return; more.IsEnabled = false; panel.Children.Remove(more); try { await LoadMoreInboxAsync(connection, panel, generation, next).ConfigureAwait(true); } catch (Exception error) { if (_server != connection || generation != _settingsFormGeneration) return; more.IsEnabled = true; panel.Children.Add(more); _cloudStatus = error.Message; } };
            panel.Children.Add(more);
        }
    }

    private async Task PersistCloudPreferencesAsync(ServerConnection connection)
    {
        // Only one persist pass runs at a time; a call made while another is saving returns at
        // once and sends nothing.
        if (!_cloudReady || _cloudSaving || _server != connection)
        {
            return;
        }
        _cloudSaving = true;
        try
        {
            foreach (var preference in CurrentCloudPreferences())
            {
                var json = preference.Value?.ToJsonString() ?? "null";
                // Keys already in conflict are skipped until the user picks a version, and values
                // whose JSON text matches the last saved baseline are not sent again.
                if (_cloudPreferenceBaseline.GetValueOrDefault(preference.Key) == json || _cloudPreferenceConflicts.Contains(preference.Key))
                {
                    continue;
                }
                // Recorded before the await so other code can see which value and revision are
                // being sent while the request is pending; the finally block always removes the
                // entry.
                _cloudPreferenceInFlight[preference.Key] = (json, _cloudPreferenceVersions.GetValueOrDefault(preference.Key));
                try
                {
                    JsonNode? result;
                    var conflict = false;
                    try
                    {
                        result = await connection.MutateAsync("userData.savePreference", new JsonObject
                        {
                            ["key"] = preference.Key,
                            ["value"] = preference.Value?.DeepClone(),
                            ["expectedRevision"] = _cloudPreferenceVersions.GetValueOrDefault(preference.Key)
                        }).ConfigureAwait(true);
                        // The active server can change during any await; once it does, stop
                        // without touching state that now belongs to the other connection.
                        if (_server != connection)
                        {
                            return;
                        }
                        var nextRevision = result is null ? 0 : Json.Int(result["revision"], 0);
                        // A returned revision lower than the one already held means another device
                        // is ahead, so the key is marked as a conflict instead of taking this save
                        // as the new baseline.
                        if (_cloudPreferenceVersions.GetValueOrDefault(preference.Key) > nextRevision)
                        {
                            _cloudPreferenceConflicts.Add(preference.Key);
                            continue;
                        }
                        _cloudPreferenceBaseline[preference.Key] = json;
                        _cloudPreferenceVersions[preference.Key] = nextRevision;
                        if (result is not null)
                        {
                            _cloudPreferenceSnapshots[preference.Key] = result.DeepClone();
                        }
                    }
                    catch (RpcException exception) when (exception.Code == "CONFLICT")
                    {
                        conflict = true;
                    }
                    // Only the CONFLICT path goes on to refetch; a successful save moves straight
                    // to the next key.
                    if (!conflict)
                    {
                        continue;
                    }
                    if (_server != connection)
                    {
                        return;
                    }
                    _cloudPreferenceConflicts.Add(preference.Key);
                    // Fresh server data is pulled after a conflict so the cloud side can be shown
                    // next to the local value.
                    var preferences = await connection.QueryAsync("userData.get").ConfigureAwait(true);
                    if (_server != connection)
                    {
                        return;
                    }
                    if (preferences is not null)
                    {
                        ApplyCloudUserData(preferences);
                    }
                    _cloudStatus = T("账号设置在其他设备发生变化，请选择保留本地或使用云端。");
                }
                finally
                {
                    if (_server == connection)
                    {
                        _cloudPreferenceInFlight.Remove(preference.Key);
                    }
                }
            }
            // Iterates over a copy because entries are removed or changed while the loop awaits.
            var drafts = _cloudPending.ToArray();
            foreach (var pair in drafts)
            {
                // Drafts marked blocked wait for the user to resolve them; the flag is local only
                // and is stripped before sending.
                if (pair.Value is not JsonObject pending || Json.Bool(pending["blocked"], false))
                {
                    continue;
                }
                var body = pending.DeepClone().AsObject();
                body.Remove("blocked");
                try
                {
                    var result = await connection.MutateAsync("userData.saveDraft", body).ConfigureAwait(true);
                    if (_server != connection)
                    {
                        return;
                    }
                    var revision = result is null ? 0 : Json.Int(result["revision"], 0);
                    if (_cloudDraftVersions.GetValueOrDefault(pair.Key) > revision)
                    {
                        // The lookup uses the current entry under the key, which may differ from
                        // the copy that was sent.
                        if (_cloudPending[pair.Key] is JsonObject conflictedPending) { conflictedPending["blocked"] = true; }
                        PersistCloudDrafts();
                        continue;
                    }
                    _cloudDraftVersions[pair.Key] = revision;
                    if (result is not null)
                    {
                        _cloudDraftSnapshots[pair.Key] = result.DeepClone();
                    }
                    // If the draft was replaced while saving, the newer entry stays pending and
                    // only takes the new revision as its expected one, so its own save is not
                    // rejected.
                    if (ReferenceEquals(_cloudPending[pair.Key], pending))
                    {
                        _cloudPending.Remove(pair.Key);
                    }
                    else if (_cloudPending[pair.Key] is JsonObject activeDraft)
                    {
                        activeDraft["expectedRevision"] = revision;
                    }
                    PersistCloudDrafts();
                }
                catch (RpcException exception) when (exception.Code is "CONFLICT" or "FORBIDDEN")
                {
                    if (_server != connection)
                    {
                        return;
                    }
                    if (_cloudPending[pair.Key] is JsonObject blockedPending) { blockedPending["blocked"] = true; }
                    _cloudStatus = T("草稿冲突，已保留本地内容，请在同步设置中选择版本。");
                    PersistCloudDrafts();
                }
            }
        }
        catch (Exception exception)
        {
            _cloudStatus = exception.Message;
            AppLog.Write("cloud-sync", exception.Message);
        }
        finally
        {
            _cloudSaving = false;
        }
    }

    private async void SaveAttachment(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AttachmentItem attachment })
        {
            return;
        }
        var file = attachment.Data;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Path.GetFileName(Json.Str(file["originalName"], Json.Str(file["name"], "")))
        };
        dialog.Title = T("保存附件");
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await Safe(async () =>
        {
            var bytes = await _server!.FileAsync(FileUrl(file)).ConfigureAwait(true);
            await File.WriteAllBytesAsync(dialog.FileName, bytes).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private async void SelectEmoji(object? sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not EmojiOption option)
        {
            return;
        }
        // The target message is captured before the await, so a later change of target does not
        // redirect this reaction.
        var message = _emojiTargetMessage;
        await Safe(async () =>
        {
            await ToggleReactionAsync(message, option.Value).ConfigureAwait(true);
            // Recorded only after the toggle completes without throwing.
            _lastUsedEmoji = option.Value;
        }).ConfigureAwait(true);
    }
}
