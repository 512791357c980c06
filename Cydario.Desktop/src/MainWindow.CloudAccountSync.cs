/*
 * Pushes locally changed account preferences and then pending message drafts to the server, one
 * key at a time, using revision numbers to spot edits made on other devices. Each write goes
 * through offlineMutation when that hook returns a task, otherwise through the connection, and
 * reads use offlineQuery the same way. After every await the captured surface context, account
 * generation, server settings and connection are rechecked, and the run stops once any of them has
 * changed, so replies never land in a newer session's state. Conflicting preferences go into a set
 * and conflicting drafts are flagged blocked, and later runs skip both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    // MARK: Cloud preferences and account draft synchronization
    private async Task SyncCloudAccountAsync(
        ServerConnection connection,
        Func<string, JsonObject, Task<JsonNode?>>? offlineMutation = null,
        Func<Task<JsonNode?>>? offlineQuery = null)
    {
        // Only one sync runs at a time, and only for the connection that is currently active; a
        // call for a replaced connection does nothing.
        if (!_cloudReady || _cloudSaving || _server != connection)
        {
            return;
        }
        var context = CaptureSurfaceContext();
        var generation = _cloudAccountGeneration;
        var server = _settings.Server;
        // The save id is always released in the outer finally, including on the early returns
        // taken when the generation goes stale.
        var saveId = BeginCloudSave();
        try
        {
            foreach (var pair in CurrentCloudPreferences())
            {
                if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                {
                    return;
                }
                // Values are compared as serialized JSON text, so a preference counts as changed
                // only when its text differs from the last value the server accepted; a key
                // already in the conflict set waits for the user's choice.
                var value = pair.Value?.ToJsonString() ?? "null";
                if (_cloudPreferenceBaseline.GetValueOrDefault(pair.Key) == value || _cloudPreferenceConflicts.Contains(pair.Key))
                {
                    continue;
                }
                // Records the value and the revision it was sent against while the write is
                // outstanding; the finally below removes the entry.
                _cloudPreferenceInFlight[pair.Key] = (value, _cloudPreferenceVersions.GetValueOrDefault(pair.Key));
                try
                {
                    JsonObject preferencePayload = new()
                    {
                        ["key"] = pair.Key,
                        ["value"] = pair.Value?.DeepClone(),
                        ["expectedRevision"] = _cloudPreferenceVersions.GetValueOrDefault(pair.Key)
                    };
                    Task<JsonNode?>? preferenceWrite = offlineMutation?.Invoke("userData.savePreference", preferencePayload);
                    var result = preferenceWrite is null
                        ? await connection.MutateAsync("userData.savePreference", preferencePayload)
                        : await preferenceWrite;
                    if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        return;
                    }
                    // A null result counts as revision 0. If the locally known revision is higher
                    // than the returned one, for example 5 known and 3 returned, the reply is
                    // older than what this device has seen, so the key is marked conflicting and
                    // its baseline stays unchanged.
                    var preferenceRevision = result is null ? 0 :
                        Json.Int(result["revision"], 0);
                    if (_cloudPreferenceVersions.GetValueOrDefault(pair.Key) > preferenceRevision)
                    {
                        _cloudPreferenceConflicts.Add(pair.Key);
                        continue;
                    }
                    _cloudPreferenceBaseline[pair.Key] = value;
                    _cloudPreferenceVersions[pair.Key] = preferenceRevision;
                    if (result is not null)
                    {
                        _cloudPreferenceSnapshots[pair.Key] = result.DeepClone();
                    }
                }
                catch (RpcException error) when (error.Code == "CONFLICT")
                {
                    if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        return;
                    }
                    // The whole cloud user data is reloaded so the user can compare it with the
                    // local value when choosing which one to keep.
                    _cloudPreferenceConflicts.Add(pair.Key);
                    Task<JsonNode?>? cloudQuery = offlineQuery?.Invoke();
                    var cloud = cloudQuery is null ? await connection.QueryAsync("userData.get") : await cloudQuery;
                    if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        return;
                    }
                    if (cloud is not null)
                    {
                        ApplyCloudUserData(cloud);
                    }
                    _cloudStatus = Localization.T("账号设置在其他设备发生变化，请选择保留本地或使用云端。");
                }
                finally
                {
                    // The in-flight entry is cleared only while the same generation is current;
                    // after a switch the maps are left to the newer session.
                    if (IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        _cloudPreferenceInFlight.Remove(pair.Key);
                    }
                }
            }
            // Iterates over a copy because entries are removed from _cloudPending inside the loop.
            foreach (var pair in _cloudPending.ToArray())
            {
                if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                {
                    return;
                }
                if (pair.Value is not JsonObject document || Json.Bool(document["blocked"], false))
                {
                    continue;
                }
                // The blocked marker stays local, so it is stripped from a clone and the stored
                // draft keeps it.
                var payload = document.DeepClone().AsObject();
                payload.Remove("blocked");
                try
                {
                    Task<JsonNode?>? draftWrite = offlineMutation?.Invoke("userData.saveDraft", payload);
                    var result = draftWrite is null
                        ? await connection.MutateAsync("userData.saveDraft", payload)
                        : await draftWrite;
                    if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        return;
                    }
                    var draftRevision = result is null ? 0 :
                        Json.Int(result["revision"], 0);
                    // Same stale-revision rule as for preferences, but the draft is kept locally
                    // and flagged blocked, then persisted so the flag survives a restart.
                    if (_cloudDraftVersions.GetValueOrDefault(pair.Key) > draftRevision)
                    {
                        if (_cloudPending[pair.Key] is JsonObject conflict) conflict["blocked"] = true;
                        _cloudStatus = Localization.T("草稿冲突，已保留本地内容，请在同步设置中选择版本。");
                        PersistCloudDrafts();
                        continue;
                    }
                    _cloudDraftVersions[pair.Key] = draftRevision;
                    if (result is not null)
                    {
                        _cloudDraftSnapshots[pair.Key] = result.DeepClone();
                    }
                    // If the draft was edited again during the await, its entry is a new object;
                    // that newer draft stays pending and is rebased onto the revision just
                    // returned, so its next save is not rejected.
                    if (ReferenceEquals(_cloudPending[pair.Key], document)) _cloudPending.Remove(pair.Key);
                    else if (_cloudPending[pair.Key] is JsonObject replacement) replacement["expectedRevision"] = draftRevision;
                    PersistCloudDrafts();
                }
                catch (Exception error) when (error is RpcException rpcError && (rpcError.Code is "CONFLICT" or "FORBIDDEN"))
                {
                    if (!IsCurrentSurfaceGeneration(context, generation, server, connection))
                    {
                        return;
                    }
                    // Both CONFLICT and FORBIDDEN block the draft instead of ending the loop, so
                    // the remaining drafts are still sent.
                    if (_cloudPending[pair.Key] is JsonObject rejected) rejected["blocked"] = true;
                    _cloudStatus = Localization.T("草稿冲突，已保留本地内容，请在同步设置中选择版本。");
                    PersistCloudDrafts();
                }
            }
        }
        catch (Exception error)
        {
            // Any other error ends the whole run; its message is shown only for the current
            // session but is always logged.
            if (IsCurrentSurfaceGeneration(context, generation, server, connection))
            {
                _cloudStatus = UserError.Format(error);
            }
            AppLog.Write("cloud-sync", error.Message);
        }
        finally
        {
            CompleteCloudSave(saveId);
        }
    }
}
