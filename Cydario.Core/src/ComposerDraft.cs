namespace Cydario.Core;

/// <summary>普通发送草稿；仅在发送完整成功后清除对应字段。</summary>
public sealed record ComposerDraft
{
    public string Text { get; init; } = "";
    public string[] Attachments { get; init; } = [];
    /// <summary>The attachments sent as spoilers; a subset of Attachments.</summary>
    public string[] SpoilerAttachments { get; init; } = [];
    public ComposerMention[] Mentions { get; init; } = [];
    public int? ReplyId { get; init; }
    public string ReplyLabel { get; init; } = "";
    /// <summary>Whether the reply pings the quoted author; a new reply starts with it on.</summary>
    public bool ReplyMention { get; init; } = true;
    /// <summary>Set once the quoted message turned out to be deleted or out of reach.</summary>
    public bool ReplyMissing { get; init; }
    /// <summary>
    /// Mentions are left out of IsEmpty because they only exist inside Text.
    /// </summary>
    public bool IsEmpty => Text.Length == 0 && Attachments.Length == 0 && ReplyId is null;
    public ComposerDraft CompleteSend(ComposerDraft sent) => this with
    {
        Text = Text == sent.Text ? "" : Text,
        Mentions = Text == sent.Text ? [] : Mentions,
        Attachments = Attachments.Except(sent.Attachments, StringComparer.OrdinalIgnoreCase).ToArray(),
        SpoilerAttachments = SpoilerAttachments.Except(sent.Attachments, StringComparer.OrdinalIgnoreCase).ToArray(),
        ReplyId = ReplyId == sent.ReplyId ? null : ReplyId,
        ReplyLabel = ReplyId == sent.ReplyId ? "" : ReplyLabel,
    };
}
