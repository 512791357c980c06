using System.Text.Json;
using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>
/// Host end of the server-requested audit bracket: what a grant let through, from when to
/// when, and why it ended. Section 4.10 guards nothing inside a covered window, so the host's own
/// record of what it apparently did under a control session has to exist somewhere the host owns.
/// </summary>
/// <remarks>
/// <para>
/// The unit is the grant, not the session. A session comprises every transport kind; a host that
/// granted shell can run several inside one session and pairs each end by its own id. Auditing the
/// session would merge all of them into one row and lose which command the operator intends.
/// </para>
/// <para>
/// The server also receives a <c>control.audit</c> request, but it cannot reconstruct all of this:
/// it sees a relayed revoke, not the operation limit or signed-in idle loss that ended the grant
/// (§4.7). It obtains the whole bracket only when the host ends with an explicit revoke, so the host
/// stores the bracket locally for every exit path and sends the request.
/// </para>
/// <para>
/// Metadata only by construction: grant id, named capabilities, the two instants, the reason, and
/// the protocol, request and worker epoch. It never opens remote capture or input, so recording
/// that a session happened leaves no detail of what the operator typed, which is precisely what
/// we must not record.
/// </para>
/// </remarks>
public sealed record ControlAuditEntry(
    string GrantId,
    string ShareId,
    string HostId,
    string GranteeId,
    ControlCapability Caps,
    DateTimeOffset Started,
    DateTimeOffset Ended,
    ControlRevokeReason Reason,
    int ProtocolVersion = 2,
    long WorkerEpoch = 0,
    string RequestId = "")
{
    /// <summary>How long the grant physically lived. Never negative, so a clock step cannot invert it.</summary>
    public double DurationSeconds => Math.Max(0.0, (Ended - Started).TotalSeconds);
}

/// <summary>
/// Append-only JSONL record of grants, outside the hub database for the same reason as
/// <see cref="ControlRevocations"/>: an incident responder reads it while the server is stopped,
/// by <c>grep</c>, without running application code.
/// </summary>
public sealed class ControlAudit
{
    /// <summary>
    /// Null or empty disables the log: Append writes nothing and Read returns an empty list.
    /// </summary>
    private readonly string? path;
    private readonly IControlLog? logger;

    public ControlAudit(string? path, IControlLog? log = null) { this.path = path; logger = log; }

    public string? Path => path;

    public void Append(ControlAuditEntry entry)
    {
        if (string.IsNullOrEmpty(path)) return;    // disabled
        try
        {
            var node = new JsonObject
            {
                ["grant"] = entry.GrantId,
                ["share"] = entry.ShareId,
                ["host"] = entry.HostId,
                ["grantee"] = entry.GranteeId,
                ["caps"] = ControlCapabilities.Format(entry.Caps),
                ["protocol"] = entry.ProtocolVersion,
                ["request"] = entry.RequestId,
                ["workerEpoch"] = entry.WorkerEpoch,
                ["started"] = entry.Started.ToString("O"),
                ["ended"] = entry.Ended.ToString("O"),
                ["seconds"] = Math.Round(entry.DurationSeconds, 1),
                ["reason"] = ControlReasons.Code(entry.Reason),
            };
            // A bare file name has no directory part, so CreateDirectory is only called when there
            // is one to create.
            string? dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

            // Read parses one JSON object per line, so each record has to stay on a single line
            // ending in a newline.
            System.IO.File.AppendAllText(path, node.ToJsonString(ControlJson.Options) + Environment.NewLine);
        }
        catch (System.IO.IOException ex) { logger?.Write("control-audit", ex.Message); }         // audit is advisory
        catch (UnauthorizedAccessException ex) { logger?.Write("control-audit", ex.Message); }
    }

    public IReadOnlyList<JsonObject> Read(int limit = 200)
    {
        // Created before the try, so a caught read error still returns the entries parsed up to
        // that point.
        var all = new List<JsonObject>();
        if (string.IsNullOrEmpty(path)) return all;
        try
        {
            if (!System.IO.File.Exists(path)) return all;
            foreach (string line in System.IO.File.ReadLines(path))
            {
                // Skips blank lines, such as the empty one after the final newline.
                if (line.Length == 0) continue;
                // A line that parses to something other than an object, or that fails to parse,
                // is skipped, so later lines are still returned.
                try { if (JsonNode.Parse(line) is JsonObject o) all.Add(o); }
                catch (System.Text.Json.JsonException ex) { logger?.Write("control-audit", ex.Message); }
            }
        }
        catch (System.IO.IOException ex) { logger?.Write("control-audit", ex.Message); }
        catch (System.Text.Json.JsonException ex) { logger?.Write("control-audit", ex.Message); }
        // Newest last, and only the tail: this is read from a console, not from SQL.
        if (limit > 0 && all.Count > limit) all.RemoveRange(0, all.Count - limit);
        // A limit of zero or below returns everything. Otherwise, with 250 lines and limit 200,
        // the oldest 50 are dropped.
        return all;
    }
}
