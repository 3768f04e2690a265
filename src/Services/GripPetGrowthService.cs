/*
 * Keeps per-pet experience totals for virtual pets, derives levels from them on a rising per-level
 * curve, removes some XP after more than a day without interaction, and persists everything to a
 * JSON file beside the pet assets. Each record method takes `_sync` and gets or creates the
 * profile. It applies decay, adds XP and builds a snapshot, then raises `ProfileChanged` and
 * `PetLevelUp` after the lock is released. All writes go through `SaveToDiskLocked`, which skips
 * clean state and throttles unforced saves. The file is read once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// Virtual pet "growth" profiles (daily use, feed, pet) persisted beside pet assets in <c>pets/pet_profiles.json</c>.
/// Thread-safe for UI calls; disk writes are atomic and throttled to limit I/O.
/// </summary>
public sealed class GripPetGrowthService : IGripPetGrowthService
{
    public const string ProfilesFileName = "pet_profiles.json";

    private const int MaxCustomNameLength = 24;
    /// <summary>
    /// Only unforced saves are throttled; renames, level-ups, decay from `ApplyDecayIfNeeded` and
    /// `Flush` always write when dirty.
    /// </summary>
    private const long SaveThrottleMs = 2500;

    public const int MaxLevel = 99;
    public const int IconUnlockLevel = 5;
    /// <summary>
    /// Cooldown applies only to feature-use XP and is tracked per pet; feed and pet clicks have no
    /// cooldown.
    /// </summary>
    private const long FeatureXpCooldownMs = 2000;
    private const double XpPerFeatureUse = 10;
    private const double XpPerFeedClick = 3;
    private const double XpPerSatisfiedExtra = 4;
    private const double XpPerPetClick = 1.5;
    private const double XpPerPetSatisfiedExtra = 3;
    /// <summary>
    /// Decay starts after 24 idle hours and removes 0.5 XP per further hour, capped at 120 per
    /// application; e.g. 48 idle hours gives 24 hours past grace, a loss of 12 XP, and the cap is
    /// reached at 240 hours past grace.
    /// </summary>
    private const long DecayGraceMs = 86_400_000;
    private const long HourMs = 3_600_000;
    private const double MaxDecayXpPerApply = 120;
    private const double DecayXpPerHour = 0.5;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly object _sync = new();
    private readonly string _profilesPath;
    /// <summary>
    /// Pet ids are compared ignoring case, so "Cat" and "cat" share one profile.
    /// </summary>
    private readonly Dictionary<string, GripPetGrowthProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Held only in memory, so the feature-use cooldown restarts empty on every launch.
    /// </summary>
    private readonly Dictionary<string, long> _lastFeatureXpByPet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by any XP or name change and cleared only after a successful write, so a failed or
    /// throttled save is retried by a later one.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Starts at 0, so the first unforced save is never throttled.
    /// </summary>
    private long _lastSaveUtcMs;
    /// <summary>Set when the profiles file could not be read, so the first save keeps it as .bak.</summary>
    private bool _keepUnreadFile;

    public event EventHandler<GripPetLevelUpEventArgs>? PetLevelUp;
    public event EventHandler? ProfileChanged;

    public GripPetGrowthService(string petsDirectory)
    {
        var root = Path.GetFullPath(petsDirectory);
        _profilesPath = Path.Combine(root, ProfilesFileName);
        LoadFromDisk();
    }

    public string ProfilesFilePath => _profilesPath;

    /// <summary>
    /// Levels below 1 are treated as 1. Examples: level 1 needs 20; level 2 gives 20+25+3+0.095 =
    /// 48.095, rounded to 48; level 3 gives 20+50+12+0.76 = 82.76, rounded to 83.
    /// </summary>
    public static double XpRequiredForLevelUp(int level)
    {
        var n = Math.Max(1, level);
        var raw = 20 + 25 * (n - 1) + 3 * (n - 1) * (n - 1) + 0.095 * (n - 1) * (n - 1) * (n - 1);
        return Math.Round(raw);
    }

    /// <summary>
    /// Sums the per-level costs of every level below the target, clamped to 1..MaxLevel; target 3
    /// gives 20+48 = 68, target 1 gives 0.
    /// </summary>
    public static double TotalXpForLevel(int targetLevel)
    {
        var clamped = Math.Max(1, Math.Min(MaxLevel, targetLevel));
        double total = 0;
        for (var lv = 1; lv < clamped; lv++)
            total += XpRequiredForLevelUp(lv);
        return total;
    }

    /// <summary>
    /// Walks up from level 1, subtracting each level's cost while enough XP remains. The 1e-9
    /// tolerance lets totals a hair below a threshold still advance. Example: 70 XP passes 20 and
    /// 48, leaving 2 of the 83 needed for level 3. At MaxLevel it reports a full bar (cap of cap),
    /// and XP beyond that is not shown. NaN, infinite or negative input counts as 0.
    /// </summary>
    public static (int Level, double CurrentLevelXp, double NextLevelXp) ComputeLevel(double totalXp)
    {
        if (double.IsNaN(totalXp) || double.IsInfinity(totalXp) || totalXp < 0)
            totalXp = 0;

        var level = 1;
        var remaining = totalXp;
        while (level < MaxLevel)
        {
            var need = XpRequiredForLevelUp(level);
            if (remaining + 1e-9 < need)
                return (level, remaining, need);

            remaining -= need;
            level++;
        }

        var cap = XpRequiredForLevelUp(MaxLevel);
        return (MaxLevel, cap, cap);
    }

    public static bool IsGrowthSupported(GripPetDefinition? pet)
        => pet is not null && !IsClassicDots(pet.Id) && !string.Equals(pet.Mode, "dots", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank ids count as classic dots, so id-based methods return early for them and the
    /// later `petId!` lookups never see null.
    /// </summary>
    public static bool IsClassicDots(string? petId)
        => string.IsNullOrWhiteSpace(petId)
        || string.Equals(petId.Trim(), "dots", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// May add a new profile to memory without setting `_dirty`, so viewing a pet alone writes
    /// nothing. Decay is not applied here.
    /// </summary>
    public GripPetGrowthSnapshot GetSnapshot(GripPetDefinition pet, long? nowUtcMs = null)
    {
        if (pet is null)
            throw new ArgumentNullException(nameof(pet));
        var defaultName = GripPetCatalogService.GetLocalizedName(pet);
        if (!IsGrowthSupported(pet))
        {
            return new GripPetGrowthSnapshot
            {
                PetId = pet.Id,
                DefaultName = defaultName,
                IsSupported = false
            };
        }

        lock (_sync)
        {
            var now = nowUtcMs ?? NowMs();
            var profile = GetOrCreateProfileLocked(pet.Id, now);
            return BuildSnapshotLocked(profile, defaultName);
        }
    }

    /// <summary>
    /// Read-only: a pet without a stored profile gets the catalog name and no profile is created.
    /// </summary>
    public string GetDisplayName(GripPetDefinition pet)
    {
        if (pet is null)
            return string.Empty;
        var def = GripPetCatalogService.GetLocalizedName(pet);
        if (!IsGrowthSupported(pet))
            return def;
        lock (_sync)
        {
            return _profiles.TryGetValue(pet.Id, out var p) && !string.IsNullOrWhiteSpace(p.CustomName)
                ? p.CustomName!
                : def;
        }
    }

    public string? GetCustomName(string? petId)
    {
        if (IsClassicDots(petId))
            return null;
        lock (_sync)
        {
            return _profiles.TryGetValue(petId!, out var p) && !string.IsNullOrWhiteSpace(p.CustomName)
                ? p.CustomName
                : null;
        }
    }

    /// <summary>
    /// The ordinal comparison means a change only in letter case still counts as a rename. A blank
    /// name normalizes to null and clears the custom name. Renames save immediately.
    /// </summary>
    public void SetCustomName(string petId, string? customName)
    {
        if (IsClassicDots(petId))
            return;
        var normalized = NormalizeCustomName(customName);
        bool changed;
        lock (_sync)
        {
            var profile = GetOrCreateProfileLocked(petId, NowMs());
            changed = !string.Equals(profile.CustomName, normalized, StringComparison.Ordinal);
            if (changed)
            {
                profile.CustomName = normalized;
                _dirty = true;
                SaveToDiskLocked(force: true);
            }
        }
        if (changed)
            ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsAppIconUnlocked(string? petId)
    {
        if (IsClassicDots(petId))
            return false;
        lock (_sync)
        {
            if (!_profiles.TryGetValue(petId!, out var p))
                return false;
            var (level, _, _) = ComputeLevel(p.TotalXp);
            // Checking the highest level reached keeps the icon unlocked after decay drops the
            // current level below 5.
            return p.HighestLevelReached >= IconUnlockLevel || level >= IconUnlockLevel;
        }
    }

    public GripPetGrowthSnapshot RecordFeatureUse(GripPetDefinition pet, long? nowUtcMs = null)
    {
        if (pet is null)
            throw new ArgumentNullException(nameof(pet));
        if (!IsGrowthSupported(pet))
            return GetSnapshot(pet, nowUtcMs);

        var now = nowUtcMs ?? NowMs();
        GripPetLevelUpEventArgs? levelUp = null;
        bool changed;
        GripPetGrowthSnapshot snapshot;
        lock (_sync)
        {
            var profile = GetOrCreateProfileLocked(pet.Id, now);
            ApplyDecayLocked(profile, now);
            // The `now >= lastXp` check means a clock that moved backwards grants XP instead of
            // blocking it.
            if (_lastFeatureXpByPet.TryGetValue(pet.Id, out var lastXp)
                && now >= lastXp
                && now - lastXp < FeatureXpCooldownMs)
            {
                // A use inside the cooldown gives no XP but still refreshes the interaction time,
                // which postpones decay. Nothing is marked dirty.
                profile.LastInteractionUtcMs = Math.Max(profile.LastInteractionUtcMs, now);
                changed = false;
            }
            else
            {
                _lastFeatureXpByPet[pet.Id] = now;
                profile.FeatureUseCount++;
                levelUp = AddXpLocked(profile, XpPerFeatureUse, now);
                changed = true;
            }
            snapshot = BuildSnapshotLocked(profile, GripPetCatalogService.GetLocalizedName(pet));
        }
        // Events fire only after `_sync` is released, so subscribers run without holding the lock.
        if (changed)
            ProfileChanged?.Invoke(this, EventArgs.Empty);
        if (levelUp is not null)
            PetLevelUp?.Invoke(this, levelUp);
        return snapshot;
    }

    public GripPetGrowthSnapshot RecordFeed(GripPetDefinition pet, bool satisfiedBonus, long? nowUtcMs = null)
    {
        if (pet is null)
            throw new ArgumentNullException(nameof(pet));
        if (!IsGrowthSupported(pet))
            return GetSnapshot(pet, nowUtcMs);

        var now = nowUtcMs ?? NowMs();
        // A feed click gives 3 XP, or 7 with the satisfied bonus. `ProfileChanged` is raised on
        // every call.
        var delta = XpPerFeedClick + (satisfiedBonus ? XpPerSatisfiedExtra : 0);
        GripPetLevelUpEventArgs? levelUp;
        GripPetGrowthSnapshot snapshot;
        lock (_sync)
        {
            var profile = GetOrCreateProfileLocked(pet.Id, now);
            ApplyDecayLocked(profile, now);
            profile.FeedCount++;
            levelUp = AddXpLocked(profile, delta, now);
            snapshot = BuildSnapshotLocked(profile, GripPetCatalogService.GetLocalizedName(pet));
        }
        ProfileChanged?.Invoke(this, EventArgs.Empty);
        if (levelUp is not null)
            PetLevelUp?.Invoke(this, levelUp);
        return snapshot;
    }

    public GripPetGrowthSnapshot RecordPet(GripPetDefinition pet, bool satisfiedBonus, long? nowUtcMs = null)
    {
        if (pet is null)
            throw new ArgumentNullException(nameof(pet));
        if (!IsGrowthSupported(pet))
            return GetSnapshot(pet, nowUtcMs);

        var now = nowUtcMs ?? NowMs();
        // A pet click gives 1.5 XP, or 4.5 with the satisfied bonus.
        var delta = XpPerPetClick + (satisfiedBonus ? XpPerPetSatisfiedExtra : 0);
        GripPetLevelUpEventArgs? levelUp;
        GripPetGrowthSnapshot snapshot;
        lock (_sync)
        {
            var profile = GetOrCreateProfileLocked(pet.Id, now);
            ApplyDecayLocked(profile, now);
            profile.PetCount++;
            levelUp = AddXpLocked(profile, delta, now);
            snapshot = BuildSnapshotLocked(profile, GripPetCatalogService.GetLocalizedName(pet));
        }
        ProfileChanged?.Invoke(this, EventArgs.Empty);
        if (levelUp is not null)
            PetLevelUp?.Invoke(this, levelUp);
        return snapshot;
    }

    /// <summary>
    /// Only an existing profile is decayed. A forced save and the event happen only when XP
    /// actually dropped. The record methods instead rely on the save inside `AddXpLocked` to
    /// persist their decay.
    /// </summary>
    public void ApplyDecayIfNeeded(string? activePetId, long? nowUtcMs = null)
    {
        if (IsClassicDots(activePetId))
            return;
        var now = nowUtcMs ?? NowMs();
        bool changed;
        lock (_sync)
        {
            if (!_profiles.TryGetValue(activePetId!, out var profile))
                return;
            changed = ApplyDecayLocked(profile, now);
            if (changed)
                SaveToDiskLocked(force: true);
        }
        if (changed)
            ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes pending changes regardless of the throttle; does nothing when nothing is dirty.
    /// </summary>
    public void Flush()
    {
        lock (_sync)
        {
            SaveToDiskLocked(force: true);
        }
    }

    // --- internals ----------------------------------------------------------

    private GripPetLevelUpEventArgs? AddXpLocked(GripPetGrowthProfile profile, double xpDelta, long nowUtcMs)
    {
        var levelBefore = ComputeLevel(profile.TotalXp).Level;
        // Uses the same unlock rule as `IsAppIconUnlocked`, captured before the XP is added.
        var hadIconBefore = (profile.HighestLevelReached >= IconUnlockLevel) || levelBefore >= IconUnlockLevel;

        // Negative deltas are ignored, so this path never lowers XP.
        profile.TotalXp = Math.Max(0, profile.TotalXp + Math.Max(0, xpDelta));
        profile.LastInteractionUtcMs = nowUtcMs;
        var (levelAfter, _, _) = ComputeLevel(profile.TotalXp);
        if (levelAfter > profile.HighestLevelReached)
            profile.HighestLevelReached = levelAfter;

        _dirty = true;
        var leveledUp = levelAfter > levelBefore;
        // A level-up forces a write; other gains may be throttled and stay dirty until a later
        // save.
        SaveToDiskLocked(force: leveledUp);
        if (!leveledUp)
            return null;

        var hasIconAfter = profile.HighestLevelReached >= IconUnlockLevel;
        var unlockedIcon = !hadIconBefore && hasIconAfter;
        // Reports the whole jump, e.g. 3 to 5 in one gain. The icon flag is true only for the gain
        // that first reaches level 5.
        return new GripPetLevelUpEventArgs(profile.PetId, levelBefore, levelAfter, unlockedIcon);
    }

    /// <summary>
    /// Returns true only when XP actually fell. Every path that reaches the idle check restamps the
    /// interaction time to now, so the next decay needs a fresh 24-hour grace. A zero timestamp
    /// means none was recorded: it is stamped and no decay is applied.
    /// </summary>
    private bool ApplyDecayLocked(GripPetGrowthProfile profile, long nowUtcMs)
    {
        if (profile.LastInteractionUtcMs <= 0)
        {
            profile.LastInteractionUtcMs = nowUtcMs;
            return false;
        }

        var idle = nowUtcMs - profile.LastInteractionUtcMs;
        if (idle <= DecayGraceMs)
            return false;

        var decayBlocks = (idle - DecayGraceMs) / (double)HourMs;
        var loss = Math.Min(MaxDecayXpPerApply, decayBlocks * DecayXpPerHour);
        // With XP already at 0 the clock is still advanced but nothing is marked dirty.
        if (loss <= 0 || profile.TotalXp <= 0)
        {
            profile.LastInteractionUtcMs = nowUtcMs;
            return false;
        }

        var before = profile.TotalXp;
        profile.TotalXp = Math.Max(0, profile.TotalXp - loss);
        profile.LastInteractionUtcMs = nowUtcMs;
        if (Math.Abs(profile.TotalXp - before) > 1e-6)
        {
            _dirty = true;
            return true;
        }

        return false;
    }

    private GripPetGrowthProfile GetOrCreateProfileLocked(string petId, long nowUtcMs)
    {
        if (!_profiles.TryGetValue(petId, out var p))
        {
            // New profiles start at level 1 and are not marked dirty; they persist only with the
            // next real change.
            p = new GripPetGrowthProfile
            {
                PetId = petId,
                TotalXp = 0,
                HighestLevelReached = 1,
                LastInteractionUtcMs = nowUtcMs
            };
            _profiles[petId] = p;
        }

        return p;
    }

    private static GripPetGrowthSnapshot BuildSnapshotLocked(GripPetGrowthProfile profile, string defaultName)
    {
        var (level, currentXp, nextXp) = ComputeLevel(profile.TotalXp);
        // The highest level shown is never below the current level, even if the stored value lags.
        var highest = Math.Max(level, Math.Max(1, profile.HighestLevelReached));
        return new GripPetGrowthSnapshot
        {
            PetId = profile.PetId,
            DefaultName = defaultName,
            CustomName = profile.CustomName ?? string.Empty,
            Level = level,
            HighestLevelReached = highest,
            CurrentLevelXp = currentXp,
            NextLevelXp = nextXp,
            TotalXp = profile.TotalXp,
            FeatureUseCount = profile.FeatureUseCount,
            FeedCount = profile.FeedCount,
            PetCount = profile.PetCount,
            IsSupported = true
        };
    }

    /// <summary>
    /// Trims, cuts to 24 characters, then trims again so a cut cannot leave trailing spaces. Blank
    /// input becomes null.
    /// </summary>
    private static string? NormalizeCustomName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var trimmed = raw.Trim();
        if (trimmed.Length > MaxCustomNameLength)
            trimmed = trimmed.Substring(0, MaxCustomNameLength).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private void LoadFromDisk()
    {
        lock (_sync)
        {
            // Clears memory first, so a failed read leaves no profiles rather than partial ones.
            _profiles.Clear();
            try
            {
                if (!File.Exists(_profilesPath))
                    return;

                var json = File.ReadAllText(_profilesPath, Encoding.UTF8);
                var doc = JsonSerializer.Deserialize<ProfilesDocument>(json, JsonOpts);
                if (doc?.Profiles is not null)
                {
                    foreach (var kv in doc.Profiles)
                    {
                        // Blank keys, null entries and classic-dots ids are dropped. The
                        // dictionary key overrides any `PetId` stored inside the entry.
                        if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value is null || IsClassicDots(kv.Key))
                            continue;

                        var p = kv.Value;
                        p.PetId = kv.Key;
                        p.CustomName = NormalizeCustomName(p.CustomName);
                        p.TotalXp = double.IsNaN(p.TotalXp) || double.IsInfinity(p.TotalXp) || p.TotalXp < 0 ? 0 : p.TotalXp;
                        var (needLevel, _, _) = ComputeLevel(p.TotalXp);
                        // Repairs the stored highest level so it is at least the level implied by
                        // the sanitized XP.
                        p.HighestLevelReached = Math.Max(needLevel, Math.Max(1, p.HighestLevelReached));
                        _profiles[kv.Key] = p;
                    }
                }
            }
            catch
            {
                // Malformed or unreadable profiles start fresh; the file is kept aside on the
                // first save rather than overwritten.
                _keepUnreadFile = true;
            }
        }
    }

    private void SaveToDiskLocked(bool force)
    {
        // Clean state never touches the disk, even when forced.
        if (!_dirty)
            return;
        var now = NowMs();
        if (!force && now - _lastSaveUtcMs < SaveThrottleMs)
            return;

        try
        {
            var dir = Path.GetDirectoryName(_profilesPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var doc = new ProfilesDocument
            {
                SchemaVersion = 1,
                Profiles = new Dictionary<string, GripPetGrowthProfile>(_profiles, StringComparer.OrdinalIgnoreCase)
            };
            var json = JsonSerializer.Serialize(doc, JsonOpts);
            // The full document goes to a .tmp file first, which then replaces or becomes the
            // profiles file. A .bak copy of the old file is kept only when the earlier load
            // failed.
            var tmp = _profilesPath + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            if (File.Exists(_profilesPath))
                File.Replace(tmp, _profilesPath, destinationBackupFileName: _keepUnreadFile ? _profilesPath + ".bak" : null);
            else
                File.Move(tmp, _profilesPath);

            // These reset only after the write succeeds; on an exception `_dirty` stays set, so
            // the next save tries again.
            _dirty = false;
            _keepUnreadFile = false;
            _lastSaveUtcMs = now;
        }
        catch
        {
            // Best-effort persistence; UI growth still updates in memory.
        }
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Shape of the JSON file: a schema number plus profiles keyed by pet id.
    /// </summary>
    private sealed class ProfilesDocument
    {
        public int SchemaVersion { get; set; } = 1;

        public Dictionary<string, GripPetGrowthProfile> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
