/*
 * Lists the modifier keys, or none, that a key press may be paired with.
 */
namespace BondedCompanion.Core;

internal enum KeyModifier { None, Shift, Ctrl, Alt }
