using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// The grant scope of the host lifecycle envelope. It is deliberately only an identity carried by
/// lifecycle messages — it owns no capture or input behaviour — and it is defined once
/// here, because probe, consent, readiness and span all carry it, and each of them opening
/// its own frame's property names is how the same word drifts between two readings of it.
/// </summary>
public static class ControlEnvelope
{
    /// <summary>Stamps a lifecycle frame.</summary>
    public static void Write(JsonObject frame, string grantId, long workerEpoch)
    {
        // TryRead reads these same two keys, so both sides of the envelope stay in step.
        frame["grantId"] = grantId;
        frame["workerEpoch"] = workerEpoch;
    }

    /// <summary>
    /// Returns whether the envelope is present and, if so, its values. Absence is answered
    /// <em>typed</em> rather than with zeros: consent refuses a grantless frame
    /// (<c>GrantScope.IsBoundTo</c>), whereas the supervisor treats one as a protocol error — and an invented epoch or
    /// an empty id would let an absent envelope either pass for a real one or quote one that
    /// does not exist.
    /// </summary>
    public static bool TryRead(JsonNode? node, out string grantId, out long workerEpoch)
    {
        var o = ControlJson.Obj(node);
        grantId = ControlJson.Str(o["grantId"], "");
        // A frame that explicitly carries a negative epoch reads the same as one with none at all.
        workerEpoch = ControlJson.Long(o["workerEpoch"], -1);    // below any granted epoch
        // Both parts are required. On false the out values still hold "" and -1, so callers must
        // check the result rather than the values.
        return grantId.Length > 0 && workerEpoch >= 0;
    }
}
