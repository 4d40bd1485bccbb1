/*
 * Loads, repairs and saves one computer's remote-desktop settings in a JSON file that several
 * processes may share, and answers questions about its password, trusted devices, tokens, pins and
 * remembered computers. Load reads the file with retries and repairs what it can through
 * Normalize. When the file is damaged, Load sets it aside under the lock file and starts fresh
 * settings that refuse connections; when no file can be read or made, it falls back to temporary,
 * unsaved settings. Methods that change settings first call ReloadIfChanged, then edit fields
 * under _gate, then call Save outside it. Merge and ByKey combine three JSON versions, and Apply
 * copies every stored property from freshly read JSON onto this object. Identity makes, restores
 * or replaces the signing key while holding the lock file, so that concurrent savers end up with
 * one key.
 */
using System.Security.Cryptography;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Net;
using System.Net.Sockets;
using static QuaraTra.NetUtil;

namespace QuaraTra;

/// <summary>
/// Every setting of this computer, saved in one JSON file. Secrets in it are protected, and
/// several processes may read and write the same file.
/// </summary>
public sealed partial class Settings
{
    /// <summary>
    /// Used only by ExportHostFields, which unwraps each secret with Secret and then wraps it again
    /// with this provider.
    /// </summary>
    static readonly PlainSecretProvider Plain = new();

    /// <summary>Where the settings file is: the folder named by QUARATRA_CONFIG_DIR, or the
    /// program's folder under the user's application data.</summary>
    public static string Dir { get; } = Environment.GetEnvironmentVariable("QUARATRA_CONFIG_DIR") is { Length: > 0 } configDir
        ? Path.GetFullPath(configDir)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraTra");

    public static string UserFile => Path.Combine(Dir, "settings.json");

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// With these options, parsing throws a JsonException when an object names a property twice.
    /// RepeatedName and ReadFile rely on that, while the serializer reading with JsonOpts keeps the
    /// last value.
    /// </summary>
    static readonly JsonDocumentOptions NoRepeatedNames = new() { AllowDuplicateProperties = false };

