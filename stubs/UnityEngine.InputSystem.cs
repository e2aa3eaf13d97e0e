// Stand-in for the Input System's keyboard: one is attached, and the host sets which keys are held
// each frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        bool pressed, pressedBefore;
        public bool wasPressedThisFrame => pressed && !pressedBefore;
        /// <summary>The host's hand on the key; the state it had is kept as the previous frame's.</summary>
        public void Set(bool down) { pressedBefore = pressed; pressed = down; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        KeyControl Key(string name) { if (!keys.TryGetValue(name, out KeyControl k)) keys[name] = k = new KeyControl(); return k; }
        public KeyControl f8Key => Key("f8");
        public KeyControl leftArrowKey => Key("leftArrow");
        public KeyControl rightArrowKey => Key("rightArrow");
        public KeyControl this[string name] => Key(name);
    }
}
