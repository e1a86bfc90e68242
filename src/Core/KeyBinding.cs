/*
 * Turns a KeyCode setting and a KeyModifier setting into one shortcut and records every instance
 * in a static list. Bind first rewrites an orphaned value stored in the old combined format into
 * the two new settings, then binds both, so BepInEx reads the moved values. IsDown and IsHeld
 * check the key, then call Accepts, which scans all bindings so that a bare key gives way to a
 * held combo on the same key. Only bindings made through Bind take part in that check.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Core;

/// One shortcut, edited as a key picker and a modifier picker. The configuration
/// file stores them as separate settings; shortcuts in the old, combined format
/// are moved over when they are bound.
/// A shortcut without a modifier doesn't fire while another shortcut on the
/// same key has its modifier held, and a key of None never fires.
internal sealed class KeyBinding
{
    /// <summary>
    /// Every binding made by Bind, never removed; Accepts and AnyComboDown scan it.
    /// </summary>
    static readonly List<KeyBinding> All = [];
    readonly ConfigEntry<KeyModifier> _modifier;

    KeyBinding(ConfigEntry<KeyCode> key, ConfigEntry<KeyModifier> modifier)
    {
        KeyEntry = key;
        _modifier = modifier;
    }

    internal ConfigEntry<KeyCode> KeyEntry { get; }
    internal KeyCode Key => KeyEntry.Value;
    internal KeyModifier Modifier => _modifier.Value;

    internal static KeyBinding Bind(ConfigFile config, string section, string name, KeyCode key, KeyModifier modifier, string description)
    {
        var modifierName = name + " Modifier";
        // Has to run before config.Bind, since Bind takes the stored value out of the orphaned
        // entries at that point.
        MoveOldShortcut(config, new ConfigDefinition(section, name), new ConfigDefinition(section, modifierName));

        var binding = new KeyBinding(config.Bind(section, name, key, description),
            config.Bind(section, modifierName, modifier, "Held with the " + name + " key: Shift, Ctrl or Alt (either side), or None for the key on its own."));
        All.Add(binding);
        return binding;
    }

    internal bool IsDown()
    {
        return Key != KeyCode.None && BepInEx.UnityInput.Current.GetKeyDown(Key) && Accepts();
    }

    internal bool IsHeld()
    {
        // True on every frame the key is held, whereas IsDown is true only on the frame it goes
        // down.
        return Key != KeyCode.None && BepInEx.UnityInput.Current.GetKey(Key) && Accepts();
    }

    /// The modifier is held, and if it is none, no other binding has a
    /// modifier for this key that is held now.
    internal bool Accepts()
    {
        // ModifierHeld returns true for None, so a bare binding always passes this step; extra
        // modifiers are not checked, so Ctrl + K still fires while Shift is held as well.
        if (!ModifierHeld(Modifier))
        {
            return false;
        }
        if (Modifier != KeyModifier.None)
        {
            return true;
        }
        // With K bound bare and Shift + K bound elsewhere, holding Shift and pressing K makes this
        // binding return false and the Shift one true.
        foreach (var other in All)
        {
            if (other != this && other.Modifier != KeyModifier.None && other.Key == Key && ModifierHeld(other.Modifier))
            {
                return false;
            }
        }
        return true;
    }

    /// A shortcut with a modifier is down now.
    internal static bool AnyComboDown()
    {
        foreach (var binding in All)
        {
            // Goes through IsDown, so only the frame of the press counts, and Accepts still
            // applies.
            if (binding.Modifier != KeyModifier.None && binding.IsDown())
            {
                return true;
            }
        }
        return false;
    }

    /// What the cursor hints say, as names a player would use.
    internal string[] HintKeys()
    {
        var key = KeyName(Key);
        // The hint names the left-hand modifier, although ModifierHeld takes either side.
        return Modifier switch
        {
            KeyModifier.Shift => ["Left Shift", key],
            KeyModifier.Ctrl => ["Left Ctrl", key],
            KeyModifier.Alt => ["Left Alt", key],
            _ => [key]
        };
    }

    public override string ToString()
    {
        var key = KeyName(Key);
        // A Ctrl binding on LeftAlt reads "Ctrl + Left Alt"; a bare Mouse0 reads "Mouse 1", since
        // mouse buttons are counted from one.
        return Modifier != KeyModifier.None ? Modifier + " + " + key : key;
    }

    /// Readable names for the keys whose enum names aren't.
    static string KeyName(KeyCode key)
    {
        return key switch
        {
            KeyCode.LeftControl => "Left Ctrl",
            KeyCode.RightControl => "Right Ctrl",
            KeyCode.LeftShift => "Left Shift",
            KeyCode.RightShift => "Right Shift",
            KeyCode.LeftAlt => "Left Alt",
            KeyCode.RightAlt => "Right Alt",
            KeyCode.Mouse0 => "Mouse 1",
            KeyCode.Mouse1 => "Mouse 2",
            KeyCode.Mouse2 => "Mouse 3",
            _ => key.ToString()
        };
    }

    static bool ModifierHeld(KeyModifier modifier)
    {
        return modifier switch
        {
            KeyModifier.Shift => BepInEx.UnityInput.Current.GetKey(KeyCode.LeftShift) || BepInEx.UnityInput.Current.GetKey(KeyCode.RightShift),
            KeyModifier.Ctrl => BepInEx.UnityInput.Current.GetKey(KeyCode.LeftControl) || BepInEx.UnityInput.Current.GetKey(KeyCode.RightControl),
            KeyModifier.Alt => BepInEx.UnityInput.Current.GetKey(KeyCode.LeftAlt) || BepInEx.UnityInput.Current.GetKey(KeyCode.RightAlt),
            _ => true
        };
    }

    /// Shortcuts stored in the old, combined format are moved into the two
    /// separate settings, so making the change doesn't reset what the player
    /// set. A modifier setting that is already there is kept.
    static void MoveOldShortcut(ConfigFile config, ConfigDefinition keyDefinition, ConfigDefinition modifierDefinition)
    {
        // OrphanedEntries is a non-public BepInEx property holding file values not yet bound; when
        // reflection can't find it, nothing is moved.
        var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;
        // A value that already parses as a single KeyCode is in the new format and is left alone.
        if (orphans == null || !orphans.TryGetValue(keyDefinition, out var old) || Enum.TryParse(old, out KeyCode _))
        {
            return;
        }
        var shortcut = KeyboardShortcut.Deserialize(old);
        // The key setting keeps only the main key; the modifiers go to the second setting.
        orphans[keyDefinition] = shortcut.MainKey.ToString();
        var modifier = KeyModifier.None;
        // When several modifiers were stored, the last recognised one wins; a stored LeftShift
        // then LeftControl becomes Ctrl, and non-modifier keys are dropped.
        foreach (var held in shortcut.Modifiers)
        {
            modifier = held switch
            {
                KeyCode.LeftShift or KeyCode.RightShift => KeyModifier.Shift,
                KeyCode.LeftControl or KeyCode.RightControl => KeyModifier.Ctrl,
                KeyCode.LeftAlt or KeyCode.RightAlt => KeyModifier.Alt,
                _ => modifier
            };
        }
        if (!orphans.ContainsKey(modifierDefinition))
        {
            orphans[modifierDefinition] = modifier.ToString();
        }
    }
}
