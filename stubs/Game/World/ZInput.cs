/* Stand-in for the game's ZInput: named buttons on the game's default keyboard bindings and keys, read from
   UnityEngine.Input. No gamepad is attached here. */
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    /// <summary>The keyboard binding of each button (the game's defaults); gamepad buttons ("Joy...") have none.</summary>
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl },
        { "AutoRun", KeyCode.Q }, { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift },
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 },
    };

    /// <summary>Whether run toggles on a press instead of being held (the game's setting, off by default).</summary>
    public static bool ToggleRun { get; set; }

    public static Vector2 pointerPosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);

    public static bool IsGamepadActive() => false;

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    /// <summary>The name of the key bound to a button ("E", "Space"...), or "" when none is.</summary>
    public static string GetBoundKeyString(string name, bool emptyNoKeyboard = false) =>
        s_buttons.TryGetValue(name, out KeyCode code) ? code.ToString() : "";

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    internal static void ResetStatics() => ToggleRun = false;
}
