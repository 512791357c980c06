/*
 * Builds and parses the JSON lease messages. Encode and EncodeAccept write their own fields first
 * and then hand the object to ControlEnvelope.Write, which adds the grant id and worker epoch.
 * TryDecode checks that envelope before reading any lease field. It accepts only the proposed and
 * committed phases, so an accept message never decodes through it.
 */
using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

public readonly record struct ControlLeaseMessage(string GrantId, long WorkerEpoch, ControlLeasePhase Phase, long LeaseVersion, long LeaseDurationMs);

public static class ControlLease
{
    public const string Proposed = "proposed";
    public const string Committed = "committed";

    public static JsonObject Encode(string grantId, long workerEpoch, ControlLeasePhase phase, long leaseVersion, long leaseDurationMs)
    {
        var obj = new JsonObject
        {
            ["phase"] = phase == ControlLeasePhase.Proposed ? Proposed : Committed,
            ["leaseVersion"] = leaseVersion,
            ["leaseDurationMs"] = leaseDurationMs,
        };
        ControlEnvelope.Write(obj, grantId, workerEpoch);
        return obj;
    }

    /// <summary>Host accepts a received grant.</summary>
    public static JsonObject EncodeAccept(string grantId, long workerEpoch, long leaseVersion)
    {
        var obj = new JsonObject { ["phase"] = "accept", ["leaseVersion"] = leaseVersion };
        ControlEnvelope.Write(obj, grantId, workerEpoch);
        return obj;
    }

    public static bool TryDecode(JsonNode? node, out ControlLeaseMessage message)
    {
        // Every false return leaves message at its default value.
        message = default;
        if (!ControlEnvelope.TryRead(node, out var grantId, out var workerEpoch)) return false;
        var obj = ControlJson.Obj(node);
        // Any phase string other than the two constants maps to null, so the message is rejected.
        var phase = ControlJson.Str(obj["phase"], "") switch { Proposed => ControlLeasePhase.Proposed, Committed => ControlLeasePhase.Committed, _ => (ControlLeasePhase?)null };
        if (phase is null) return false;
        var version = ControlJson.Long(obj["leaseVersion"], -1);
        var duration = ControlJson.Long(obj["leaseDurationMs"], -1);
        // Missing fields fall back to -1 and fail here; version 0 is allowed, but a duration of 0
        // is rejected.
        if (version < 0 || duration <= 0) return false;
        message = new ControlLeaseMessage(grantId!, workerEpoch, phase.Value, version, duration);
        return true;
    }
}
