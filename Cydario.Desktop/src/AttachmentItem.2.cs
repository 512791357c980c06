/*
 * Derives the media kind and a readable size from an attachment's JSON metadata.
 */
using System.IO;
using System.Text.Json.Nodes;
using static Cydario.Core.Json;

namespace Cydario.Desktop;

public record AttachmentItem(string Name, JsonNode? Data)
{
    public bool IsMedia => IsImage || IsVideo;
    public bool IsImage => Str(Data["mimeType"]).StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Video is detected by MIME type, or else by the lowercased extension of the original name.
    /// </summary>
    public bool IsVideo => Str(Data["mimeType"]).StartsWith("video/", StringComparison.OrdinalIgnoreCase)
        || new[] { ".mp4", ".webm", ".mov", ".mkv", ".avi", ".m4v" }.Contains(Path.GetExtension(Str(Data["originalName"])).ToLowerInvariant());
    /// <summary>
    /// Below 1048576 bytes the size is shown in KB, otherwise in MB, with one decimal: 2097152
    /// gives 2.0 MB.
    /// </summary>
    public string Size => Long(Data["size"]) < 1048576 ? $"{Long(Data["size"]) / 1024.0:F1} KB" : $"{Long(Data["size"]) / 1048576.0:F1} MB";
}
