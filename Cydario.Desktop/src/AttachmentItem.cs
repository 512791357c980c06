/*
 * Wraps one attachment's JSON in a bindable record that derives its display values (spoiler state,
 * media kind, size text) from that JSON and raises change notifications when access data or reveal
 * state change. Whether a spoiler stays hidden depends on two callbacks set by the creator plus
 * local reveal and suppression flags.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop
{
    public record AttachmentItem(string Name, JsonNode Data) : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private JsonNode? _previewData;
        /// <summary>
        /// Built lazily as a deep copy, so later edits to Data reach bound views only after
        /// UpdateAccess replaces this copy.
        /// </summary>
        public JsonNode PreviewData => _previewData ??= Data.DeepClone();
        internal void UpdateAccess(JsonNode file)
        {
            // Nothing changes and no notification is raised when token, private flag and expiry
            // all match.
            if (Json.Str(Data["_accessToken"]) == Json.Str(file["_accessToken"]) && Json.Bool(Data["_privateAttachment"]) == Json.Bool(file["_privateAttachment"]) && Json.Long(Data["_accessTokenExpiresAt"]) == Json.Long(file["_accessTokenExpiresAt"])) return;
            Data["_accessToken"] = file["_accessToken"]?.DeepClone();
            Data["_privateAttachment"] = file["_privateAttachment"]?.DeepClone();
            Data["_accessTokenExpiresAt"] = file["_accessTokenExpiresAt"]?.DeepClone();
            _previewData = Data.DeepClone();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewData)));
        }
        internal int SourceMessageId { get; init; }
        internal int SourceChannelId { get; init; }
        internal Func<bool>? RevealCurrent { get; init; }
        internal Func<bool>? RevealAutomatic { get; init; }

        public bool IsSpoiler => SpoilerMarkup.IsAttachment(Json.Str(Data["originalName"]));
        /// <summary>
        /// The attachment still belongs to a view that may show it: its message's source has not
        /// turned unreadable.
        /// </summary>
        internal bool IsCurrent() => RevealCurrent?.Invoke() != false;
        private bool _revealed, _automaticSuppressed;
        /// <summary>
        /// A false from RevealCurrent always hides; otherwise a manual Reveal shows it, and without
        /// one it shows only if RevealAutomatic returns true and Conceal did not suppress automatic
        /// reveal.
        /// </summary>
        public bool IsSpoilerHidden => IsSpoiler && (RevealCurrent?.Invoke() == false || !_revealed && (_automaticSuppressed || RevealAutomatic?.Invoke() != true));
        public string SummaryName => IsSpoiler ? Localization.T("剧透附件") : Name;
        public void Reveal()
        {
            // Reveal does nothing while RevealCurrent returns false.
            if (RevealCurrent?.Invoke() == false) return;
            _revealed = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSpoilerHidden)));
        }
        public void Conceal(bool suppressAutomatic = false)
        {
            _revealed = false;
            _automaticSuppressed = suppressAutomatic;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSpoilerHidden)));
        }
        public bool IsMedia => IsImage || IsVideo;
        public bool IsImage => Json.Str(Data["mimeType"]).StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A listed file extension marks video even without a video MIME type; the case of the
        /// extension is ignored.
        /// </summary>
        public bool IsVideo => Json.Str(Data["mimeType"]).StartsWith("video/", StringComparison.OrdinalIgnoreCase) || new[] { ".mp4", ".webm", ".mov", ".mkv", ".avi", ".m4v" }.Contains(Path.GetExtension(Json.Str(Data["originalName"])).ToLowerInvariant());
        /// <summary>
        /// Under 1048576 bytes the size is shown in KB, so 1536 gives "1.5 KB"; 3145728 gives "3.0
        /// MB".
        /// </summary>
        public string Size => Json.Long(Data["size"]) < 1048576 ? $"{Json.Long(Data["size"]) / 1024.0:F1} KB" : $"{Json.Long(Data["size"]) / 1048576.0:F1} MB";
    }

    public record ReactionItem(string Emoji, int Count, string People, bool Own, int MessageId);
}
