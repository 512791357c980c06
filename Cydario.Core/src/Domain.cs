/*
 * Stores user preferences as JSON in a per-user local app-data folder, keeps a short bounded list
 * of transient notices, and appends diagnostic lines to a size-rotated log in that same folder.
 * Settings.Load reads settings.json and falls back to defaults on read, access or JSON errors, and
 * Save writes through a temporary file. The login token is held only in protected, base64 form,
 * through SetToken and GetToken. AppLog and Settings share the DataDirectory path, and AppLog
 * serializes writers with a lock.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cydario.Core;

public sealed class Settings
{
    public const string DefaultServer = "https://api.service.example";
    private string _server = DefaultServer;
    private int _shareFps = 60;
    private int _shareBitrateKbps = 6000;
    /// <summary>
    /// Every assignment runs through ServiceEndpoints.MigrateServer, including the one made when
    /// settings.json is deserialized, so the stored value can differ from the one assigned.
    /// </summary>
    public string Server { get => _server; set => _server = ServiceEndpoints.MigrateServer(value); }
    public string Language { get; set; } = "system";
    public string TranslationLanguage { get; set; } = "";
    /// <summary>
    /// Only "zh-Hans" and "en" are kept as explicit choices. Any other value, including the empty
    /// default, follows the UI language: "zh" maps to "zh-Hans" and everything else maps to "en".
    /// For example, "fr" with a "zh" UI gives "zh-Hans".
    /// </summary>
    public string GetTranslationTarget() => TranslationLanguage switch
    {
        "zh-Hans" or "en" => TranslationLanguage,
        _ => Localization.Language == "zh" ? "zh-Hans" : "en"
    };
    public string Identity { get; set; } = "";
    public string? ProtectedToken { get; set; }
    public string? InputDevice { get; set; }
    public string? OutputDevice { get; set; }
    public int ShareHeight { get; set; } = 1080;
    public int ShareFps
    {
        get => _shareFps;
        // Out-of-range values are clamped rather than rejected, so 120 becomes 60 and 15 becomes
        // 30. This also applies to values loaded from JSON.
        set => _shareFps = Math.Clamp(value, 30, 60);
    }
    public int ShareBitrateKbps
    {
        get => _shareBitrateKbps;
        set => _shareBitrateKbps = Media.ShareEncodingProfile.ClampBitrate(value);
    }
    public bool AdaptiveShareBitrate { get; set; } = true;
    /// <summary>
    /// Derived and left out of JSON. It is true only when the lab profile is enabled and the
    /// dry-run flag is also set.
    /// </summary>
    [JsonIgnore]
    public bool UseRemoteControlSimulation => ControlLabProfile.Enabled && RemoteControlDryRun;
    public bool RemoteControlDryRun { get; set; } = ControlLabProfile.Enabled;
    public int ScreenPlayoutMilliseconds { get; set; } = 67;
    public int VoiceBitrateKbps { get; set; } = 64;
    public int ApplicationBitrateKbps { get; set; } = 160;
    public string Encoder { get; set; } = "auto";
    public bool EncoderSelectionMigrated { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool AutomaticUpdates { get; set; } = true;
    public int LastCommunity { get; set; }
    public int DesktopLayoutRevision { get; set; }
    public int LastDirectChannel { get; set; }
    public int LastChannel { get; set; }
    public MessageNotificationMode DefaultNotificationMode { get; set; }
    public double OutputVolume { get; set; } = 1;
    public bool RememberLogin { get; set; } = true;
    public bool WindowMaximized { get; set; }
    public bool ReduceMotion { get; set; }
    public string LastWorkspace { get; set; } = "home";
    public Dictionary<int, int> LastCommunityChannels { get; set; } = new();
    public bool Notifications { get; set; } = true;
    public Dictionary<string, MessageNotificationMode> NotificationOverrides { get; set; } = new();
    public Dictionary<string, GroupMentionSuppression> GroupMentionSuppressions { get; set; } = new();
    public bool NotificationPreview { get; set; } = true;
    public bool NotificationSound { get; set; } = true;
    public bool InterfaceSounds { get; set; } = true;
    public HashSet<string> DisabledSounds { get; set; } = new();
    public List<string> RecentEmojis { get; set; } = new();
    public double SoundEffectVolume { get; set; } = .7;
    public double WindowWidth { get; set; } = 1440;
    public double WindowHeight { get; set; } = 920;
    public string Theme { get; set; } = "nebula";
    public bool ShowMembers { get; set; } = true;
    public bool ShowArtwork { get; set; } = true;
    public bool EnterSends { get; set; } = true;
    public bool NoiseSuppression { get; set; } = true;
    public int NoiseSuppressionDb { get; set; } = 30;
    public bool EchoCancellation { get; set; } = true;
    public double MicrophoneGain { get; set; } = 1;
    public double VoiceThreshold { get; set; } = -55;
    public int PushToTalkKey { get; set; } = 0x56;
    public bool PushToTalk { get; set; }
    public double SidebarWidth { get; set; } = 248;
    public double TextSize { get; set; } = 14;
    public Dictionary<int, string> Drafts { get; set; } = new();
    public Dictionary<int, ComposerDraft> ChannelDrafts { get; set; } = new();
    public string DraftAccount { get; set; } = "";
    public Dictionary<string, Dictionary<int, ComposerDraft>> AccountDrafts { get; set; } = new();
    public Dictionary<string, float> UserVolumes { get; set; } = new();
    public HashSet<int> MutedChannels { get; set; } = new();
    public HashSet<int> CollapsedCategories { get; set; } = new();
    public string? CameraDevice { get; set; }

    /// <summary>
    /// Reverses SetToken by decoding base64, unprotecting for the current user, then decoding
    /// UTF-8. Malformed base64, or data that cannot be unprotected, yields null instead of
    /// throwing, so callers see it as no saved login.
    /// </summary>
    public string? GetToken()
    {
        try { return ProtectedToken is null ? null : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException) { return null; }
    }
    /// <summary>
    /// Returns the token only when RememberLogin is on and the stored identity matches after
    /// trimming both sides and ignoring case, so " ABC " matches "abc".
    /// </summary>
    public string? GetRememberedToken(string identity)
        => RememberLogin && string.Equals(Identity.Trim(), identity.Trim(), StringComparison.OrdinalIgnoreCase) ? GetToken() : null;
    /// <summary>
    /// Passing null clears the stored token.
    /// </summary>
    public void SetToken(string? token) => ProtectedToken = token is null ? null : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydario Native");

    public static bool EnhancedMediaRouteEnabled => EnhancedPreview;
    public const bool EnhancedPreview = false;

    public static Settings Load()
    {
        // A missing file, an unreadable file or malformed JSON all produce fresh defaults, while
        // other exceptions propagate. A file containing only JSON null also yields defaults,
        // through the ?? on the next line.
        try
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(DataDirectory, "settings.json")), Json.Options) ?? new Settings();
            // Files saved before this flag existed deserialize it as false, so their encoder
            // choice is reset to "auto" once. Save then persists the flag as true.
            if (!settings.EncoderSelectionMigrated)
            {
                settings.Encoder = "auto";
                settings.EncoderSelectionMigrated = true;
            }
            return settings;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
    public void Save()
    {
        // The flag is set before serializing, so a file written here never triggers the one-time
        // encoder reset in Load.
        EncoderSelectionMigrated = true;
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, "settings.json");
        // Serializing into a .tmp file and then moving it over the target means an interrupted
        // write leaves the previous settings.json whole. Exceptions here reach the caller.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json.Options));
        File.Move(path + ".tmp", path, true);
    }
}

/// <summary>
/// ExpiresAt is an absolute time in the same millisecond units as the now values passed in. Count
/// records how many times the same message arrived.
/// </summary>
public sealed record TransientNotice(long Id, string Message, long ExpiresAt, int Count);

public sealed class TransientNotices
{
    public const long LifetimeMilliseconds = 30_000;
    private readonly List<TransientNotice> _items = new();
    /// <summary>
    /// Ids start at 1 and only increase, so Dismiss never removes a later notice by reusing an id.
    /// </summary>
    private long _nextId;
    public IReadOnlyList<TransientNotice> Items => _items;
    /// <summary>
    /// Expired notices are removed first so they free slots. A repeated message only increments
    /// Count and keeps its original expiry. A new message, when five are already held, evicts index
    /// 0, which is the oldest one added.
    /// </summary>
    public void Add(string message, long now)
    {
        Expire(now);
        var index = _items.FindIndex(item => item.Message == message);
        if (index >= 0) { var item = _items[index]; _items[index] = item with { Count = item.Count + 1 }; return; }
        if (_items.Count == 5) _items.RemoveAt(0);
        _items.Add(new(++_nextId, message, now + LifetimeMilliseconds, 1));
    }
    /// <summary>
    /// Returns whether anything was removed, which tells the caller whether the visible list
    /// changed.
    /// </summary>
    public bool Expire(long now) => _items.RemoveAll(item => item.ExpiresAt <= now) > 0;
    public void Dismiss(long id) => _items.RemoveAll(item => item.Id == id);
    public void Clear() => _items.Clear();
}

public static class AppLog
{
    static readonly object Gate = new();
    public static void Write(string area, string message)
    {
        // Writes from threads in this process are serialized. Only IOException is swallowed; other
        // exceptions, such as a denied access, still reach the caller.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Settings.DataDirectory);
                var path = Path.Combine(Settings.DataDirectory, "native.log");
                // Once the log passes 2,000,000 bytes it replaces native.log.old, so only one
                // earlier log file is kept.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) File.Move(path, path + ".old", true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{area}] {message}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }
}
