// Stand-in for the engine's input system (UnityEngine.InputSystem) and its events
// (UnityEngine.Events): a keyboard whose key the host's part presses, and events whose persistent
// listeners name their targets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        // Null while no keyboard is connected; the host's part connects one.
        public static Keyboard current { get; set; }

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!keys.TryGetValue(key, out KeyControl k)) keys[key] = k = new KeyControl();
                return k;
            }
        }

        // Host's part: the key goes down before the next frame.
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        readonly List<Object> targets = new List<Object>();

        public int GetPersistentEventCount() => targets.Count;
        public Object GetPersistentTarget(int index) => targets[index];
        // Host's part: a listener saved with the scene, calling a method on target.
        public void AddPersistentTarget(Object target) => targets.Add(target);
    }

    public class UnityEvent<T0> : UnityEventBase { }
}
