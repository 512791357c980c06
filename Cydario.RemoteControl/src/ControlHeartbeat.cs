using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// A host's echo-reply check against a granted worker. Its private kind set forms one closed
/// state machine, so the frame keeps them together here. The envelope names (grant identity)
/// are <see cref="ControlEnvelope"/>'s — one owner for the host↔server-seam envelope — while
/// the kinds, ids and responses below stay with the check they rest on.
/// </summary>
/// <remarks>Reply evidence only, not delivery evidence.</remarks>
public readonly record struct ControlHeartbeatMessage(string GrantId, long WorkerEpoch, long ProbeId, bool IsProbe);

public static class ControlHeartbeat
{
    public const string Probe = "probe";
    public const string Response = "response";

    public static JsonObject EncodeProbe(string grantId, long workerEpoch, long probeId)
        => Encode(grantId, workerEpoch, probeId, Probe);

    public static JsonObject EncodeResponse(string grantId, long workerEpoch, long probeId)
        => Encode(grantId, workerEpoch, probeId, Response);

    private static JsonObject Encode(string grantId, long workerEpoch, long probeId, string kind)
    {
        // The probe fields go in first and the envelope is stamped on top by ControlEnvelope.
        var node = new JsonObject { ["probeId"] = probeId, ["kind"] = kind };
        ControlEnvelope.Write(node, grantId, workerEpoch);
        return node;
    }

    public static bool TryDecode(JsonNode? node, out ControlHeartbeatMessage message)
    {
        // Every false return leaves the message at its default.
        message = default;
        // A frame without a complete grant identity is rejected before any probe field is read.
        if (!ControlEnvelope.TryRead(node, out string grantId, out long epoch)) return false;
        var o = ControlJson.Obj(node);
        // A missing probe id reads as -1 and is rejected, so senders must number probes from zero
        // upward.
        long probeId = ControlJson.Long(o["probeId"], -1);
        string kind = ControlJson.Str(o["kind"], "");
        // The kind must equal "probe" or "response" exactly, including case.
        if (probeId < 0 || kind is not (Probe or Response)) return false;

        // Only two kinds get past the check above, so IsProbe being false means a response.
        message = new ControlHeartbeatMessage(grantId, epoch, probeId, kind == Probe);
        return true;
    }
}
