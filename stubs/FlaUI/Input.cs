// Stand-in for FlaUI's mouse and keyboard input on hosts without Windows: it is not FlaUI. It
// keeps the cursor position and writes one stderr line per input event; nothing reaches a screen.
using System;
using System.Drawing;
using System.Linq;
using FlaUI.Core.WindowsAPI;

namespace FlaUI.Core.WindowsAPI
{
    public enum VirtualKeyShort : ushort
    {
        BACK = 0x08, TAB = 0x09, RETURN = 0x0D, SHIFT = 0x10, CONTROL = 0x11, ALT = 0x12,
        ESCAPE = 0x1B, SPACE = 0x20, PRIOR = 0x21, NEXT = 0x22, END = 0x23, HOME = 0x24,
        LEFT = 0x25, UP = 0x26, RIGHT = 0x27, DOWN = 0x28, DELETE = 0x2E,
        KEY_0 = 0x30, KEY_1, KEY_2, KEY_3, KEY_4, KEY_5, KEY_6, KEY_7, KEY_8, KEY_9,
        KEY_A = 0x41, KEY_B, KEY_C, KEY_D, KEY_E, KEY_F, KEY_G, KEY_H, KEY_I, KEY_J, KEY_K, KEY_L, KEY_M,
        KEY_N, KEY_O, KEY_P, KEY_Q, KEY_R, KEY_S, KEY_T, KEY_U, KEY_V, KEY_W, KEY_X, KEY_Y, KEY_Z,
        LWIN = 0x5B,
        F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace FlaUI.Core.Input
{
    public enum MouseButton
    {
        Left,
        Middle,
        Right,
    }

    public static class Mouse
    {
        public static Point Position { get; private set; }

        public static void MoveTo(Point point)
        {
            Position = point;
            Log($"move to {point.X},{point.Y}");
        }

        public static void Click(Point point, MouseButton mouseButton = MouseButton.Left)
        {
            MoveTo(point);
            Log($"click {mouseButton} at {point.X},{point.Y}");
        }

        public static void DoubleClick(Point point, MouseButton mouseButton = MouseButton.Left)
        {
            MoveTo(point);
            Log($"double-click {mouseButton} at {point.X},{point.Y}");
        }

        public static void Scroll(double lines) => Log($"scroll {lines} at {Position.X},{Position.Y}");

        public static void HorizontalScroll(double lines) => Log($"horizontal scroll {lines} at {Position.X},{Position.Y}");

        public static void Drag(Point startingPoint, Point endingPoint, MouseButton mouseButton = MouseButton.Left)
        {
            MoveTo(startingPoint);
            Log($"{mouseButton} down at {startingPoint.X},{startingPoint.Y}");
            MoveTo(endingPoint);
            Log($"{mouseButton} up at {endingPoint.X},{endingPoint.Y}");
        }

        private static void Log(string text) => Console.Error.WriteLine("[stand-in] mouse " + text);
    }

    public static class Keyboard
    {
        public static void Type(string text) => Console.Error.WriteLine($"[stand-in] keyboard type {text.Length} chars");

        /// <summary>Presses the keys in order and releases them in reverse order.</summary>
        public static void TypeSimultaneously(params VirtualKeyShort[] keys)
        {
            foreach (var key in keys) Console.Error.WriteLine($"[stand-in] keyboard down {key}");
            foreach (var key in keys.Reverse()) Console.Error.WriteLine($"[stand-in] keyboard up {key}");
        }
    }
}
