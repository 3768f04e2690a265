/*
 * Tracks a grip pet's progress. GripPetGrowthProfile holds the stored counters and XP.
 * GripPetGrowthSnapshot is an init-only view that adds a derived display name, a progress ratio
 * and an app-icon unlock flag. GripPetLevelUpEventArgs carries one level change as immutable
 * values.
 */
using System;

namespace CynoTra.Models;

/// <summary>
/// Mutable per-pet record. HighestLevelReached starts at 1, and the other counters start at zero.
/// </summary>
public sealed class GripPetGrowthProfile
{
    public string PetId { get; set; } = string.Empty;

    public string? CustomName { get; set; }

    public double TotalXp { get; set; }

    public long LastInteractionUtcMs { get; set; }

    public int HighestLevelReached { get; set; } = 1;

    public int FeatureUseCount { get; set; }

    public int FeedCount { get; set; }

    public int PetCount { get; set; }
}

/// <summary>
/// Read-only view built once with object initializers. The derived properties are recomputed on
/// each read.
/// </summary>
public sealed class GripPetGrowthSnapshot
{
    public string PetId { get; init; } = string.Empty;

    public string DefaultName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty string, unlike the profile's null. Both cases make DisplayName fall
    /// back to DefaultName.
    /// </summary>
    public string? CustomName { get; init; } = string.Empty;

    public string DisplayName =>
        !string.IsNullOrWhiteSpace(CustomName)
            ? CustomName!
            : DefaultName;

    public int Level { get; init; } = 1;

    public int HighestLevelReached { get; init; } = 1;

    public double TotalXp { get; init; }

    public double CurrentLevelXp { get; init; }

    public double NextLevelXp { get; init; } = 20.0;

    /// <summary>
    /// Level 99 and above always shows a full bar. A non-positive target shows an empty bar.
    /// Otherwise the ratio is clamped to 0–1, so 5 of 20 XP gives 0.25.
    /// </summary>
    public double ProgressRatio => Level >= 99
        ? 1.0
        : NextLevelXp <= 0.0
            ? 0.0
            : Math.Max(0.0, Math.Min(1.0, CurrentLevelXp / NextLevelXp));

    /// <summary>
    /// Unlocks at level 5, now or ever reached, but only for a supported pet.
    /// </summary>
    public bool IsAppIconUnlocked => IsSupported && (HighestLevelReached >= 5 || Level >= 5);

    public int FeatureUseCount { get; init; }

    public int FeedCount { get; init; }

    public int PetCount { get; init; }

    public bool IsSupported { get; init; } = true;
}

/// <summary>
/// All values are fixed by the constructor and have no setters.
/// </summary>
public sealed class GripPetLevelUpEventArgs : EventArgs
{
    public string PetId { get; }

    public int PreviousLevel { get; }

    public int NewLevel { get; }

    public bool JustUnlockedAppIcon { get; }

    public GripPetLevelUpEventArgs(string petId, int previousLevel, int newLevel, bool justUnlockedAppIcon)
    {
        PetId = petId;
        PreviousLevel = previousLevel;
        NewLevel = newLevel;
        JustUnlockedAppIcon = justUnlockedAppIcon;
    }
}
