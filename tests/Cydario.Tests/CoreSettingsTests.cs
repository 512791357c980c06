using System.Security.Cryptography;
using Cydario.Core;
using Xunit;

namespace Cydario.Tests;

public class CoreSettingsTests
{
    [Fact]
    public void SavesAndLoadsSettings()
    {
        // Settings live under the per-user data folder, which XDG_DATA_HOME places on Linux.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.Equal(Settings.DefaultServer, Settings.Load().Server);
            var settings = new Settings { Server = ServiceEndpoints.Legacy, ShareFps = 120, SpoilerDisplay = "odd", DefaultNotificationMode = MessageNotificationMode.Mentions, Encoder = "h264_qsv" };
            settings.MutedChannels.Add(4);
            settings.SetUserVolume("https://chat.example", 7, "audio", 1.5f);
            settings.Save();

            var loaded = Settings.Load();
            Assert.Equal((ServiceEndpoints.Api, 60, "click", MessageNotificationMode.Mentions, "h264_qsv"),
                (loaded.Server, loaded.ShareFps, loaded.SpoilerDisplay, loaded.DefaultNotificationMode, loaded.Encoder));
            Assert.Contains(4, loaded.MutedChannels);
            Assert.Equal(settings.GetUserVolume("https://chat.example", 7, "audio"), loaded.GetUserVolume("https://chat.example/", 7, "audio"));

            File.WriteAllText(Path.Combine(Settings.DataDirectory, "settings.json"), "{ broken");
            Assert.Equal(Settings.DefaultServer, Settings.Load().Server);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task CachesDownloadedImages()
    {
        await using var server = new TestServer();
        var image = new byte[] { 1, 2, 3 };
        server.Http("GET /public/a.png", request => request.Headers.TryGetValue("authorization", out var bearer) && bearer == "Bearer t"
            ? new TestServer.Response(200, ContentType: "image/png", Data: image) : new TestServer.Response(401));
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var http = new HttpClient();
            var cache = new ImageDownloadCache(http, directory);
            var uri = new Uri(server.Address + "/public/a.png");
            Assert.Null(cache.TryGetCached(uri, "s"));
            Assert.Equal(image, await cache.GetAsync(uri, "s", "t"));
            Assert.Equal(image, cache.TryGetCached(uri, "s"));
            Assert.Null(cache.TryGetCached(uri, "other"));
            Assert.Equal(image, await cache.GetAsync(uri, "s"));
            Assert.Single(server.Calls);
            cache.Invalidate(uri, "s");
            Assert.Null(cache.TryGetCached(uri, "s"));
            await Assert.ThrowsAsync<RpcException>(() => cache.GetAsync(uri, "s"));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void ShipsTheEnglishStrings() =>
        Assert.Equal("Cydario remote control isolated beta", Localization.EnglishStrings["Cydario 远程控制隔离测试版"]);

    [Fact]
    public async Task ChecksForAndDownloadsAnUpdate()
    {
        await using var server = new TestServer();
        var installer = RandomNumberGenerator.GetBytes(4096);
        var manifest = new { version = "2.1.0", url = "/downloads/windows/native/Cydario.Native-2.1.0-Setup.exe", sha256 = Convert.ToHexString(SHA256.HashData(installer)), size = installer.Length, notes = "Fixes", channel = "stable" };
        server.Http("GET /downloads/windows/native/latest.json", _ => TestServer.Json(manifest));
        server.Http("GET /downloads/windows/native/Cydario.Native-2.1.0-Setup.exe", _ => new TestServer.Response(200, ContentType: "application/octet-stream", Data: installer));
        using var http = new HttpClient();
        var origin = new Uri(server.Address);

        var release = await DesktopUpdate.CheckAsync(http, origin, new Version(2, 0, 9));
        Assert.Equal((new Version(2, 1, 0), "Fixes", false), (release!.Version, release.Notes, release.IsPreview));
        Assert.Null(await DesktopUpdate.CheckAsync(http, origin, new Version(2, 1, 0)));
        await Assert.ThrowsAsync<IOException>(() => DesktopUpdate.CheckAsync(http, origin, new Version(2, 2, 0)));
        Assert.NotNull(await DesktopUpdate.CheckAsync(http, origin, new Version(2, 1, 0, 3), currentIsPreview: true));

        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = await DesktopUpdate.DownloadAsync(http, release, directory);
            Assert.Equal(installer, File.ReadAllBytes(path));
            installer[0] ^= 1;
            File.Delete(path);
            await Assert.ThrowsAsync<IOException>(() => DesktopUpdate.DownloadAsync(http, release, directory));
            Assert.Empty(Directory.GetFiles(directory));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void RejectsUpdateManifestsOutOfBounds()
    {
        var origin = new Uri("https://chat.example");
        System.Text.Json.Nodes.JsonNode Manifest(string version = "2.1.0", string url = "/downloads/windows/native/Cydario.Native-2.1.0-Setup.exe", string channel = "stable", long size = 10) =>
            Json.Node(new { version, url, sha256 = new string('a', 64), size, channel })!;
        Assert.Equal(10, DesktopUpdate.Parse(Manifest(), origin).Size);
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(version: "2.1"), origin));
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(url: "https://evil.example/downloads/windows/native/Cydario.Native-2.1.0-Setup.exe"), origin));
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(url: "/downloads/windows/native/Cydario.Native-2.1.0-Setup.exe?x=1"), origin));
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(size: 600_000_001), origin));
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(channel: "nightly"), origin));
        Assert.Throws<IOException>(() => DesktopUpdate.Parse(Manifest(), new Uri("http://chat.example")));
    }
}