    /// <summary>The settings that are saved, and so copied over when the file is read again.</summary>
    static readonly PropertyInfo[] Stored = typeof(Settings).GetProperties()
        .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(JsonIgnoreAttribute), false))
        .ToArray();

    /// <summary>
    /// The key in use, cached once Identity has made or imported it. ImportHostFields and Apply set
    /// it back to null when HostIdentity changes, so the next Identity call reads the new key.
    /// </summary>
    ECDsa? _identity;
    /// <summary>
    /// The settings as Load read them, turned back into JSON before Normalize changed anything.
    /// Identity takes the lock file only when this is set, that is, when a file was read
    /// successfully.
    /// </summary>
    JsonObject? _disk;
    (DateTime, long) _diskStamp;
    (DateTime, long)? _damagedStamp;
    /// <summary>
    /// RefreshQueued clears this flag with a volatile write before it refreshes.
    /// </summary>
    int _refreshQueued;

    /// <summary>
    /// Guards the settings values while they are read or changed; key derivation and Save run
    /// outside it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>Held while the identity key is made, so two saves can't each write a different one.</summary>
    readonly object _saving = new();
    /// <summary>
    /// Load sets the file each instance was read from; an instance made with new uses UserFile.
    /// </summary>
    string _file = UserFile;

    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = Environment.MachineName;

    bool _allowIncoming = true;
    public bool AllowIncoming
    {
        get => _allowIncoming;
        set
        {
            _allowIncoming = value;
            // Switching connections on drops the note of a set-aside file, since that note only
            // matters while connections are off; switching off leaves the note as it is.
            if (value)
            {
                SetAsideAs = null;
            }
        }
    }

    /// <summary>
    /// The file's value lives here under the JSON name AskPermission. AskPermission itself is
    /// ignored by JSON and reports false whenever NobodyToAsk is set, so a start-up with nobody
    /// present doesn't overwrite the saved choice.
    /// </summary>
    [JsonPropertyName("AskPermission")]
    public bool AskPermissionSaved { get; set; } = true;
    [JsonIgnore]
    public bool AskPermission { get => AskPermissionSaved && !NobodyToAsk; set => AskPermissionSaved = value; }

    /// <summary>Set at start-up when nobody is there to say yes; not saved.</summary>
    [JsonIgnore]
    public bool NobodyToAsk { get; set; }

    /// <summary>
    /// PasswordSalt is the base64 of 16 random bytes and PasswordKey the protected derived key.
    /// Normalize drops both when the salt doesn't decode to 16 bytes, and HasPassword needs both.
    /// </summary>
    public string? PasswordSalt { get; set; }
    public string? PasswordKey { get; set; }

    /// <summary>This computer's protected identity key.</summary>
    public string? HostIdentity { get; set; }

    /// <summary>The identity key this computer had before one that couldn't be read was replaced;
    /// it becomes the identity again once it can be read.</summary>
    public string? HostIdentityLost { get; set; }

    public List<TrustedDevice> Trusted { get; set; } = [];

    /// <summary>How many addresses that have signed in are kept, and for how long.</summary>
    public const int MaxSignedInFrom = 32;
    static readonly TimeSpan SignedInFromKept = TimeSpan.FromDays(30);

    /// <summary>Addresses that have signed in, by when.</summary>
    public Dictionary<string, DateTime> SignedInFrom { get; set; } = [];

    /// <summary>
    /// HostTokens maps another computer's id to a protected token. PinnedHosts maps an id to base64
    /// text, and Normalize drops pins whose id or base64 is invalid.
    /// </summary>
    public Dictionary<string, string> HostTokens { get; set; } = [];
    public Dictionary<string, string> PinnedHosts { get; set; } = [];

    /// <summary>Computers added by address, stored as typed.</summary>
    public List<string> ManualHosts { get; set; } = [];

    public bool FindTailscalePeers { get; set; } = true;

    /// <summary>The names given to other computers, by their id.</summary>
    public Dictionary<string, string> PeerNames { get; set; } = [];

    public List<string> Favourites { get; set; } = [];

    /// <summary>What each computer was last seen as, so it can be woken.</summary>
    public List<KnownHost> KnownHosts { get; set; } = [];

    /// <summary>
    /// Computed from QualitySaved and SlowConnection through QualityPresets, and setting it writes
    /// both. Only those two reach the file, with QualitySaved under the name Quality.
    /// </summary>
    [JsonIgnore]
    public int Quality { get => QualityPresets.FromFile(QualitySaved, SlowConnection); set => (QualitySaved, SlowConnection) = QualityPresets.ToFile(value); }
    public bool SlowConnection { get; set; }
    [JsonPropertyName("Quality")]
    public int QualitySaved { get; set; } = 1;

    public bool TypeCharacters { get; set; }
    public bool CaptureSystemKeys { get; set; } = true;

    public bool FitToWindow { get; set; } = true;
    /// <summary>What was chosen for each computer, by its id.</summary>
    public Dictionary<string, HostView> Views { get; set; } = [];
    public bool SmoothScaling { get; set; } = true;
    public bool ShowTooltips { get; set; } = true;
    public bool ShareClipboard { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowSound { get; set; } = true;

    public string? WaylandRestoreToken { get; set; }
    public bool WaylandControlAllowed { get; set; } = true;

    public bool UnlockForViewers { get; set; }
    public bool KeepScreenUnlocked { get; set; }

    public int? SoftwareSasBefore { get; set; }
    public string? AutostartBefore { get; set; }

    /// <summary>Settings of a newer version, written back unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? NewerFields { get; set; }

    /// <summary>No settings file could be read or made: these settings are temporary.</summary>
    [JsonIgnore]
    public bool FileUnreadable { get; private init; }

    /// <summary>Where a damaged settings file was put aside, while connections are off.</summary>
    public string? SetAsideAs { get; set; }

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(PasswordKey) && !string.IsNullOrEmpty(PasswordSalt);

    /// <summary>
    /// When false, Identity neither takes the lock file nor saves; StandIn sets it false.
    /// </summary>
    [JsonIgnore] public bool Persist { get; set; } = true;

    public event Action<string>? SaveFailed;
    /// <summary>
    /// Identity raises this with a message for the user after it replaces an unreadable key;
    /// exceptions from handlers are logged, not thrown.
    /// </summary>
    public event Action<string>? IdentityReplaced;

    public Settings() { }

    /// <summary>
    /// Calls Identity first so that a key exists to export, and Refresh so that the copy is
    /// current. Each secret is unwrapped with Secret and wrapped again with Plain. A secret that
    /// can't be unwrapped is logged and becomes null, and a trusted device whose token can't be
    /// carried over is left out.
    /// </summary>
    internal HostFields ExportHostFields()
    {
        Identity();
        Refresh();
        lock (_gate)
        {
            return new HostFields
            {
                DeviceId = DeviceId,
                DisplayName = DisplayName,
                AllowIncoming = AllowIncoming,
                SetAsideAs = AllowIncoming ? null : SetAsideAs,
                AskPermission = AskPermissionSaved,
                AllowFileTransfer = AllowFileTransfer,
                AllowSound = AllowSound,
                PasswordSalt = PasswordKey == null ? null : PasswordSalt,
                PasswordKey = Export(PasswordKey),
                HostIdentity = Export(HostIdentity),
                Trusted = Trusted
                    .Select(t => new TrustedDevice { Id = t.Id, Name = t.Name, Added = t.Added, Token = Export(t.Token) ?? "" })
                    .Where(t => t.Token.Length > 0)
                    .ToList(),
            };
        }

        static string? Export(string? value)
        {
            byte[]? plain = Secret.Unprotect(value);
            if (plain == null && !string.IsNullOrEmpty(value))
            {
                Log.Write("A secret in the settings file can't be read here: not carried over");
            }
            return plain != null ? Plain.Protect(plain) : null;
        }
    }

    /// <summary>
    /// Reloads first, so that fields not named here keep the file's newest values, then overwrites
    /// the host fields under _gate and saves.
    /// </summary>
    internal void ImportHostFields(HostFields f, bool withIdentity)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            // DeviceId and a readable HostIdentity are taken only with withIdentity. Clearing
            // _identity makes the next Identity call load the imported key.
            if (withIdentity)
            {
                DeviceId = f.DeviceId;
                string? identity = Import(f.HostIdentity);
                if (identity != null && identity != HostIdentity)
                {
                    HostIdentity = identity;
                    _identity = null;
                }
            }
            // A blank incoming display name keeps the current one.
            DisplayName = string.IsNullOrWhiteSpace(f.DisplayName) ? DisplayName : f.DisplayName;
            AllowIncoming = f.AllowIncoming;
            SetAsideAs = f.AllowIncoming ? null : f.SetAsideAs;
            AskPermissionSaved = f.AskPermission;
            AllowFileTransfer = f.AllowFileTransfer;
            AllowSound = f.AllowSound;
            // An unreadable password key clears the salt as well, so HasPassword turns false.
            string? key = Import(f.PasswordKey);
            PasswordSalt = key == null ? null : f.PasswordSalt;
            PasswordKey = key;
            // Trusted devices with invalid ids or unreadable tokens are dropped.
            Trusted = f.Trusted
                .Where(t => IsValidDeviceId(t.Id))
                .Select(t => new TrustedDevice { Id = t.Id, Name = t.Name, Added = t.Added, Token = Import(t.Token) ?? "" })
                .Where(t => t.Token.Length > 0)
                .ToList();
        }
        Save();

        // Wraps the value with Secret again, or returns null when it can't be unwrapped; callers
        // treat null as absent.
        static string? Import(string? value)
        {
            byte[]? plain = Secret.Unprotect(value);
            return plain == null ? null : Secret.Protect(plain);
        }
    }

    public static Settings Load() => Load(UserFile);

    public static Settings Load(string file)
    {
        string? text = null;
        Exception? error = null;
        (DateTime, long) stamp = default;
        // Makes up to 50 tries, 100 ms apart (about five seconds), while another writer holds the
        // file. A missing file or folder reads as empty text, meaning there are no settings yet.
        for (int i = 0; i < 50 && text == null; i++)
        {
            try
            {
                // The stamp is taken before reading, so a write that lands during the read leaves
                // a stamp that no longer matches the file later on.
                stamp = Stamp(file);
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                text = "";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                error = e;
                // Outside Windows, access denied is a permission matter that waiting won't change,
                // so the loop stops at once.
                if (e is UnauthorizedAccessException && !OperatingSystem.IsWindows())
                {
                    break;
                }
                Thread.Sleep(100);
            }
        }
        if (text == null)
        {
            Log.Write("Settings file could not be read (" + error?.Message + "); using temporary settings for this session, not accepting connections");
            return StandIn(file);
        }

        if (!string.IsNullOrEmpty(text))
        {
            try
            {
                Settings? loaded = JsonSerializer.Deserialize<Settings>(text, JsonOpts);
                // A file that parses but lacks a valid device id is handled below, like a damaged
                // one.
                if (loaded != null && IsValidDeviceId(loaded.DeviceId))
                {
                    loaded._file = file;
                    loaded._disk = JsonSerializer.SerializeToNode(loaded, JsonOpts)!.AsObject();
                    loaded._diskStamp = stamp;
                    bool changed = loaded.Normalize();
                    // Deserialize keeps the last of any repeated names. RepeatedName parses the
                    // text again strictly just to notice them, and saving then writes each name
                    // once.
                    string? repeated = RepeatedName(text);
                    if (repeated != null)
                    {
                        Log.Write("Settings file has a setting more than once (" + repeated + "); the last one counts, and the file is written again without the repeat");
                        changed = true;
                    }
                    if (changed)
                    {
                        loaded.Save();
                    }
                    return loaded;
                }
            }
            catch (JsonException e)
            {
                Log.Write("Settings file is damaged: " + e.Message);
            }
        }

        // Damaged means there was text that failed to load, or a file that existed but was empty
        // (its stamp is set). A missing file gives empty text and a default stamp, so it isn't
        // damaged, and fresh settings are saved with connections on.
        bool damaged = text.Length > 0 || stamp.Item1 != default || stamp.Item2 != 0;
        if (damaged && text.Length == 0)
        {
            Log.Write("Settings file is empty");
        }
        var fresh = new Settings { _file = file };
        string? setAside = null;
        bool retry = false;
        bool saved = false;
        try
        {
            using FileStream? held = LockForSaving(file);
            // Under the lock file, a stamp that differs from the one read means another process
            // rewrote the file, so the file is read again instead of being set aside.
            if (damaged && Stamp(file) != stamp)
            {
                retry = true;
            }
            else if (damaged)
            {
                // The set-aside name adds the local date and time, to the second, to the settings
                // file's name.
                setAside = file + $".bad-{DateTime.Now:yyyyMMdd-HHmmss}";
                try
                {
                    File.Move(file, setAside);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Write("Damaged settings file could not be renamed (" + e.Message + "); using temporary settings for this session, not accepting connections");
                    return StandIn(file);
                }
                Log.Write("Settings file could not be used (damaged, empty, or no valid device id); kept as " + Path.GetFileName(setAside) + ". The new settings don't accept connections until \"Allow other computers to connect\" is switched on again, or that file is put back");
                // The fresh settings refuse connections while the old file is set aside; switching
                // AllowIncoming on again clears SetAsideAs.
                fresh.AllowIncoming = false;
                fresh.SetAsideAs = setAside;
            }
            if (!retry)
            {
                // A non-empty file that appeared meanwhile came from another process, so it is
                // loaded rather than overwritten.
                retry = File.Exists(file) && new FileInfo(file).Length > 0;
                if (!retry)
                {
                    // Passes whether this call holds the lock file; held is null when no lock file
                    // could be made.
                    saved = fresh.Save(held != null);
                }
            }
            // When the fresh file couldn't be written, the damaged file is moved back, so the next
            // start sees it again.
            if (!retry && !saved && setAside != null)
            {
                try
                {
                    File.Move(setAside, file);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Write("The damaged settings file could not be put back: " + e.Message);
                }
            }
        }
        catch (SettingsBusyException)
        {
            // The lock stayed busy. Load again if a non-empty file is there and either nothing was
            // damaged or the file changed since it was read; otherwise this falls through to
            // temporary settings.
            retry = File.Exists(file) && new FileInfo(file).Length > 0 && (!damaged || Stamp(file) != stamp);
        }
        if (retry)
        {
            // Each retry repeats the whole read from the start.
            return Load(file);
        }
        if (!saved)
        {
            Log.Write("Settings file could not be created; using temporary settings for this session, not accepting connections");
            return StandIn(file);
        }
        return fresh;
    }

    /// <summary>
    /// These settings don't save and refuse connections; FileUnreadable lets callers tell them
    /// apart.
    /// </summary>
    static Settings StandIn(string file) =>
        new() { Persist = false, FileUnreadable = true, AllowIncoming = false, _file = file };

    /// <summary>
    /// Accepts exactly 32 hex digits in either case, the form Guid.ToString("N") gives DeviceId by
    /// default.
    /// </summary>
    public static bool IsValidDeviceId(string? id) => id != null && id.Length == 32 && id.All(Uri.IsHexDigit);

    static bool IsBase64OfLength(string? value, int length)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        // Decoded bytes never outnumber the characters, so this buffer fits. A length of -1
        // accepts any non-empty result. For example, a 16-byte salt is 24 characters of base64 and
        // writes 16 bytes.
        byte[] buffer = new byte[value.Length];
        if (!Convert.TryFromBase64String(value, buffer, out int written))
        {
            return false;
        }
        return length >= 0 ? written == length : written > 0;
    }

    /// <summary>Puts what was read into shape; whether anything changed that should be saved.</summary>
    bool Normalize()
    {
        // Collects the changes Load must write back: a stale set-aside note, secrets rewrapped or
        // dropped by Migrate, and moved quality values. The other repairs below don't by
        // themselves make Load save.
        bool migrated = false;
        if (AllowIncoming && SetAsideAs != null)
        {
            SetAsideAs = null;
            migrated = true;
        }
        // A collection is null when the file held null for it; ??= gives an empty one, so the code
        // after it needs no null checks.
        Trusted ??= [];
        Trusted.RemoveAll(t => t == null || !IsValidDeviceId(t.Id));
        SignedInFrom ??= [];
        HostTokens ??= [];
        PinnedHosts ??= [];
        ManualHosts ??= [];
        ManualHosts.RemoveAll(string.IsNullOrWhiteSpace);
        Favourites ??= [];
        // Keeps each valid id once, in first-seen order.
        Favourites = Favourites.Where(IsValidDeviceId).Distinct().ToList();
        KnownHosts ??= [];
        // An entry needs a valid id and a hardware address that WakeOnLan.Normalize accepts. Of
        // several entries with one id, the most recently seen one is kept.
        KnownHosts = KnownHosts
            .Where(k => k != null && IsValidDeviceId(k.Id) && WakeOnLan.Normalize(k.Hw) != null)
            .GroupBy(k => k.Id)
            .Select(g => g.OrderByDescending(k => k.LastSeen).First())
            .ToList();
        foreach (KnownHost known in KnownHosts)
        {
            known.Hw = WakeOnLan.Normalize(known.Hw);
            // Null names become empty before cleaning.
            known.Name = NetUtil.CleanName(known.Name ?? "", 64, "Unknown");
            // Only IPv4 text is kept for Address and Broadcast; anything else is cleared.
            if (!IsIPv4(known.Address))
            {
                known.Address = null;
            }
            if (!IsIPv4(known.Broadcast))
            {
                known.Broadcast = null;
            }
        }
        DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? Environment.MachineName : DisplayName;

        // A QualitySaved above 2 counts as moved. It is checked before Quality is read back and
        // written again through QualityPresets.
        bool qualityMoved = QualitySaved > 2;
        (QualitySaved, SlowConnection) = QualityPresets.ToFile(Quality);
        Views ??= [];
        foreach (string id in Views.Keys.ToList())
        {
            if (!IsValidDeviceId(id) || Views[id] is not { } view)
            {
                Views.Remove(id);
                continue;
            }
            // Setting Quality to its own value runs the same round trip on each view. A view that
            // comes out different is replaced, and is marked for saving when its QualitySaved was
            // above 2.
            HostView normal = view with { Quality = view.Quality };
            if (normal != view)
            {
                qualityMoved |= view.QualitySaved > 2;
                Views[id] = normal;
            }
        }

        // A salt that doesn't decode to exactly 16 bytes voids the password, key included.
        if (PasswordSalt != null && !IsBase64OfLength(PasswordSalt, 16))
        {
            PasswordSalt = null;
            PasswordKey = null;
        }
        foreach (string id in PinnedHosts.Keys.ToList())
        {
            if (!IsValidDeviceId(id) || !IsBase64OfLength(PinnedHosts[id], -1))
            {
                PinnedHosts.Remove(id);
            }
        }

        // Every stored secret goes through Migrate. A trusted device whose token comes back null
        // keeps an empty token, while a host token that comes back null is removed.
        PasswordKey = Migrate(PasswordKey);
        HostIdentity = Migrate(HostIdentity);
        foreach (TrustedDevice device in Trusted)
        {
            device.Token = Migrate(device.Token) ?? "";
        }
        foreach (string id in HostTokens.Keys.ToList())
        {
            string? token = Migrate(HostTokens[id]);
            if (token == null)
            {
                HostTokens.Remove(id);
            }
            else
            {
                HostTokens[id] = token;
            }
        }
        return migrated | qualityMoved;

        // Values in the current form stay as they are, and so do unreadable values that
        // Secret.IsForeign accepts. Anything else is rewrapped when readable or becomes null, and
        // either case marks the settings for saving.
        string? Migrate(string? value)
        {
            if (Secret.IsCurrent(value))
            {
                return value;
            }
            byte[]? plain = Secret.Unprotect(value);
            if (plain == null && Secret.IsForeign(value))
            {
                return value;
            }
            migrated = true;
            return plain != null ? Secret.Protect(plain) : null;
        }
    }

    /// <summary>
    /// Load and Identity call Save with held != null instead, passing true when they hold the lock
    /// file.
    /// </summary>
    public bool Save() => Save(false);

    /// <summary>
    /// Writes the settings under the lock file (taken here unless the caller holds it): what
    /// another process wrote since the file was read is merged in first, then the file is replaced
    /// in one move. Returns false, raising SaveFailed, when it couldn't be written.
    /// </summary>
    bool Save(bool holdsLock)
    {
        if (!Persist)
        {
            return false;
        }
        try
        {
            using FileStream? held = holdsLock ? null : LockForSaving(_file);
            JsonObject? theirs = null;
            try
            {
                theirs = ReadFile(_file);
            }
            catch (JsonException)
            {
                // A damaged file is overwritten with ours.
            }
            JsonObject merged;
            lock (_gate)
            {
                JsonObject ours = JsonSerializer.SerializeToNode(this, JsonOpts)!.AsObject();
                merged = theirs != null && _disk != null ? (JsonObject)Merge(_disk, theirs, ours)! : ours;
                if (!JsonNode.DeepEquals(merged, ours))
                {
                    Apply(merged);
                }
            }
            string temp = _file + ".new";
            File.WriteAllText(temp, merged.ToJsonString(JsonOpts));
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.Move(temp, _file, true);
            _disk = merged;
            _diskStamp = Stamp(_file);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SettingsBusyException)
        {
            Log.Write("Settings could not be saved: " + e.Message);
            SaveFailed?.Invoke(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Takes in what another process saved since the file was last read or written, keeping this
    /// process's own changes since then. A file busy being written is tried again shortly.
    /// </summary>
    void Refresh()
    {
        if (!Persist || _disk == null)
        {
            return;
        }
        var stamp = Stamp(_file);
        if (stamp == _diskStamp || stamp == default || stamp == _damagedStamp)
        {
            return;
        }
        JsonObject? theirs;
        try
        {
            theirs = ReadFile(_file);
        }
        catch (JsonException e)
        {
            _damagedStamp = stamp;
            Log.Write("Settings file is damaged, keeping the settings in use: " + e.Message);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            {
                Task.Delay(200).ContinueWith(_ => RefreshQueued());
            }
            return;
        }
        if (theirs == null)
        {
            return;
        }
        lock (_gate)
        {
            JsonObject ours = JsonSerializer.SerializeToNode(this, JsonOpts)!.AsObject();
            if (Apply((JsonObject)Merge(_disk, theirs, ours)!))
            {
                _disk = theirs;
                _diskStamp = stamp;
            }
        }
    }

    /// <summary>
    /// A missing file, or one whose details can't be read, gives the default pair, which Load
    /// treats as no file.
    /// </summary>
    static (DateTime, long) Stamp(string file)
    {
        try
        {
            var info = new FileInfo(file);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    /// <summary>The error about a setting that appears more than once, or null.</summary>
    static string? RepeatedName(string json)
    {
        try
        {
            // Load calls this only after the text has deserialized, so the error caught here comes
            // from a repeated property name.
            JsonDocument.Parse(json, NoRepeatedNames).Dispose();
            return null;
        }
        catch (JsonException e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Returns null for a missing file, or when the top level isn't an object; a repeated property
    /// name throws JsonException out of here. Sharing errors are retried up to tries times, 20 ms
    /// apart, and then rethrown.
    /// </summary>
    static JsonObject? ReadFile(string file, int tries = 10)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return JsonNode.Parse(File.ReadAllText(file), documentOptions: NoRepeatedNames) as JsonObject;
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (attempt >= tries || e is UnauthorizedAccessException && !OperatingSystem.IsWindows())
                {
                    throw;
                }
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>Holds the lock file beside the settings file; null where none can be made.</summary>
    static FileStream? LockForSaving(string file)
    {
        string dir = Path.GetDirectoryName(file)!;
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    // On Unix a new folder can be read, written and searched only by its owner.
                    Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                // For settings.json the lock file is settings.lock beside it. FileShare.None makes
                // any other opener fail with an IOException until this stream is disposed.
                return new FileStream(Path.ChangeExtension(file, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception e) when (e is DirectoryNotFoundException or UnauthorizedAccessException)
            {
                // DirectoryNotFoundException derives from IOException, so it has to be caught here
                // first. Without a folder or access, callers go on without the lock.
                return null;
            }
            catch (IOException)
            {
                // Another process holds the lock: this tries 100 times, 20 ms apart (about two
                // seconds), and then gives up as busy.
                Thread.Sleep(20);
            }
        }
        throw new SettingsBusyException();
    }

    /// <summary>
    /// Adds to theirs, in place, a deep copy of every key that only ours has, and returns theirs;
    /// keys both have keep their value from theirs.
    /// </summary>
    static JsonObject WithMissing(JsonObject theirs, JsonObject ours)
    {
        foreach ((string key, JsonNode? value) in ours)
        {
            if (!theirs.ContainsKey(key))
            {
                theirs[key] = value?.DeepClone();
            }
        }
        return theirs;
    }

    /// <summary>Three-way merge of what another process wrote with what this one changed since
    /// <paramref name="base"/> was read.</summary>
    static JsonNode? Merge(JsonNode? @base, JsonNode? theirs, JsonNode? ours)
    {
        // Our side is unchanged since the base, so theirs is taken.
        if (JsonNode.DeepEquals(ours, @base))
        {
            return theirs?.DeepClone();
        }
        // Their side is unchanged, or both made the same change, so ours is taken.
        if (JsonNode.DeepEquals(theirs, @base) || JsonNode.DeepEquals(theirs, ours))
        {
            return ours?.DeepClone();
        }
        // Lists whose items all have a string Id or are strings are merged item by item through
        // ByKey. Example: base [a,b], theirs [a,b,c], ours [a]. Item a is in both and kept; b is
        // only in theirs and equals the base, so our removal stands; c is new in theirs and kept.
        // The result is [a,c].
        if (ours is JsonArray ourList && theirs is JsonArray theirList
            && ByKey(ourList) is { } ourItems && ByKey(theirList) is { } theirItems)
        {
            // A base list without usable keys becomes null, and then every one-sided item is kept.
            var merged = (JsonObject)Merge(@base is JsonArray baseList ? ByKey(baseList) : null, theirItems, ourItems)!;
            return new JsonArray(merged.Select(kv => kv.Value?.DeepClone()).ToArray());
        }
        // Any other conflict between values that aren't both objects goes our way.
        if (ours is not JsonObject ourObject || theirs is not JsonObject theirObject)
        {
            return ours?.DeepClone();
        }

        JsonObject? baseObject = @base as JsonObject;
        var result = new JsonObject();
        // Keys are visited in our order first, then the keys only theirs has.
        foreach (string key in ourObject.Select(kv => kv.Key).Concat(theirObject.Select(kv => kv.Key)).Distinct().ToList())
        {
            bool inOurs = ourObject.TryGetPropertyValue(key, out JsonNode? ourValue);
            bool inTheirs = theirObject.TryGetPropertyValue(key, out JsonNode? theirValue);
            JsonNode? baseValue = null;
            bool inBase = baseObject != null && baseObject.TryGetPropertyValue(key, out baseValue);
            if (inOurs & inTheirs)
            {
                result[key] = Merge(baseValue, theirValue, ourValue);
            }
            else if (inOurs)
            {
                // A key only we have is kept unless it is unchanged from the base, which means the
                // other side deleted it.
                if (!inBase || !JsonNode.DeepEquals(ourValue, baseValue))
                {
                    result[key] = ourValue?.DeepClone();
                }
            }
            else if (!inBase || !JsonNode.DeepEquals(theirValue, baseValue))
            {
                // Likewise, a key only they have stays unless it is unchanged from the base,
                // meaning we deleted it.
                result[key] = theirValue?.DeepClone();
            }
        }
        return result;
    }

    /// <summary>A list as an object keyed by each item's id or text; null when an item has neither.</summary>
    static JsonObject? ByKey(JsonArray list)
    {
        // Duplicate keys keep the first item. One item with neither a string Id nor string text
        // makes the whole list unkeyed.
        var byKey = new JsonObject();
        foreach (JsonNode? item in list)
        {
            string? key = null;
            if (item is JsonObject obj && obj["Id"] is JsonValue id && id.TryGetValue(out string? objectKey))
            {
                key = objectKey;
            }
            else if (item is JsonValue value && value.TryGetValue(out string? valueKey))
            {
                key = valueKey;
            }
            if (key == null)
            {
                return null;
            }
            byKey.TryAdd(key, item!.DeepClone());
        }
        return byKey;
    }

    /// <summary>
    /// Deserializes and normalizes the JSON into a scratch object, then copies every Stored
    /// property onto this one, so properties marked JsonIgnore, such as NobodyToAsk and Persist,
    /// keep their values. Returns false, changing nothing, when the JSON fails or has no valid
    /// device id.
    /// </summary>
    bool Apply(JsonObject content)
    {
        Settings? read;
        try
        {
            read = JsonSerializer.Deserialize<Settings>(content, JsonOpts);
        }
        catch (JsonException)
        {
            return false;
        }
        if (read == null || !IsValidDeviceId(read.DeviceId))
        {
            return false;
        }
        read.Normalize();
        string? identity = HostIdentity;
        foreach (PropertyInfo property in Stored)
        {
            property.SetValue(this, property.GetValue(read));
        }
        // A cached key no longer matches the identity in the file, so it is dropped and the next
        // Identity call loads the new one.
        if (HostIdentity != identity && _identity != null)
        {
            _identity = null;
            Log.Write("The identity key in the settings file changed: using the new one from now on");
        }
        return true;
    }

    public void ReloadIfChanged() => Refresh();

    void RefreshQueued()
    {
        // Clears the queued flag before refreshing, and logs any error instead of throwing it.
        Volatile.Write(ref _refreshQueued, 0);
        try
        {
            Refresh();
        }
        catch (Exception e)
        {
            Log.Write("Reading the settings file: " + e.Message);
        }
    }

    /// <summary>This computer's identity key, made and saved the first time it is needed.</summary>
    internal ECDsa Identity()
    {
        // Fast path: a cached key is returned without touching the file.
        lock (_gate)
        {
            if (_identity != null)
            {
                return _identity;
            }
        }
        // Lets one thread at a time make a key; the others wait and then find it cached.
        lock (_saving)
        {
            FileStream? held = null;
            bool busy = false;
            // The lock file is taken only for settings that save and were read from a file. When
            // it stays busy, busy keeps any new key from being written.
            if (Persist && _disk != null)
            {
                try
                {
                    held = LockForSaving(_file);
                }
                catch (SettingsBusyException)
                {
                    busy = true;
                }
            }
            using (held)
            {
                // Reads the file under the lock, so a key another process just saved is seen
                // before one is made.
                Refresh();
                ECDsa key;
                bool changed = false;
                bool replaced = false;
                lock (_gate)
                {
                    if (_identity != null)
                    {
                        return _identity;
                    }
                    // A new random P-256 key. An import below replaces it; if nothing imports, it
                    // becomes the new key or a temporary one.
                    key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    byte[]? stored = Secret.Unprotect(HostIdentity);
                    bool imported = false;
                    if (stored != null)
                    {
                        try
                        {
                            key.ImportPkcs8PrivateKey(stored, out _);
                            imported = true;
                        }
                        catch (CryptographicException)
                        {
                        }
                    }
                    // A readable earlier key wins over the current one and becomes HostIdentity
                    // again. HostIdentityLost is cleared once it can be unwrapped, even when its
                    // bytes don't import.
                    if (!busy && HostIdentityLost != null)
                    {
                        byte[]? lost = Secret.Unprotect(HostIdentityLost);
                        if (lost != null)
                        {
                            changed = true;
                            try
                            {
                                key.ImportPkcs8PrivateKey(lost, out _);
                                HostIdentity = HostIdentityLost;
                                imported = true;
                                Log.Write("The identity key that couldn't be read can be again: it is this computer's key once more");
                            }
                            catch (CryptographicException)
                            {
                            }
                            HostIdentityLost = null;
                        }
                    }
                    // Unreadable means stored text that Secret can't unwrap and that IsForeign
                    // doesn't claim. Such a key, a readable key that won't import, or no key at
                    // all leads to a new key; a foreign key leaves the file alone and uses a
                    // temporary key.
                    bool unreadable = !imported && stored == null && !string.IsNullOrEmpty(HostIdentity) && !Secret.IsForeign(HostIdentity);
                    if (!imported && (stored != null || string.IsNullOrEmpty(HostIdentity) || unreadable))
                    {
                        // When the lock stayed busy, no new key is written, and the caller gets
                        // SettingsBusyException.
                        if (busy)
                        {
                            key.Dispose();
                            throw new SettingsBusyException();
                        }
                        string made = Secret.Protect(key.ExportPkcs8PrivateKey());
                        if (unreadable)
                        {
                            // The first lost key is kept; a later replacement doesn't overwrite
                            // it.
                            HostIdentityLost ??= HostIdentity;
                            replaced = true;
                        }
                        HostIdentity = made;
                        changed = true;
                    }
                    else if (!imported)
                    {
                        Log.Write("The stored identity key can't be read here: using a temporary one");
                    }
                    _identity = key;
                }
                // Saved outside _gate, but still under _saving and the lock file.
                if (changed && Persist)
                {
                    Save(held != null);
                }
                if (replaced && Persist)
                {
                    try
                    {
                        Log.Write("The stored identity key can't be read: kept aside, and this computer has a new one");
                        IdentityReplaced?.Invoke("This computer's identity key can't be read any more, so it has a new one. Other computers will ask about it once. The old key is kept, and comes back if it can be read again.");
                    }
                    catch (Exception e)
                    {
                        Log.Write("Reporting the new identity failed: " + e.Message);
                    }
                }
                return key;
            }
        }
    }

    /// <summary>
    /// The key is derived before taking _gate, from 16 fresh random bytes of salt; a null or empty
    /// password clears both values. Salt and key are set together under _gate, so readers under
    /// _gate see both from the same call.
    /// </summary>
    public void SetPassword(string? password)
    {
        string? salt = null;
        string? key = null;
        if (!string.IsNullOrEmpty(password))
        {
            byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
            salt = Convert.ToBase64String(saltBytes);
            key = Secret.Protect(Auth.DeriveKey(password, saltBytes));
        }
        ReloadIfChanged();
        lock (_gate)
        {
            PasswordSalt = salt;
            PasswordKey = key;
        }
        Save();
    }

    public (byte[], byte[]?) GetPasswordMaterial()
    {
        Refresh();
        lock (_gate)
        {
            return PasswordMaterial();
        }
    }

    public bool IsPasswordMaterial(byte[] salt, byte[]? key)
    {
        Refresh();
        lock (_gate)
        {
            return SamePassword(salt, key);
        }
    }

    (byte[], byte[]?) PasswordMaterial()
    {
        // Without a password the salt is 16 zero bytes and the key null, so callers get a salt
        // even then.
        if (!HasPassword)
        {
            return (new byte[16], null);
        }
        // The key can be null even here, when Secret can't unwrap it.
        return (Convert.FromBase64String(PasswordSalt!), Secret.Unprotect(PasswordKey));
    }

    /// <summary>
    /// True only when the salt matches and the keys are both absent or equal; the keys are compared
    /// in fixed time.
    /// </summary>
    bool SamePassword(byte[] salt, byte[]? key)
    {
        (byte[] storedSalt, byte[]? storedKey) = PasswordMaterial();
        if (!storedSalt.AsSpan().SequenceEqual(salt))
        {
            return false;
        }
        if (storedKey != null)
        {
            return key != null && CryptographicOperations.FixedTimeEquals(storedKey, key);
        }
        return key == null;
    }

    public byte[]? GetTrustToken(string deviceId)
    {
        Refresh();
        lock (_gate)
        {
            TrustedDevice? device = Trusted.FirstOrDefault(d => d.Id == deviceId);
            return device == null ? null : Secret.Unprotect(device.Token);
        }
    }

    public bool IsTrusted(string deviceId)
    {
        Refresh();
        lock (_gate)
        {
            return Trusted.Any(d => d.Id == deviceId);
        }
    }

    public byte[]? IssueTrust(string deviceId, string name) => IssueTrust(deviceId, name, null, null);

    public byte[]? IssueTrustForPassword(string deviceId, string name, byte[] salt, byte[]? key) =>
        IssueTrust(deviceId, name, salt, key);

    /// <summary>
    /// Issues a fresh 32-byte token, replacing any earlier entry for the device, and returns it
    /// unwrapped; only the protected form is saved. When a salt is given, the password must still
    /// be the one the caller checked, or null is returned and nothing changes.
    /// </summary>
    byte[]? IssueTrust(string deviceId, string name, byte[]? salt, byte[]? key)
    {
        byte[] token = RandomNumberGenerator.GetBytes(32);
        ReloadIfChanged();
        lock (_gate)
        {
            if (salt != null && !SamePassword(salt, key))
            {
                return null;
            }
            Trusted.RemoveAll(d => d.Id == deviceId);
            // Added uses local time, unlike SignedInFrom, which uses UTC.
            Trusted.Add(new TrustedDevice { Id = deviceId, Name = name, Token = Secret.Protect(token), Added = DateTime.Now });
        }
        Save();
        return token;
    }

    public void RemoveTrusted(string deviceId)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            Trusted.RemoveAll(d => d.Id == deviceId);
        }
        Save();
    }

    public List<TrustedDevice> TrustedSnapshot()
    {
        Refresh();
        lock (_gate)
        {
            return Trusted.ToList();
        }
    }

    /// <summary>The addresses that signed in lately, oldest first.</summary>
    internal List<IPAddress> SignedInFromSnapshot()
    {
        // Skips entries older than 30 days, keeps the newest 32, then reverses them so the oldest
        // comes first; keys that aren't addresses are dropped. No reload happens here.
        DateTime now = DateTime.UtcNow;
        lock (_gate)
        {
            return SignedInFrom
                .Where(kv => now - kv.Value <= SignedInFromKept)
                .OrderByDescending(kv => kv.Value)
                .Take(MaxSignedInFrom)
                .Reverse()
                .Select(kv => IPAddress.TryParse(kv.Key, out IPAddress? address) ? address : null)
                .OfType<IPAddress>()
                .ToList();
        }
    }

    internal void NoteSignedIn(IPAddress address)
    {
        string key = address.ToString();
        DateTime now = DateTime.UtcNow;
        ReloadIfChanged();
        lock (_gate)
        {
            // A sign-in from an address already noted within the last day writes nothing.
            if (SignedInFrom.TryGetValue(key, out DateTime last) && now - last < TimeSpan.FromDays(1))
            {
                return;
            }
            SignedInFrom[key] = now;
            // Sorted newest first, so index 32 and beyond are the oldest; those, and any older
            // than 30 days, are removed. For example, with 32 entries and a new address, the
            // oldest one goes.
            foreach (string old in SignedInFrom
                         .OrderByDescending(kv => kv.Value)
                         .Where((kv, i) => i >= MaxSignedInFrom || now - kv.Value > SignedInFromKept)
                         .Select(kv => kv.Key)
                         .ToList())
            {
                SignedInFrom.Remove(old);
            }
        }
        Save();
    }

    public bool HasHostToken(string hostId)
    {
        Refresh();
        lock (_gate)
        {
            return HostTokens.ContainsKey(hostId);
        }
    }

    public byte[]? GetHostToken(string hostId)
    {
        Refresh();
        lock (_gate)
        {
            return HostTokens.TryGetValue(hostId, out string? token) ? Secret.Unprotect(token) : null;
        }
    }

    public void SetHostToken(string hostId, byte[] token)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            HostTokens[hostId] = Secret.Protect(token);
        }
        Save();
    }

    public void ForgetHostToken(string hostId)
    {
        ReloadIfChanged();
        bool removed;
        lock (_gate)
        {
            removed = HostTokens.Remove(hostId);
        }
        if (removed)
        {
            Save();
        }
    }

    public string? GetPinnedHost(string hostId)
    {
        Refresh();
        lock (_gate)
        {
            return PinnedHosts.TryGetValue(hostId, out string? key) ? key : null;
        }
    }

    public void PinHost(string hostId, string identityKey)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            // Pinning the same key again writes nothing.
            if (PinnedHosts.TryGetValue(hostId, out string? pinned) && pinned == identityKey)
            {
                return;
            }
            PinnedHosts[hostId] = identityKey;
        }
        Save();
    }

    internal bool KnowsComputer(string hostId)
    {
        lock (_gate)
        {
            // A pin, a favourite or a known host each count; no reload happens here.
            return PinnedHosts.ContainsKey(hostId) || Favourites.Contains(hostId) || KnownHosts.Any(k => k.Id == hostId);
        }
    }

    public void AddManualHost(string host)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            // Duplicates are checked ignoring case, but the text is stored as typed.
            if (ManualHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            ManualHosts.Add(host);
        }
        Save();
    }

    public void RemoveManualHost(string host)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            ManualHosts.RemoveAll(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase));
        }
        Save();
    }

    public string[] ManualHostsSnapshot()
    {
        lock (_gate)
        {
            return ManualHosts.ToArray();
        }
    }

    public string? GetPeerName(string hostId)
    {
        lock (_gate)
        {
            return PeerNames != null && PeerNames.TryGetValue(hostId, out string? name) ? name : null;
        }
    }

    public void SetPeerName(string hostId, string? name)
    {
        // Passed through NetUtil.CleanName with 64 and an empty fallback; a name that comes out
        // empty removes the entry.
        name = name == null ? null : NetUtil.CleanName(name, 64, "");
        ReloadIfChanged();
        lock (_gate)
        {
            PeerNames ??= [];
            if (string.IsNullOrEmpty(name))
            {
                PeerNames.Remove(hostId);
            }
            else
            {
                PeerNames[hostId] = name;
            }
        }
        Save();
    }

    public HostView? GetView(string hostId)
    {
        Refresh();
        lock (_gate)
        {
            return Views.TryGetValue(hostId, out HostView? view) ? view : null;
        }
    }

    public void SetView(string hostId, HostView view)
    {
        // The same Quality round trip as in Normalize, so an equal saved view is recognised and
        // nothing is written.
        view = view with { Quality = view.Quality };
        ReloadIfChanged();
        lock (_gate)
        {
            if (Views.TryGetValue(hostId, out HostView? saved) && saved == view)
            {
                return;
            }
            Views[hostId] = view;
        }
        Save();
    }

    public HashSet<string> FavouritesSnapshot()
    {
        lock (_gate)
        {
            return Favourites.ToHashSet();
        }
    }

    public void SetFavourite(string hostId, bool favourite)
    {
        ReloadIfChanged();
        lock (_gate)
        {
            // Already in the wanted state, so nothing is written. Removal takes out every copy.
            if (Favourites.Contains(hostId) == favourite)
            {
                return;
            }
            if (favourite)
            {
                Favourites.Add(hostId);
            }
            else
            {
                Favourites.RemoveAll(f => f == hostId);
            }
        }
        Save();
    }

    static bool IsIPv4(string? text) =>
        IPAddress.TryParse(text, out IPAddress? address) && address.AddressFamily == AddressFamily.InterNetwork;

    public List<KnownHost> KnownHostsSnapshot()
    {
        lock (_gate)
        {
            // Copies each entry, so callers can't change the stored ones outside _gate.
            return KnownHosts.Select(k => k.Clone()).ToList();
        }
    }

    /// <summary>Remembers a computer on this network that was connected to, so it can be woken later.</summary>
    internal void RememberForWaking(Peer peer, IPAddress connectedTo)
    {
        // An IPv4-mapped IPv6 address becomes plain IPv4, so it can equal the peer's address.
        if (connectedTo.IsIPv4MappedToIPv6)
        {
            connectedTo = connectedTo.MapToIPv4();
        }
        // Only a peer that has a hardware address is remembered, and only when it was reached at
        // the address it advertises, on the local network and not loopback.
        if (peer?.Hw == null || !peer.Address.Equals(connectedTo) || !NetUtil.IsLan(peer.Address) || IPAddress.IsLoopback(peer.Address))
        {
            return;
        }
        ReloadIfChanged();
        bool changed;
        lock (_gate)
        {
            KnownHost? known = KnownHosts.FirstOrDefault(k => k.Id == peer.Id);
            if (known == null)
            {
                known = new KnownHost { Id = peer.Id };
                KnownHosts.Add(known);
            }
            // connected is true, so the hardware, IP and broadcast addresses are all updated.
            changed = SeenAgain(known, peer, DateTime.UtcNow, true);
        }
        if (changed)
        {
            Save();
        }
    }

    /// <summary>
    /// Picks out the already-remembered peers under _gate first, so no reload happens when none of
    /// them is known. Peers seen this way update only their name and last-seen time. Returns
    /// whether anything was saved.
    /// </summary>
    internal bool SeeKnownHosts(IEnumerable<Peer> peers)
    {
        DateTime now = DateTime.UtcNow;
        bool changed = false;
        List<Peer> known;
        lock (_gate)
        {
            known = peers.Where(p => KnownHosts.Any(k => k.Id == p.Id)).ToList();
        }
        if (known.Count == 0)
        {
            return false;
        }
        ReloadIfChanged();
        lock (_gate)
        {
            foreach (Peer peer in known)
            {
                KnownHost? host = KnownHosts.FirstOrDefault(k => k.Id == peer.Id);
                if (host != null && SeenAgain(host, peer, now, false))
                {
                    changed = true;
                }
            }
        }
        if (changed)
        {
            Save();
        }
        return changed;
    }

    static bool SeenAgain(KnownHost known, Peer peer, DateTime now, bool connected)
    {
        bool changed = false;
        if (known.Name != peer.Name)
        {
            known.Name = peer.Name;
            changed = true;
        }
        if (connected && peer.Hw != null && known.Hw != peer.Hw)
        {
            known.Hw = peer.Hw;
            changed = true;
        }
        if (connected && NetUtil.IsLan(peer.Address) && !IPAddress.IsLoopback(peer.Address) && peer.Address.AddressFamily == AddressFamily.InterNetwork)
        {
            string address = peer.Address.ToString();
            if (known.Address != address)
            {
                known.Address = address;
                changed = true;
            }
            // The broadcast address stays as it was when none can be worked out.
            string? broadcast = NetUtil.BroadcastFor(peer.Address)?.ToString();
            if (broadcast != null && known.Broadcast != broadcast)
            {
                known.Broadcast = broadcast;
                changed = true;
            }
        }
        // LastSeen moves on a change or once it is over a day old, so a peer seen often causes
        // about one write a day. For example, a peer seen 3 hours ago with nothing changed returns
        // false.
        if (changed || now - known.LastSeen > TimeSpan.FromDays(1))
        {
            known.LastSeen = now;
            changed = true;
        }
        return changed;
    }

    public void ForgetKnownHost(string hostId)
    {
        ReloadIfChanged();
        bool removed;
        lock (_gate)
        {
            removed = KnownHosts.RemoveAll(k => k.Id == hostId) > 0;
        }
        if (removed)
        {
            Save();
        }
    }

    public void ForgetWaylandPermission()
    {
        ReloadIfChanged();
        lock (_gate)
        {
            WaylandRestoreToken = null;
            // Resets control to its default of true along with dropping the token.
            WaylandControlAllowed = true;
        }
        Save();
    }
}
