/*
 * Exercises the pet catalog, which lists built-in pets and imports, reloads and deletes custom pet
 * files in a pets folder. It also exercises the growth service, which turns feature use, feeding
 * and petting into XP, levels and an app-icon unlock. Each test builds its services on one
 * temporary folder, so a second catalog or growth service on that folder shows what the first one
 * stored. Timestamps are passed in as milliseconds, so cooldowns and idle decay are driven without
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CynoTra.Models;
using CynoTra.Services;
using Xunit;

namespace CynoTra.Tests;

/// <summary>
/// The pet catalog and growth services on one pets folder, as App creates them.
/// </summary>
public sealed class GripPetTests : IDisposable
{
    /// <summary>
    /// One hour in milliseconds, the unit of the timestamps passed to the growth service; the decay
    /// test steps idle time in multiples of it.
    /// </summary>
    private const long Hour = 3_600_000;
    /// <summary>
    /// A fresh GUID per test instance keeps each test's pets folder apart from the others and from
    /// earlier runs.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cynotra-pets-" + Guid.NewGuid().ToString("N"));
    private string PetsDirectory => Path.Combine(_folder, "pets");

    public void Dispose()
    {
        // If a file is still held open, Delete throws IOException; the leftover temp folder is
        // then left behind and the test does not fail.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void BuiltInsAreListedAndUnknownIdsFallBack()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        var pets = catalog.GetAllPets();
        Assert.Contains(pets, p => p.Id == "dots");
        Assert.All(pets, p => Assert.True(p.IsBuiltIn));
        // Lookup of the active pet ignores case, and an unknown id falls back to elec-mouse; a
        // built-in pet can't be deleted, so DeleteCustomPet returns false.
        Assert.Equal("pixel-cat", catalog.GetActivePet("PIXEL-CAT").Id);
        Assert.Equal("elec-mouse", catalog.GetActivePet("no-such-pet").Id);
        Assert.False(catalog.DeleteCustomPet("pixel-cat"));
    }

    [Fact]
    public void CustomPetIsImportedReloadedAndDeleted()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        // Serializing and parsing a built-in pet gives a complete pet to edit; only its id and
        // name are changed before it is written out as a custom file.
        var pet = GripPetCatalogService.TryParsePetJson(GripPetCatalogService.SerializePet(catalog.GetActivePet("pixel-cat")));
        pet.Id = "My Pet";
        pet.Name = "Mine";
        var source = Path.Combine(_folder, "mine" + GripPetCatalogService.FileExtension);
        File.WriteAllText(source, GripPetCatalogService.SerializePet(pet));

        var imported = catalog.ImportFromFile(source);
        // The id "My Pet" comes back lowercased with the space turned into a hyphen, and the pet
        // is marked as custom.
        Assert.Equal(("my-pet", "Mine", false), (imported.Id, imported.Name, imported.IsBuiltIn));
        // A second import of the same id gets a unique one.
        Assert.Equal("my-pet-2", catalog.ImportFromFile(source).Id);

        var reloaded = new GripPetCatalogService(PetsDirectory);
        // A new catalog reads both files back from the folder, and the test expects the later
        // import to be listed first.
        Assert.Equal(new[] { "my-pet-2", "my-pet" }, reloaded.GetAllPets().Where(p => !p.IsBuiltIn).Select(p => p.Id));
        Assert.True(reloaded.DeleteCustomPet("my-pet"));
        // After the delete, asking for the removed id falls back to the default pet, and a third
        // catalog on the folder finds only my-pet-2.
        Assert.Equal("elec-mouse", reloaded.GetActivePet("my-pet").Id);
        Assert.Single(new GripPetCatalogService(PetsDirectory).GetAllPets(), p => !p.IsBuiltIn);
    }

    [Fact]
    public void InvalidFilesAreRefused()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        var bad = Path.Combine(_folder, "bad" + GripPetCatalogService.FileExtension);
        File.WriteAllText(bad, "no pet here");
        // Content that doesn't parse as a pet is refused with InvalidDataException, and so is a
        // file without the pet extension even when its text is JSON.
        Assert.Throws<InvalidDataException>(() => catalog.ImportFromFile(bad));
        var text = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(text, "{}");
        Assert.Throws<InvalidDataException>(() => catalog.ImportFromFile(text));
        Assert.Throws<FileNotFoundException>(() => catalog.ImportFromFile(Path.Combine(_folder, "gone" + GripPetCatalogService.FileExtension)));
        // A malformed file dropped into the folder is skipped on reload.
        File.Copy(bad, Path.Combine(PetsDirectory, "bad" + GripPetCatalogService.FileExtension));
        catalog.ReloadCustomPets();
        Assert.DoesNotContain(catalog.GetAllPets(), p => !p.IsBuiltIn);
    }

    [Fact]
    public void UseFeedingAndPettingEarnXpAndLevelUp()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        // The growth service stores its XP state in the same folder the catalog uses for custom
        // pets.
        IGripPetGrowthService growth = new GripPetGrowthService(PetsDirectory);
        var cat = catalog.GetActivePet("pixel-cat");
        var levelUps = new List<GripPetLevelUpEventArgs>();
        growth.PetLevelUp += (_, e) => levelUps.Add(e);
        // Later events are placed at fixed offsets from this start time, so the cooldown and idle
        // gaps are exact.
        const long t0 = 1_700_000_000_000;

        growth.RecordFeatureUse(cat, t0);
        Assert.Equal(10, growth.RecordFeatureUse(cat, t0 + 1999).TotalXp); // within the cooldown
        growth.RecordFeed(cat, satisfiedBonus: false, t0 + 3000);
        growth.RecordFeed(cat, satisfiedBonus: true, t0 + 4000);
        growth.RecordPet(cat, satisfiedBonus: false, t0 + 5000);
        var snapshot = growth.RecordPet(cat, satisfiedBonus: true, t0 + 6000);
        // Feature use gives 10 and the second call adds nothing, feeding gives 3, or 7 with the
        // satisfied bonus, and petting gives 1.5, or 4.5 with it: 26 XP in all.
        Assert.Equal(10 + 3 + 7 + 1.5 + 4.5, snapshot.TotalXp);
        // With 26 XP the pet is 6 XP into level 2, so level 2 begins at 20 XP, and NextLevelXp at
        // this level is 48.
        Assert.Equal((2, 6.0, 48.0), (snapshot.Level, snapshot.CurrentLevelXp, snapshot.NextLevelXp));
        Assert.Equal((2, 2, 1), (snapshot.FeedCount, snapshot.PetCount, snapshot.FeatureUseCount));
        Assert.Equal((1, 2, false), (levelUps[0].PreviousLevel, levelUps[0].NewLevel, levelUps[0].JustUnlockedAppIcon));

        // Level 5 needs 276 XP in all and unlocks the pet as app icon, once.
        for (var i = 1; i <= 25; i++)
            growth.RecordFeatureUse(cat, t0 + i * 10_000);
        // Uses spaced 10 000 ms apart each earn the full 10 XP: 26 + 25 × 10 = 276, exactly the
        // level 5 threshold.
        Assert.True(growth.IsAppIconUnlocked("pixel-cat"));
        // Each level passed raises its own event, so going from level 2 to level 5 fires three
        // more events after the first.
        Assert.Equal(new[] { 3, 4, 5 }, levelUps.Skip(1).Select(e => e.NewLevel));
        Assert.Single(levelUps, e => e.JustUnlockedAppIcon);
        Assert.False(growth.IsAppIconUnlocked("dots"));
        // The dots pet takes no part in growth: its icon never unlocks, and its snapshot reports
        // IsSupported as false.
        Assert.False(growth.RecordFeed(catalog.GetActivePet("dots"), false).IsSupported);
    }

    [Fact]
    public void XpDecaysAfterADayIdleButTheIconStaysUnlocked()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        IGripPetGrowthService growth = new GripPetGrowthService(PetsDirectory);
        var cat = catalog.GetActivePet("pixel-cat");
        const long t0 = 1_700_000_000_000;
        for (var i = 0; i < 30; i++)
            growth.RecordFeatureUse(cat, t0 + i * 10_000);
        var last = t0 + 29 * 10_000;

        // Thirty uses 10 000 ms apart give 300 XP, and a full idle day after the last one costs
        // nothing.
        growth.ApplyDecayIfNeeded("pixel-cat", last + 24 * Hour);
        Assert.Equal(300, growth.GetSnapshot(cat).TotalXp);
        growth.ApplyDecayIfNeeded("pixel-cat", last + 72 * Hour);
        // At 72 idle hours the pet has lost 24 XP and is down to 276, still level 5.
        Assert.Equal(276, growth.GetSnapshot(cat).TotalXp);
        // The idle clock restarts on each apply; the loss per apply is capped at 120.
        growth.ApplyDecayIfNeeded("pixel-cat", last + 72 * Hour + 1000 * Hour);
        var snapshot = growth.GetSnapshot(cat);
        // The 1000-hour gap would cost more than the cap, so exactly 120 are lost: 276 − 120 =
        // 156, which drops the level to 4 while HighestLevelReached stays 5.
        Assert.Equal((156.0, 4, 5), (snapshot.TotalXp, snapshot.Level, snapshot.HighestLevelReached));
        // The icon stays unlocked although the current level has fallen below 5.
        Assert.True(growth.IsAppIconUnlocked("pixel-cat"));
    }

    [Fact]
    public void CustomNameAndXpAreKeptByANewService()
    {
        var catalog = new GripPetCatalogService(PetsDirectory);
        IGripPetGrowthService growth = new GripPetGrowthService(PetsDirectory);
        var cat = catalog.GetActivePet("pixel-cat");
        // The pet id is matched without regard to case, and the name is trimmed and then cut to 24
        // characters.
        growth.SetCustomName("Pixel-Cat", "  A name that is much longer than twenty-four  ");
        growth.RecordFeed(cat, false);
        // Flush writes the state out, so a second service on the same folder can read it.
        growth.Flush();

        var again = new GripPetGrowthService(PetsDirectory);
        Assert.Equal("A name that is much long", again.GetDisplayName(cat));
        Assert.Equal(3, again.GetSnapshot(cat).TotalXp);
        again.SetCustomName("pixel-cat", " ");
        // A whitespace-only name clears the custom one, and the display name falls back to the
        // pet's localized name.
        Assert.Equal(GripPetCatalogService.GetLocalizedName(cat), again.GetDisplayName(cat));
    }

    [Theory]
    [InlineData(" Happy ", GripPetState.React, true)]
    [InlineData(null, GripPetState.Idle, false)]
    public void StateNamesParseAliases(string? key, GripPetState expected, bool known)
    {
        // TryParse trims the key and accepts Happy as an alias for React; on failure it returns
        // false and leaves Idle in the out value.
        Assert.Equal(known, GripPetStateNames.TryParse(key, out var state));
        Assert.Equal(expected, state);
    }

    [Fact]
    public void EveryStateRoundTripsThroughItsKey()
    {
        foreach (var state in Enum.GetValues<GripPetState>())
        {
            // Every enum value must have a key that parses back to it, so adding a state without a
            // key fails this test.
            Assert.True(GripPetStateNames.TryParse(GripPetStateNames.ToKey(state), out var parsed));
            Assert.Equal(state, parsed);
        }
    }
}
