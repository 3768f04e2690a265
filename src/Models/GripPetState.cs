namespace CynoTra.Models;

/// <summary>
/// The pet's animation states; files store them as GripPetStateNames keys, never as numbers.
/// Idle is the universal fallback.
/// </summary>
public enum GripPetState
{
    Idle = 0,
    React,
    Drag,
    Sleep,
    Feed,
    Pet,
    Hungry,
    Full,
    Satisfied
}
