/*
 * Gathers the names of the mod's feature switches as string constants, one for each area from
 * combat modes through babies, so code that checks or lists a switch refers to the same text.
 */
namespace BondedCompanion.Patches;

// Names of the mod's feature switches.
internal static class Features
{
    public const string CombatModes = "Combat modes";
    public const string Injury = "Injury";
    public const string Care = "Care";
    public const string HoverText = "Hover text";
    public const string ChatCommands = "Chat commands";
    public const string Gear = "Gear";
    public const string PetScreen = "Pet screen";
    public const string Roles = "Roles";
    public const string SelectScreen = "Select screen";
    public const string Riding = "Riding";
    public const string BaseSafety = "Base safety";
    public const string Water = "Water";
    public const string Taming = "Taming";
    public const string Babies = "Babies";
}
