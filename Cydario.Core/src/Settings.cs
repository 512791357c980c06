/*
 * Holds the client's preferences as one object serialized to settings.json under the per-user
 * local application data folder. Load deserializes and migrates it, falling back to defaults on
 * I/O, JSON or access errors; Save writes a temporary file and moves it over the original. Several
 * setters normalize or clamp, so values coming from the file and from the UI land in the same
 * range. Login tokens are held only as DPAPI-protected Base64, and per-user voice volumes are
 * copied once from a legacy dictionary into an origin-keyed concurrent map.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using HtmlAgilityPack;
using Cydario.Core.Media;

namespace Cydario.Core;

// Local preferences. Passwords/session tokens use Windows DPAPI for the current user.

public sealed class Settings
{
    public const string DefaultServer = "https://api.voicechat.example";
    public const bool EnhancedPreview = false;

    public static bool EnhancedMediaRouteEnabled => false;

    string _server = DefaultServer;
    int _pushToTalkReleaseDelayMs;
    public const double DefaultSidebarWidth = 300;

    /// <summary>
    /// Shared by settings.json and AppLog's native.log.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var folder = ControlLabProfile.Enabled ? "Cydario Native Lab " + ControlLabProfile.InstanceSlot : "Cydario Native";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
        }
    }
    /// <summary>
    /// Because JSON deserialization also goes through this setter, a saved legacy root address is
    /// rewritten to the API address on load as well as on assignment.
    /// </summary>
    public string Server { get => ControlLabProfile.Enabled ? ControlLabProfile.Server : _server; set => _server = ServiceEndpoints.MigrateServer(value); }
    public string Language { get; set; } = "system";
    public string TranslationLanguage { get; set; } = "";
    string _spoilerDisplay = "click";
    /// <summary>
    /// Any other value, including null, is stored as "click".
    /// </summary>
    public string SpoilerDisplay { get => _spoilerDisplay; set => _spoilerDisplay = SpoilerDisplayPolicy.Normalize(value); }
    /// <summary>
    /// Only the two explicit choices are kept; anything else, including the empty default, follows
    /// Localization.Language: "zh" gives zh-Hans, every other value gives en.
    /// </summary>
    public string GetTranslationTarget() => TranslationLanguage switch
    {
        "zh-Hans" => "zh-Hans",
        "en" => "en",
        _ => Localization.Language == "zh" ? "zh-Hans" : "en"
    };
    public string Identity { get; set; } = "";
    public string ProtectedToken { get; set; }
    public string ProtectedRememberedToken { get; set; }
    public string InputDevice { get; set; }
    public string OutputDevice { get; set; }
    public string RecordingDirectory { get; set; } = "";
    /// <summary>
    /// Empty or whitespace means a Cydario folder under the user's Videos folder; otherwise a
    /// relative path resolves against the process's current directory.
    /// </summary>
    public string GetRecordingDirectory()
    {
        return string.IsNullOrWhiteSpace(RecordingDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Cydario")
            : Path.GetFullPath(RecordingDirectory);
    }
    public int ShareHeight { get; set; } = 1080;
    /// <summary>
    /// Clamped to 15–60, so 120 is stored as 60 and 5 as 15, whether set from code or from the
    /// file.
    /// </summary>
    int _shareFps = 60; public int ShareFps { get => _shareFps; set => _shareFps = Math.Clamp(value, 15, 60); }
    int _shareBitrateKbps = 6000; public int ShareBitrateKbps { get => _shareBitrateKbps; set => _shareBitrateKbps = ShareEncodingProfile.ClampBitrate(value); }

    /// <summary>
    /// Derived, so excluded from JSON; true only when the control-lab profile is on and dry run is
    /// selected.
    /// </summary>
    [JsonIgnore]
    public bool UseRemoteControlSimulation => ControlLabProfile.Enabled && RemoteControlDryRun;
    public string AdvancedSharePreference { get; set; } = "balanced";
    public bool AdaptiveShareBitrate { get; set; } = true;
    /// <summary>
    /// The default follows ControlLabProfile.Enabled at construction, and a value in the file
    /// overrides it.
    /// </summary>
    public bool RemoteControlDryRun { get; set; } = ControlLabProfile.Enabled;
    public bool EncoderSelectionMigrated { get; set; }
    public int ScreenPlayoutMilliseconds { get; set; } = 67;
    public int VoiceBitrateKbps { get; set; } = 64;
    public int ApplicationBitrateKbps { get; set; } = 160;
    public string Encoder { get; set; } = "auto";
    public bool MinimizeToTray { get; set; } = true;
    public bool AutomaticUpdates { get; set; } = true;
    public int LastCommunity { get; set; }
    public int DesktopLayoutRevision { get; set; }
    public int LastDirectChannel { get; set; }
    public double OutputVolume { get; set; } = 1.0;
    public bool RememberLogin { get; set; } = true;
    public int LastChannel { get; set; }
    public MessageNotificationMode DefaultNotificationMode { get; set; }
    public string LastWorkspace { get; set; } = "home";
    public Dictionary<int, int> LastCommunityChannels { get; set; } = [];
    public bool Notifications { get; set; } = true;
    public Dictionary<string, MessageNotificationMode> NotificationOverrides { get; set; } = [];
    public Dictionary<string, GroupMentionSuppression> GroupMentionSuppressions { get; set; } = [];
    public bool NotificationPreview { get; set; } = true;
    public bool NotificationSound { get; set; } = true;
    public bool InterfaceSounds { get; set; } = true;
    public bool WindowMaximized { get; set; }
    public bool ReduceMotion { get; set; }
    public bool PushToTalk { get; set; }
    /// <summary>
    /// Clamped to 0–2000 ms, so -50 becomes 0 and 5000 becomes 2000.
    /// </summary>
    public int PushToTalkReleaseDelayMs { get => _pushToTalkReleaseDelayMs; set => _pushToTalkReleaseDelayMs = Math.Clamp(value, 0, 2000); }
    public HashSet<string> DisabledSounds { get; set; } = [];
    public List<string> RecentEmojis { get; set; } = [];
    public double SoundEffectVolume { get; set; } = 0.7;
    public double WindowWidth { get; set; } = 1440;
    public double WindowHeight { get; set; } = 920;
    public string Theme { get; set; } = "nebula";
    public bool ShowMembers { get; set; } = true;
    public double SidebarWidth { get; set; } = DefaultSidebarWidth;
    public bool SidebarWidthCustomized { get; set; }
    public bool ShowArtwork { get; set; } = true;
    public bool EnterSends { get; set; } = true;
    public bool NoiseSuppression { get; set; } = true;
    public int NoiseSuppressionDb { get; set; } = 30;
    public bool EchoCancellation { get; set; } = true;
    public double MicrophoneGain { get; set; } = 1;
    public double VoiceThreshold { get; set; } = -55;
    public int PushToTalkKey { get; set; } = 0x56; // V
    public string CameraDevice { get; set; }
    public double MemberListWidth { get; set; } = 240;
    public double TextSize { get; set; } = 14;
    public Dictionary<int, string> Drafts { get; set; } = [];
    public Dictionary<string, ComposerDraft> ThreadReplyDrafts { get; set; } = [];
    public Dictionary<int, ComposerDraft> ChannelDrafts { get; set; } = [];
    public string DraftAccount { get; set; } = "";
    public Dictionary<string, Dictionary<int, ComposerDraft>> AccountDrafts { get; set; } = [];
    public Dictionary<string, float> UserVolumes { get; set; } = [];
    public bool UserVolumesMigrated { get; set; }
    public string UserVolumesLegacyOrigin { get; set; }
    /// <summary>
    /// Private field, so it is not serialized; it guards only the one-time volume migration.
    /// </summary>
    readonly object _volumeMigrationGate = new();
    /// <summary>
    /// Keys come from RemoteUserVolume.Key (origin, user id, kind) and compare ordinally; the
    /// concurrent type lets reads and writes after migration go without the lock.
    /// </summary>
    public ConcurrentDictionary<string, float> ServerUserVolumes { get; set; } = new(StringComparer.Ordinal);
    public HashSet<int> MutedChannels { get; set; } = [];
    public HashSet<int> CollapsedCategories { get; set; } = [];
    public void MigrateLegacyUserVolumes()
    {
        // Double-checked: this unlocked test skips the lock once migration is done, and the test
        // inside the lock stops a second caller from copying again.
        if (UserVolumesMigrated) return;
        lock (_volumeMigrationGate)
        {
            if (UserVolumesMigrated) return;
            try
            {
                // Legacy entries are filed under the origin of the current Server, so they are
                // copied for that server only.
                var origin = RemoteUserVolume.Origin(Server);
                // Only keys that TryLegacyKey can parse are copied, and TryAdd keeps any value
                // already stored for the new key.
                foreach (var volume in UserVolumes)
                    if (RemoteUserVolume.TryLegacyKey(volume.Key, out var userId, out var kind))
                        // Preserves preferences that an older build attempted to save.
                        ServerUserVolumes.TryAdd(RemoteUserVolume.Key(origin, userId, kind), RemoteUserVolume.Clamp(kind, volume.Value));
                UserVolumesLegacyOrigin = origin;
            }
            catch (ArgumentException) { }
            // Set even after a failure, so later calls skip migration instead of retrying.
            UserVolumesMigrated = true;
        }
    }
    public float GetUserVolume(string server, int userId, string kind)
        => GetUserVolumeForOrigin(RemoteUserVolume.Origin(server), userId, kind);
    /// <summary>
    /// A missing entry defaults to 1 and is then clamped for the kind; clamping on read also
    /// corrects out-of-range values from the file.
    /// </summary>
    internal float GetUserVolumeForOrigin(string origin, int userId, string kind)
    {
        MigrateLegacyUserVolumes();
        return RemoteUserVolume.Clamp(kind, ServerUserVolumes.GetValueOrDefault(RemoteUserVolume.Key(origin, userId, kind), 1f));
    }
    public void SetUserVolume(string server, int userId, string kind, float volume)
    {
        MigrateLegacyUserVolumes();
        // Overwrites any existing entry; the origin comes from the server argument, not from
        // Server.
        ServerUserVolumes[RemoteUserVolume.Key(RemoteUserVolume.Origin(server), userId, kind)] = RemoteUserVolume.Clamp(kind, volume);
    }
    public string GetToken() => UnprotectToken(ProtectedToken);
    /// <summary>
    /// Yields the session token only when remembering is on and the identities match ignoring case
    /// and surrounding whitespace; otherwise null.
    /// </summary>
    public string GetRememberedToken(string identity) => RememberLogin && string.Equals(Identity.Trim(), identity.Trim(), StringComparison.OrdinalIgnoreCase) ? GetToken() : null;
    /// <summary>
    /// The renewal credential is released only to a caller presenting the current session token,
    /// and only while RememberLogin is on.
    /// </summary>
    public string GetRenewalCredential(string token) => RememberLogin && GetToken() == token ? UnprotectToken(ProtectedRememberedToken) : null;
    /// <summary>
    /// Returns null for null input, malformed Base64 or data DPAPI cannot decrypt for this Windows
    /// user, such as a file from another account.
    /// </summary>
    static string UnprotectToken(string protectedToken)
    {
        try { return protectedToken == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser)); }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }
    static string ProtectToken(string token)
        => token == null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    /// <summary>
    /// Passing a null token also clears the renewal credential, even if one is supplied, so a
    /// renewal credential is never stored without a session token.
    /// </summary>
    public void SetToken(string token, string rememberedToken = null)
    {
        var protectedToken = ProtectToken(token);
        var protectedRenewal = token == null ? null : ProtectToken(rememberedToken);
        ProtectedToken = protectedToken;
        ProtectedRememberedToken = protectedRenewal;
    }
    /// <summary>
    /// A missing file raises FileNotFoundException, an IOException, so a first run gets defaults; a
    /// file holding JSON null also gives defaults. Exceptions of other types propagate.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(DataDirectory, "settings.json")), Json.Options) ?? new();
            settings.MigrateLegacyUserVolumes();
            // Files saved without the flag get their encoder reset to auto once.
            if (!settings.EncoderSelectionMigrated)
            {
                settings.Encoder = "auto";
                settings.EncoderSelectionMigrated = true;
            }
            return settings;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }
    public void Save()
    {
        // Marks the migration done so the next Load keeps an encoder chosen in this session.
        EncoderSelectionMigrated = true;
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, "settings.json");
        // Writing to .tmp first and then moving it over the target with overwrite means an
        // interrupted write leaves the previous settings.json in place.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json.Options));
        File.Move(path + ".tmp", path, true);
    }
}
