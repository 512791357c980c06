/*
 * Checks a server's latest.json manifest for a newer Windows installer, then downloads it and
 * checks its hash. CheckAsync fetches the manifest and passes it to Parse, which rejects any entry
 * whose installer URL, hash, size or channel is out of bounds. It then compares the parsed version
 * with the running one through Ok. DownloadAsync writes the installer to a uniquely named partial
 * file and keeps it only after VerifyAsync confirms the declared size and SHA-256. Both network
 * methods throw while ControlLabProfile.Enabled is set.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public static class DesktopUpdate
{
    public static string DisplayVersion(Version version, bool preview)
    {
        return preview
            ? $"{version.ToString(3)} Preview {Math.Max(1, version.Revision)} · {(Localization.Language == "zh" ? "内测版" : "Internal test")}"
            : version.Revision != 0 ? version.ToString() : version.ToString(3);
    }

    public static DesktopRelease Parse(JsonNode data, Uri origin)
    {
        // Build < 0 means only major.minor was given; at least three components are required.
        if (!Version.TryParse(Json.Str(data["version"], ""), out var version) || version.Build < 0)
        {
            throw new IOException(Localization.T("更新版本信息无效。"));
        }
        // A relative url resolves against origin. It must then equal the exact path for this
        // version, such as /downloads/windows/native/Cydario.Native-2.1.0-Setup.exe, on the same
        // https host with no credentials, query or fragment.
        var uri = new Uri(origin, Json.Str(data["url"], ""));
        var expected = $"/downloads/windows/native/Cydario.Native-{version}-Setup.exe";
        var sha = Json.Str(data["sha256"], "");
        var size = Json.Long(data["size"], 0);
        // The hash must be exactly 64 hex digits in either case, and the size must be 1 to
        // 600,000,000 bytes; that size later caps the download.
        if (origin.Scheme != "https" || uri.Scheme != "https" || uri.Authority != origin.Authority
            || uri.AbsolutePath != expected || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || sha.Length != 64 || !sha.All(Uri.IsHexDigit) || size <= 0 || size > 600_000_000L)
        {
            throw new IOException(Localization.T("更新安装包信息无效。"));
        }
        var channel = Json.Str(data["channel"], "");
        if (channel is not ("" or "stable" or "preview"))
        {
            throw new IOException(Localization.T("更新版本信息无效。"));
        }
        return new DesktopRelease(version, uri, sha, size, Json.Str(data["notes"], ""), channel == "preview");
    }

    public static async Task<DesktopRelease?> CheckAsync(HttpClient http, Uri origin, Version current,
        CancellationToken cancellationToken = default, bool currentIsPreview = false)
    {
        if (ControlLabProfile.Enabled) throw new InvalidOperationException(ControlLabProfile.UpdatesDisabledMessage);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(origin, "/downloads/windows/native/latest.json?check=" + Guid.NewGuid().ToString("N")));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new IOException(Localization.T("服务器暂未提供更新清单，无法确认最新版本。"));
        }
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (text.Length > 64_000) throw new IOException(Localization.T("更新信息过长。"));
        var release = Parse(JsonNode.Parse(text) ?? throw new IOException(Localization.T("更新信息为空。")), origin);
        var comparison = Ok(release.Version).CompareTo(Ok(current));
        // Moving from a preview to the stable release of the same major.minor.build is always
        // offered, even though stable 2.1.0 compares lower than preview 2.1.0.3. This check must
        // stay before the throw below.
        if (currentIsPreview && !release.IsPreview && release.Version.Major == current.Major
            && release.Version.Minor == current.Minor && release.Version.Build == current.Build)
        {
            return release;
        }
        // A manifest older than the running build throws; an equal version returns null.
        if (comparison < 0) throw new IOException(Localization.T("服务器更新清单早于当前版本，暂时无法确认是否为最新。"));
        return comparison > 0 ? release : null;
    }

    public static async Task<bool> VerifyAsync(string path, DesktopRelease release, CancellationToken cancellationToken = default)
    {
        // The length check avoids hashing a wrong-sized file. Convert.ToHexString yields
        // uppercase, hence the case-insensitive comparison.
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size) return false;
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken));
        return actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> DownloadAsync(HttpClient http, DesktopRelease release, string directory,
        CancellationToken cancellationToken = default)
    {
        if (ControlLabProfile.Enabled) throw new InvalidOperationException(ControlLabProfile.UpdatesDisabledMessage);
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, $"Cydario.Native-{release.Version}-Setup.exe");
        if (await VerifyAsync(final, release, cancellationToken)) return final;
        // The GUID keeps partial names unique, and FileMode.CreateNew fails rather than overwrite
        // an existing file.
        var partial = final + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked only when sent; the running total below enforces the size
            // either way.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            {
                throw new IOException(Localization.T("更新安装包长度不符。"));
            }
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    total += read;
                    if (total > release.Size) throw new IOException(Localization.T("更新安装包超过声明大小。"));
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            // The inner using block has already closed the target, so the data is flushed before
            // the file is reopened for hashing and moved.
            if (!await VerifyAsync(partial, release, cancellationToken))
            {
                throw new IOException(Localization.T("更新安装包校验失败，请重新检查更新。"));
            }
            File.Move(partial, final, true);
            return final;
        }
        finally
        {
            // On success the moved partial no longer exists; on any exception or cancellation it
            // is removed.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    internal static Version Ok(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
}
