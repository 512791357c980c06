/*
 * Turns user input into a checked poll request body, parses and checks the server's poll state
 * into a PollView, and paces poll re-reads. A view from Read feeds ValidateSelection, which checks
 * chosen option ids before a vote is sent. PollReadBudget keeps token state between calls.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed record PollAnswerDraft(string Text, string Emoji = "");

public static class PollDraft
{
    /// <summary>
    /// Create accepts only these durations, in minutes. Any other value throws.
    /// </summary>
    public static readonly int[] Durations = [60, 240, 480, 1440, 4320, 10080];

    public static JsonObject Create(
        string question,
        IEnumerable<PollAnswerDraft> answers,
        bool multiple,
        int duration)
    {
        // Trimming happens before the length checks, so a question or answer made only of
        // whitespace fails as length 0.
        question = question.Trim();
        var options = answers.Select(a => new PollAnswerDraft(a.Text.Trim(), a.Emoji.Trim())).ToArray();
        if (question.Length is < 1 or > 300)
            throw new ArgumentException(Localization.T("投票问题须为 1 至 300 个字符。"));
        if (options.Length is < 2 or > 10)
            throw new ArgumentException(Localization.T("投票须有 2 至 10 个答案。"));
        if (options.Any(a => a.Text.Length is < 1 or > 100 || a.Emoji.Length > 64))
            throw new ArgumentException(Localization.T("每个答案须为 1 至 100 个字符，表情最多 64 个字符。"));
        // Record equality compares trimmed text and emoji together. Two ("Yes", "") answers are
        // rejected, but "Yes" with an emoji and "Yes" without one both pass.
        if (options.Distinct().Count() != options.Length)
            throw new ArgumentException(Localization.T("投票答案不能完全相同。"));
        if (!Durations.Contains(duration))
            throw new ArgumentException(Localization.T("请选择有效的投票时长。"));
        return new()
        {
            ["question"] = question,
            ["options"] = new JsonArray(options.Select(a => new JsonObject
            {
                ["text"] = a.Text,
                ["emoji"] = a.Emoji
            }).ToArray()),
            ["allowMultiple"] = multiple,
            ["durationMinutes"] = duration
        };
    }
}

public sealed record PollAnswer(int Id, string Text, string Emoji, int Votes);

public sealed record PollView(
    string Question,
    IReadOnlyList<PollAnswer> Options,
    bool AllowMultiple,
    long ExpiresAt,
    bool Closed,
    int Revision,
    int TotalVoters,
    IReadOnlySet<int> SelectedOptionIds,
    bool CanVote,
    bool CanEnd)
{
    /// <summary>
    /// The poll counts as closed once the server flags it or once now reaches ExpiresAt.
    /// </summary>
    public bool IsClosed(long now) => Closed || ExpiresAt <= now;
    /// <summary>
    /// With no voters the share is 0 instead of a division by zero. Otherwise 3 votes out of 4
    /// voters gives 75, clamped to 0–100.
    /// </summary>
    public double Percentage(PollAnswer answer) => TotalVoters <= 0 ? 0
        : Math.Clamp(answer.Votes * 100d / TotalVoters, 0, 100);

    public static PollView Read(JsonNode state)
    {
        var question = Json.Str(state["question"]);
        var options = Json.Arr(state["options"]).OfType<JsonObject>()
            .Select(o => new PollAnswer(
                Json.Int(o["id"]),
                Json.Str(o["text"]),
                Json.Str(o["emoji"]),
                Json.Int(o["votes"]))).ToArray();
        var expires = Json.Long(state["expiresAt"]);
        var voters = Json.Int(state["totalVoters"]);
        var revision = Json.Int(state["revision"]);
        // Server state must meet the draft limits, plus unique option ids from 1 to 10,
        // non-negative counts and a bounded expiry. Any breach throws instead of returning partial
        // data.
        var invalid = question.Length is < 1 or > 300
               || options.Length is < 2 or > 10
               || options.Any(o => o.Id is < 1 or > 10
                                   || o.Text.Length is < 1 or > 100
                                   || o.Emoji.Length > 64
                                   || o.Votes < 0)
               || options.Select(o => o.Id).Distinct().Count() != options.Length
               || expires is < 0 or > 253_402_300_799_999L
               || voters < 0 || revision < 0;
        if (invalid)
            throw new InvalidOperationException(Localization.T("服务器返回的投票数据无效。"));
        var ids = options.Select(o => o.Id).ToHashSet();
        // Selected ids that match no option are dropped quietly instead of failing the read.
        var selected = Json.Arr(state["selectedOptionIds"])
            .Select(n => Json.Int(n)).Where(ids.Contains).ToHashSet();
        return new(question, options, Json.Bool(state["allowMultiple"]),
            expires, Json.Bool(state["closed"]) || state["closedAt"] != null,
            revision, voters, selected,
            Json.Bool(state["canVote"]), Json.Bool(state["canEnd"]));
    }

    public int[] ValidateSelection(IEnumerable<int> selection, long now)
    {
        if (!CanVote || IsClosed(now))
            throw new InvalidOperationException(Localization.T("此投票当前无法投票或撤票。"));
        // Duplicates collapse, so [2, 2] is one choice in a single-choice poll. An empty selection
        // passes and returns an empty array.
        var ids = selection.Distinct().ToArray();
        if (ids.Any(id => Options.All(o => o.Id != id)) || (!AllowMultiple && ids.Length > 1))
            throw new ArgumentException(Localization.T("请选择有效的投票答案。"));
        return ids;
    }
}

/// <summary>
/// Token bucket that holds at most 10 reads and refills one token per 650 units of the caller's
/// clock.
/// </summary>
public sealed class PollReadBudget
{
    private double _tokens = 10;
    private long? _last;
    public int TakeOrDelay(long now)
    {
        // The first call has no earlier time, so it spends from the initial full bucket. A clock
        // that goes backwards adds nothing.
        if (_last is { } last)
            _tokens = Math.Min(10, _tokens + Math.Max(0, now - last) / 650d);
        _last = now;
        if (_tokens >= 1) { _tokens -= 1; return 0; }
        // Returns the wait until a whole token exists. With 0.4 tokens left this is (1 − 0.4) ×
        // 650 = 390. A return of 0 means the read may go ahead now.
        return Math.Max(1, (int)Math.Ceiling((1 - _tokens) * 650));
    }
}
