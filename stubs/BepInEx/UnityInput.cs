/* Stand-in for BepInEx's UnityInput: UnityInput.Current answers key queries from the engine stand-in's
   UnityEngine.Input (the keys pressed and released through Input.Press/Release). */
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        private sealed class LegacyInputSystem : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        }
    }
}
