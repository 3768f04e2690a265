using System;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// Each pet's XP and level. The bool of RecordFeed and RecordPet marks a bonus (streak or milestone).
/// </summary>
public interface IGripPetGrowthService
{
    event EventHandler<GripPetLevelUpEventArgs>? PetLevelUp;
    event EventHandler? ProfileChanged;
    GripPetGrowthSnapshot GetSnapshot(GripPetDefinition pet, long? nowUtcMs = null);
    string GetDisplayName(GripPetDefinition pet);
    void SetCustomName(string petId, string? customName);
    bool IsAppIconUnlocked(string? petId);
    GripPetGrowthSnapshot RecordFeatureUse(GripPetDefinition pet, long? nowUtcMs = null);
    GripPetGrowthSnapshot RecordFeed(GripPetDefinition pet, bool satisfiedBonus, long? nowUtcMs = null);
    GripPetGrowthSnapshot RecordPet(GripPetDefinition pet, bool satisfiedBonus, long? nowUtcMs = null);
    void ApplyDecayIfNeeded(string? activePetId, long? nowUtcMs = null);
    void Flush();
}
