/*
 * Maps the GripPetState enum to the lowercase keys used in pet state maps, and parses keys back,
 * including several aliases. ToKey always returns one of the nine constants. TryParse accepts each
 * constant in any case and with surrounding spaces, so every key from ToKey parses back to the
 * same state. Unknown input yields Idle together with false.
 */
namespace CynoTra.Models;

public static class GripPetStateNames
{
    public const string Idle = "idle";
    public const string React = "react";
    public const string Drag = "drag";
    public const string Sleep = "sleep";
    public const string Feed = "feed";
    public const string Pet = "pet";
    public const string Hungry = "hungry";
    public const string Full = "full";
    public const string Satisfied = "satisfied";

    /// <summary>
    /// Any value not listed, including Idle itself and undefined enum values, maps to "idle".
    /// </summary>
    public static string ToKey(GripPetState state)
    {
        return state switch
        {
            GripPetState.React => React,
            GripPetState.Drag => Drag,
            GripPetState.Sleep => Sleep,
            GripPetState.Feed => Feed,
            GripPetState.Pet => Pet,
            GripPetState.Hungry => Hungry,
            GripPetState.Full => Full,
            GripPetState.Satisfied => Satisfied,
            _ => Idle
        };
    }

    /// <summary>
    /// Example: " Eating " trims and lowercases to "eating" and gives Feed with true, and "Sad"
    /// gives Hungry.
    /// </summary>
    public static bool TryParse(string? key, out GripPetState state)
    {
        // A null key becomes null, matches no case and reaches the default branch.
        var value = key?.Trim().ToLowerInvariant();
        switch (value)
        {
            case Idle:
                state = GripPetState.Idle;
                return true;
            case React:
            case "happy":
            case "action":
                state = GripPetState.React;
                return true;
            case Drag:
            case "dragging":
                state = GripPetState.Drag;
                return true;
            case Sleep:
            case "rest":
                state = GripPetState.Sleep;
                return true;
            case Feed:
            case "eating":
            case "eat":
                state = GripPetState.Feed;
                return true;
            case Pet:
            case "pat":
            case "stroke":
            case "caress":
                state = GripPetState.Pet;
                return true;
            case Hungry:
            case "starving":
            case "sad":
                state = GripPetState.Hungry;
                return true;
            case Full:
            case "stuffed":
            case "satiated":
                state = GripPetState.Full;
                return true;
            case Satisfied:
            case "bliss":
            case "content":
                state = GripPetState.Satisfied;
                return true;
            // State is still set to Idle on failure, so callers that ignore the return value get a
            // usable fallback.
            default:
                state = GripPetState.Idle;
                return false;
        }
    }
}
