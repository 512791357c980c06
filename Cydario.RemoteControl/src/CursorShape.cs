/*
 * Turns cursor images into compact JSON messages for the transport and decides which shapes still
 * need sending. Encode and TryDecode mirror each other, using short keys with the PNG as Base64.
 * TryDecode rejects incomplete, malformed or oversize input. CursorShapePublisher remembers recent
 * shape ids in insertion order, so each shape is sent once until it is evicted or Reset is called.
 */
using System.Text.Json.Nodes;

namespace Cydario.RemoteControl;

/// <summary>送られてきたカーソルの形。</summary>
public sealed record CursorShape(
    string ShapeId, // 形のしるし。同じ形を送り直さないために使う
    int HotspotX, int HotspotY, // ポインターが指す位置
    int Width, int Height, // 画像の大きさ
    byte[] Png)            // 画像の中身
{
}

/// <summary>取り次ぎで送るカーソルの形。</summary>
public static class ControlCursorMessages
{
    /// <summary>形の中身の上限。届いたものを画面に出す前に確かめる。</summary>
    public const int MaxShapeBytes = 256 * 1024;

    /// <summary>送る形にする。</summary>
    public static JsonObject Encode(CursorShape shape) => new()
    {
        ["k"] = "cursor",
        ["id"] = shape.ShapeId,
        ["x"] = shape.HotspotX,
        ["y"] = shape.HotspotY,
        ["w"] = shape.Width,
        ["h"] = shape.Height,
        ["png"] = Convert.ToBase64String(shape.Png),
    };

    /// <summary>届いた形。欠けているときや大きすぎるときは受け取らない。</summary>
    public static bool TryDecode(JsonNode? node, out CursorShape? shape)
    {
        shape = null;
        if (node is not JsonObject obj || Cydario.RemoteControl.Serialization.ControlJson.Str(obj["k"]) != "cursor") return false;
        var id = Cydario.RemoteControl.Serialization.ControlJson.Str(obj["id"]);
        var w = Cydario.RemoteControl.Serialization.ControlJson.Int(obj["w"]);
        var h = Cydario.RemoteControl.Serialization.ControlJson.Int(obj["h"]);
        if (id.Length == 0 || w <= 0 || h <= 0) return false;
        byte[] png;
        // Invalid Base64 is reported as a failed decode instead of an exception.
        try { png = Convert.FromBase64String(Cydario.RemoteControl.Serialization.ControlJson.Str(obj["png"])); }
        catch (FormatException) { return false; }
        // The limit applies to the decoded bytes, so up to 262,144 image bytes are allowed, not
        // Base64 characters.
        if (png.Length == 0 || png.Length > MaxShapeBytes) return false;
        shape = new CursorShape(id,
            Cydario.RemoteControl.Serialization.ControlJson.Int(obj["x"]),
            Cydario.RemoteControl.Serialization.ControlJson.Int(obj["y"]), w, h, png);
        return true;
    }
}

/// <summary>同じ取り次ぎに送ったカーソルの形のしるし。ポインターを動かすたびに形を送らないようにする。</summary>
public sealed class CursorShapePublisher(int capacity = 64)
{
    private readonly HashSet<string> _sent = [];
    private readonly Queue<string> _order = [];

    /// <summary>一度も送っていないときだけ true。送ったことにして記録する。</summary>
    public bool ShouldSend(string? shapeId)
    {
        // Null or empty ids are never sent and never counted.
        if (string.IsNullOrEmpty(shapeId)) return false;
        if (_sent.Contains(shapeId)) return false;
        // Evicts first in, first out. With capacity 2, sending A, B, then C forgets A, so A would
        // be sent again. A capacity below 1 is treated as 1.
        if (_order.Count >= Math.Max(1, capacity)) _sent.Remove(_order.Dequeue());
        _sent.Add(shapeId);
        _order.Enqueue(shapeId);
        SentCount++;
        return true;
    }

    /// <summary>送った形の数。</summary>
    public int SentCount { get; private set; }

    /// <summary>今覚えている形の数。上限を超えないことを調べるために置く。</summary>
    public int Tracked => _sent.Count;

    /// <summary>取り次ぎが張り直されたら覚えたものを捨てる。</summary>
    public void Reset()
    {
        // SentCount keeps its value across Reset.
        _sent.Clear();
        _order.Clear();
    }
}
