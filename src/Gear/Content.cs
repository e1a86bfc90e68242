/*
 * Lists companion gear slots, charm kinds and roles, with a None choice for charms and roles.
 */
namespace BondedCompanion.Gear;

internal enum GearSlot { Collar, Armour, Trinket, Charm }

internal enum PetCharm { None, Ember, Bog, Frost, Storm, Strength, Bond, Saddlebags }

internal enum PetRole { None, Hunter, Healer, Forager, Scout, Hauler }
