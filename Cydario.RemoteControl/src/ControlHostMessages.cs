/*
 * Converts screen geometry and ping echoes to and from JSON control messages, with the "k" field
 * naming the message kind. EncodeGeometry writes monitors and the captured rectangle under short
 * keys, and TryDecodeGeometry reads those same keys back. EncodePong and TryDecodePong carry one
 * timestamp under "t". Each decoder returns false when the kind does not match or the content
 * fails its checks.
 */
using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// Host->viewer control messages. <c>geom</c> carries the full geometry as
/// physical pixels plus a generation counter, and <c>pong</c> echoes a ping
/// so the viewer derives latency itself.
/// </summary>
public static class ControlHostMessages
{
    /// <summary>
    /// Monitors are written in the order of geometry.Monitors, and the decoder rebuilds the list in
    /// the order it reads them back.
    /// </summary>
    public static JsonObject EncodeGeometry(ScreenGeometry geometry)
    {
        var monitors = new JsonArray();
        foreach (var m in geometry.Monitors)
        {
            monitors.Add(new JsonObject
            {
                ["id"] = m.Id,
                ["x"] = m.X,
                ["y"] = m.Y,
                ["w"] = m.Width,
                ["h"] = m.Height,
                ["dpi"] = m.Dpi,
                ["scale"] = m.Scale,
            });
        }

        return new JsonObject
        {
            ["k"] = "geom",
            ["gen"] = geometry.Gen,
            ["cursorVisible"] = geometry.CursorVisible,
            ["monitors"] = monitors,
            ["captured"] = new JsonObject
            {
                ["monitor"] = geometry.Captured.MonitorId,
                ["x"] = geometry.Captured.X,
                ["y"] = geometry.Captured.Y,
                ["w"] = geometry.Captured.Width,
                ["h"] = geometry.Captured.Height,
                ["frame"] = geometry.Captured.IncludesWindowFrame,
            },
        };
    }

    public static bool TryDecodeGeometry(JsonNode? node, out ScreenGeometry geometry)
    {
        // Geometry is set to Empty before any check, so each early false return still leaves a
        // defined out value.
        geometry = ScreenGeometry.Empty;
        if (node is not JsonObject o
            || ControlJson.Str(o["k"]) != "geom")
        {
            return false;
        }

        var cap = ControlJson.Obj(o["captured"]);
        var capW = ControlJson.Int(cap["w"]);
        var capH = ControlJson.Int(cap["h"]);
        // A zero or negative captured size rejects the whole message before any monitor is parsed.
        if (capW <= 0 || capH <= 0) return false;

        var monitors = new List<MonitorGeometry>();
        foreach (var item in ControlJson.Arr(o["monitors"]))
        {
            // A non-object entry in the monitors array is skipped and does not fail the message.
            if (item is not JsonObject m) continue;
            monitors.Add(new MonitorGeometry(
                Id: ControlJson.Str(m["id"]),
                X: ControlJson.Int(m["x"]),
                Y: ControlJson.Int(m["y"]),
                Width: ControlJson.Int(m["w"]),
                Height: ControlJson.Int(m["h"]),
                Dpi: ControlJson.Int(m["dpi"]),
                Scale: ControlJson.Double(m["scale"], 1d)));
        }

        geometry = new ScreenGeometry(
            Gen: ControlJson.Long(o["gen"]),
            Monitors: monitors,
            Captured: new CapturedRegion(
                MonitorId: ControlJson.Str(cap["monitor"]),
                X: ControlJson.Int(cap["x"]),
                Y: ControlJson.Int(cap["y"]),
                Width: capW,
                Height: capH,
                IncludesWindowFrame: ControlJson.Bool(cap["frame"])),
            CursorVisible: ControlJson.Bool(o["cursorVisible"]));
        return geometry.Captured.IsValid;
    }

    /// <summary>
    /// <paramref name="sentAtMs"/> is the viewer->host ping timestamp echoed
    /// back UNCHANGED; the viewer measures its own round-trip against its own
    /// clock, so host clock skew never enters the latency figure.
    /// </summary>
    public static JsonObject EncodePong(long sentAtMs) => new()
    {
        ["k"] = "pong",
        ["t"] = sentAtMs,
    };

    public static bool TryDecodePong(JsonNode? node, out long sentAtMs)
    {
        sentAtMs = 0;
        if (node is not JsonObject o || ControlJson.Str(o["k"]) != "pong") return false;
        // Passing -1 and requiring a result of at least 0 means a negative timestamp fails the
        // decode. On that failure the out value holds that negative number, not 0.
        sentAtMs = ControlJson.Long(o["t"], -1);
        return sentAtMs >= 0;
    }
}
