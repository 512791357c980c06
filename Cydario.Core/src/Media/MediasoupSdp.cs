/*
 * Converts between SDP text and JSON RTP descriptions built from a router's codecs and header
 * extensions and a transport's ICE, DTLS and candidate data. Answer turns an offer into a
 * receive-only answer, and Offer builds a sendonly offer from received media parameters. Both use
 * Header for the session part, then add one bundled section per media in input order, each
 * repeating the lines written by Transport. Dtls and Rtp read a fingerprint, SSRC, cname and
 * extmap lines back out of SDP text.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cydario.Core.Media;

public static class MediasoupSdp
{
    /// <summary>
    /// Mid becomes the a=mid value and part of the msid, and Kind is the m= media type. Offer reads
    /// codecs, headerExtensions, encodings and rtcp from Parameters.
    /// </summary>
    public record ReceiveMedia(string Mid, string Kind, JsonNode Parameters);

    public static readonly JsonObject OpusCodec = Json.Node(new {
        mimeType="audio/opus", preferredPayloadType=111, clockRate=48000, channels=2,
        parameters=new Dictionary<string, object?>{ ["useinbandfec"] = 1, ["stereo"] = 1 }, rtcpFeedback=Array.Empty<object>()}).AsObject();

    public static readonly JsonObject H264Codec = Json.Node(new {
        mimeType="video/H264", preferredPayloadType=102, clockRate=90000,
        parameters=new Dictionary<string, object?>{ ["packetization-mode"] = 1, ["level-asymmetry-allowed"] = 1, ["profile-level-id"] = "42e01f" },
        rtcpFeedback=new[]{ new { type="nack", parameter="" }, new { type="nack", parameter="pli" } }}).AsObject();

    public static JsonObject Capabilities(JsonNode router)
    {
        var codecs = new JsonArray();
        foreach (JsonNode? codec in Json.Arr(router["codecs"]))
        {
            // A null entry gives a null mime, which matches no pattern and is skipped. Lowercasing
            // lets "video/H264" match.
            string? mime = codec is null ? null : Json.Str(codec["mimeType"]).ToLowerInvariant();
            if (mime is "audio/opus" or "video/h264" or "video/vp8" or "video/vp9")
            {
                // The clone keeps the router node unchanged, since a JsonNode can have only one
                // parent.
                JsonObject c = codec!.DeepClone().AsObject();
                // Video codecs get nack, nack pli and ccm fir feedback, and audio gets none,
                // whatever the router listed.
                c["rtcpFeedback"] = mime.StartsWith("video/", StringComparison.Ordinal)
                    ? Json.Node(new[]{ new { type="nack", parameter="" }, new{ type="nack", parameter="pli"}, new{ type="ccm", parameter="fir"} })
                    : new JsonArray();
                codecs.Add(c);
            }
        }
        var headers = new JsonArray();
        // Only the abs-capture-time extension is kept. Null entries compare as "" and are dropped.
        foreach (JsonNode? ext in Json.Arr(router["headerExtensions"]).Where(e =>
            (e is null ? "" : Json.Str(e["uri"])) == "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time"))
            headers.Add(ext!.DeepClone());
        return new JsonObject { ["codecs"] = codecs, ["headerExtensions"] = headers };
    }

    /// <summary>
    /// The session version comes from revision, while the origin id stays fixed. BUNDLE lists mids
    /// in the order given.
    /// </summary>
    private static StringBuilder Header(JsonNode transport, IEnumerable<string> mids, int revision)
        => new($"v=0\r\no=- 731731 {revision} IN IP4 0.0.0.0\r\ns=Cydario Native\r\nt=0 0\r\na=ice-lite\r\na=group:BUNDLE {string.Join(' ', mids)}\r\na=msid-semantic: WMS *\r\n");

    private static void Transport(StringBuilder b, JsonNode transport)
    {
        JsonNode? ice = transport["iceParameters"];
        b.Append($"a=ice-ufrag:{(ice is null ? null : Json.Str(ice["usernameFragment"]))}\r\na=ice-pwd:{(ice is null ? null : Json.Str(ice["password"]))}\r\n");
        // A sha-256 fingerprint is preferred, and otherwise the first one is used. With none, the
        // line has an empty algorithm and value.
        JsonNode? fingerprint = Json.Arr(transport["dtlsParameters"]?["fingerprints"]).FirstOrDefault(f => (f is null ? "" : Json.Str(f["algorithm"])) == "sha-256")
            ?? transport["dtlsParameters"]?["fingerprints"]?[0];
        b.Append($"a=fingerprint:{(fingerprint is null ? "" : Json.Str(fingerprint["algorithm"]))} {(fingerprint is null ? "" : Json.Str(fingerprint["value"]))}\r\na=setup:passive\r\n");
        foreach (JsonNode? c in Json.Arr(transport["iceCandidates"]))
        {
            string? protocol = c is null ? null : Json.Str(c["protocol"], "udp");
            // The component is always 1. Missing fields default to foundation "1", protocol udp
            // and type host.
            b.Append($"a=candidate:{(c is null ? null : Json.Str(c["foundation"], "1"))} 1 {protocol} {(c is null ? (long?)null : Json.Long(c["priority"]))} {(c is null ? "" : Json.Str(c["ip"]))} {(c is null ? (int?)null : Json.Int(c["port"]))} typ {(c is null ? null : Json.Str(c["type"], "host"))}");
            // Only TCP candidates get tcptype, which defaults to passive.
            if (protocol == "tcp") b.Append($" tcptype {(c is null ? null : Json.Str(c["tcpType"], "passive"))}");
            b.Append("\r\n");
        }
        b.Append("a=end-of-candidates\r\n");
    }

    public static string Answer(string offer, JsonNode transport)
    {
        // Splitting at line-start "m=" removes that prefix, and Skip(1) drops the session part.
        // For example, "v=0…m=audio…m=video…" gives two sections, each with "m=" restored.
        List<string> sections = Regex.Split(offer, @"(?m)^m=").Skip(1).Select(x => "m=" + x).ToList();
        // A section without a=mid adds an empty entry to BUNDLE.
        List<string> mids = [.. sections.Select(s => Regex.Match(s, @"(?m)^a=mid:([^\r\n]+)").Groups[1].Value)];
        StringBuilder b = Header(transport, mids, 1);
        foreach (string s in sections)
        {
            string[] lines = s.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            // Port 9 replaces the offered port, because the candidate lines carry the real
            // addresses.
            first[1] = "9";
            b.Append(string.Join(' ', first)).Append("\r\nc=IN IP4 0.0.0.0\r\n");
            Transport(b, transport);
            // Only mid, rtpmap, fmtp and extmap lines are copied, so all offered codecs are
            // accepted as-is. Offered ssrc, direction and rtcp-fb lines are dropped.
            foreach (string line in lines.Where(l => l.StartsWith("a=mid:") || l.StartsWith("a=rtpmap:") ||
                                                      l.StartsWith("a=fmtp:") || l.StartsWith("a=extmap:")))
                b.Append(line).Append("\r\n");
            b.Append("a=recvonly\r\na=rtcp-mux\r\na=rtcp-rsize\r\n");
        }
        return b.ToString();
    }

    public static string Offer(JsonNode transport, IReadOnlyList<ReceiveMedia> media, int revision)
    {
        StringBuilder b = Header(transport, media.Select(m => m.Mid), revision);
        foreach (ReceiveMedia item in media)
        {
            JsonArray codecs = Json.Arr(item.Parameters["codecs"]);
            // Payload types are listed in codec order, matching the rtpmap lines written below.
            b.Append($"m={item.Kind} 9 UDP/TLS/RTP/SAVPF {string.Join(' ', codecs.Select(c => c is null ? (int?)null : Json.Int(c["payloadType"])))}\r\nc=IN IP4 0.0.0.0\r\n");
            Transport(b, transport);
            b.Append($"a=mid:{item.Mid}\r\na=sendonly\r\na=rtcp-mux\r\na=rtcp-rsize\r\na=msid:cydario{item.Mid} track{item.Mid}\r\n");
            foreach (JsonNode? c in codecs)
            {
                int? pt = c is null ? null : Json.Int(c["payloadType"]);
                int channels = c is null ? 1 : Json.Int(c["channels"], 1);
                // The encoding name is the part after the last '/', and audio also gets the
                // channel count, which defaults to 1. For example, "a=rtpmap:111 opus/48000/2".
                b.Append($"a=rtpmap:{pt} {Json.Str(c?["mimeType"]).Split('/').Last()}/{(c is null ? (int?)null : Json.Int(c["clockRate"]))}{(item.Kind == "audio" ? "/" + channels : "")}\r\n");
                var parameters = Json.Obj(c?["parameters"]);
                // Parameters are joined as key=value pairs with ';', such as
                // "useinbandfec=1;stereo=1". An empty or missing object writes no fmtp line.
                if (parameters?.Count > 0) b.Append($"a=fmtp:{pt} {string.Join(';', parameters.Select(p => p.Key + "=" + p.Value))}\r\n");
                foreach (JsonNode? f in Json.Arr(c?["rtcpFeedback"])) b.Append($"a=rtcp-fb:{pt} {Json.Str(f?["type"])} {Json.Str(f?["parameter"])}\r\n");
            }
            JsonNode? rtcp = item.Parameters["rtcp"];
            // When rtcp is present but has no cname, "cydario" is used; when rtcp is missing
            // entirely the cname is empty.
            string? cname = rtcp is null ? null : Json.Str(rtcp["cname"], "cydario");
            foreach (JsonNode? x in Json.Arr(item.Parameters["headerExtensions"]))
                b.Append($"a=extmap:{(x is null ? (int?)null : Json.Int(x["id"]))} {Json.Str(x?["uri"])}\r\n");
            // Each encoding writes two ssrc lines that share the cname and the msid.
            foreach (JsonNode? e in Json.Arr(item.Parameters["encodings"]))
                b.Append($"a=ssrc:{(e is null ? (long?)null : Json.Long(e["ssrc"]))} cname:{cname}\r\na=ssrc:{(e is null ? (long?)null : Json.Long(e["ssrc"]))} msid:cydario{item.Mid} track{item.Mid}\r\n");
        }
        return b.ToString();
    }

    public static JsonObject Dtls(string localSdp)
    {
        // Only the first fingerprint line is used. Group 1 is the algorithm up to the space, and
        // group 2 is the rest of the line.
        Match m = Regex.Match(localSdp, @"a=fingerprint:([^ ]+) ([^\r\n]+)");
        if (!m.Success) throw new IOException(Localization.T("原生音视频没有生成安全连接指纹。"));
        return Json.Node(new {role="client", fingerprints=new[]{new{algorithm=m.Groups[1].Value, value=m.Groups[2].Value}}}).AsObject();
    }

    public static JsonObject Rtp(string offer, int mediaIndex, JsonObject codec)
    {
        // mediaIndex is zero-based over the m= sections, and an index past the end makes ElementAt
        // throw.
        string media = Regex.Split(offer, @"(?m)^m=").Skip(1).ElementAt(mediaIndex);
        // Only the first ssrc line that carries a cname is used, so one encoding results.
        Match ssrc = Regex.Match(media, @"a=ssrc:(\d+) cname:([^\r\n]+)");
        if (!ssrc.Success) throw new IOException(Localization.T("原生音视频轨道没有 SSRC。"));
        // The codec is deep-cloned so the shared static objects are never reparented. rtcp mux and
        // reduced size match the rtcp-mux and rtcp-rsize lines.
        return Json.Node(new {
            codecs = new[] { codec.DeepClone() },
            headerExtensions = Regex.Matches(media, @"a=extmap:(\d+) ([^\r\n]+)").Select(m => new { id=int.Parse(m.Groups[1].Value), uri=m.Groups[2].Value, encrypt=false, parameters=new{} }).ToArray(),
            encodings = new[]{ new { ssrc = uint.Parse(ssrc.Groups[1].Value) } },
            rtcp = new { cname=ssrc.Groups[2].Value, reducedSize=true, mux=true }
        }).AsObject();
    }
}
