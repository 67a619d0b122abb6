// Stand-in for Unity's Input (plain: no device is attached; the touches are those a host hands in with SetTouches,
// none by default; keys are pressed only by a test or run calling Input.PressKey/ReleaseKey, see InputKeys.cs),
// KeyCode, Touch, TouchPhase, TouchType, Gyroscope and Compass.
using System;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
        public TouchType type { get; set; }
        public float radius { get; set; }
        public float radiusVariance { get; set; }
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }
        public float updateInterval { get; set; } = 0.0167f;
        public Vector3 rotationRate => Vector3.zero;
        public Vector3 rotationRateUnbiased => Vector3.zero;
        public Vector3 gravity => Vector3.zero;
        public Vector3 userAcceleration => Vector3.zero;
        public Quaternion attitude => Quaternion.identity;
    }

    public class Compass
    {
        public bool enabled { get; set; }
        public float magneticHeading => 0f;
        public float trueHeading => 0f;
        public float headingAccuracy => 0f;
        public Vector3 rawVector => Vector3.zero;
        public double timestamp => 0.0;
    }

    public static partial class Input
    {
        static readonly Gyroscope s_Gyro = new Gyroscope();
        static readonly Compass s_Compass = new Compass();
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        /// <summary>
        /// The string overloads of GetKey, GetKeyDown and GetKeyUp always return false here, even
        /// for a key pressed with PressKey, unlike Unity, which looks the key up by name.
        /// </summary>
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => s_DownAt.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => s_UpAt.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKeyUp(string name) => false;
        /// <summary>
        /// Mouse buttons always read false in this stub, as no mouse is read.
        /// </summary>
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        /// <summary>
        /// Buttons and axes always read false or zero here, unlike Unity, which throws an
        /// ArgumentException for a name not set up in the Input Manager.
        /// </summary>
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => true;
        /// <summary>
        /// False even while a key is held through PressKey, unlike Unity, where anyKey is true
        /// while any key or button is down.
        /// </summary>
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static string inputString => "";
        static Touch[] s_Touches = new Touch[0];
        // The host's part: the touches the screen reports from now on (none: no argument).
        public static void SetTouches(params Touch[] current) { s_Touches = current != null ? (Touch[])current.Clone() : new Touch[0]; }
        public static int touchCount => s_Touches.Length;
        public static Touch[] touches => (Touch[])s_Touches.Clone();
        public static Touch GetTouch(int index) => index >= 0 && index < s_Touches.Length ? s_Touches[index] : throw new ArgumentException("Index out of bounds.");
        public static bool touchSupported => false;
        public static bool multiTouchEnabled { get; set; } = true;
        public static Vector3 acceleration => Vector3.zero;
        public static Gyroscope gyro => s_Gyro;
        public static Compass compass => s_Compass;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62,
        Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112,
        Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        LeftMeta = 310, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightMeta = 309, RightCommand = 309, RightApple = 309, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335,
        JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347,
        JoystickButton18 = 348, JoystickButton19 = 349,
    }
}
