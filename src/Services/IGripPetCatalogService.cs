using System.Collections.Generic;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// Built-in and custom pets. GetActivePet never returns null: an unknown id falls back to a built-in.
/// </summary>
public interface IGripPetCatalogService
{
    string PetsDirectory { get; }
    IReadOnlyList<GripPetDefinition> GetAllPets();
    GripPetDefinition GetActivePet(string petId);
    void ReloadCustomPets();
    GripPetDefinition ImportFromFile(string sourceFilePath);
    bool DeleteCustomPet(string petId);
}
