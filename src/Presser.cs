/*
 * Sends one press through SendInput: a key by scan code when the keyboard layout has one for it,
 * or by virtual key when it does not, or else a left click at the pointer, first moved onto the
 * centre of the picked button area when that press mode is chosen. Aim and Press share
 * ButtonCenter, and Press blocks its caller for the hold time between the down and up events. It
 * returns null when the press went out and a message when Windows did not accept the down event.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

namespace TimingClicker
{
    // The press itself. SendInput is not reliable against games that read the hardware directly - some do
    // not see it at all - so the app says when it cannot get through, rather than quietly doing nothing.
    static class Presser
    {
        /// <summary>
        /// The cbSize passed with every SendInput call; it has to equal the marshalled size of
        /// Native.Input.
        /// </summary>
        static readonly int Size = Marshal.SizeOf(typeof(Native.Input));
        /// <summary>
        /// Virtual-key codes that Press sends with the extended-key flag (value 1) added to the
        /// scan-code flags.
        /// </summary>
        static readonly int[] Extended = { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90 };

        public static Point ButtonCenter(Settings s) { return new Point(s.Button.X + s.Button.Width / 2, s.Button.Y + s.Button.Height / 2); }

        // Only for clicking on the button, and only when the pointer is not already on it.
        public static bool Aim(Settings s)
        {
            if (s.Press != Settings.PressOnButton || s.Button.Width <= 0) { return false; }
            Point p = ButtonCenter(s);
            Native.Point here;
            // False when the pointer already sits on the centre, so callers skip their 20 ms wait.
            if (Native.GetCursorPos(out here) && here.x == p.X && here.y == p.Y) { return false; }
            Native.SetCursorPos(p.X, p.Y);
            return true;
        }

        public static string Press(Settings s)
        {
            Native.Input down, up;
            if (s.Press == Settings.PressKey)
            {
                // Map type 0 turns the virtual key into a scan code; 0 back means the layout has
                // none, and the else branch sends the virtual key instead.
                ushort scan = (ushort)Native.MapVirtualKey((uint)s.Key, 0);
                uint extended = Array.IndexOf(Extended, s.Key) >= 0 ? 1u : 0;
                if (scan != 0)
                {
                    down = new Native.Input { type = Native.INPUT_KEYBOARD, data = new Native.Union { keyboard = new Native.Keyboard { scan = scan, flags = Native.KEYEVENTF_SCANCODE | extended } } };
                    up = new Native.Input { type = Native.INPUT_KEYBOARD, data = new Native.Union { keyboard = new Native.Keyboard { scan = scan, flags = Native.KEYEVENTF_SCANCODE | extended | Native.KEYEVENTF_KEYUP } } };
                }
                else
                {
                    down = new Native.Input { type = Native.INPUT_KEYBOARD, data = new Native.Union { keyboard = new Native.Keyboard { key = (ushort)s.Key } } };
                    up = new Native.Input { type = Native.INPUT_KEYBOARD, data = new Native.Union { keyboard = new Native.Keyboard { key = (ushort)s.Key, flags = Native.KEYEVENTF_KEYUP } } };
                }
            }
            else
            {
                if (Aim(s)) { Thread.Sleep(20); }
                // A move event with no offset goes out before the button events, so the click
                // lands wherever the pointer now is.
                Native.Input move = new Native.Input { type = Native.INPUT_MOUSE, data = new Native.Union { mouse = new Native.Mouse { flags = Native.MOUSEEVENTF_MOVE } } };
                Native.SendInput(1, new[] { move }, Size);
                down = new Native.Input { type = Native.INPUT_MOUSE, data = new Native.Union { mouse = new Native.Mouse { flags = Native.MOUSEEVENTF_LEFTDOWN } } };
                up = new Native.Input { type = Native.INPUT_MOUSE, data = new Native.Union { mouse = new Native.Mouse { flags = Native.MOUSEEVENTF_LEFTUP } } };
            }
            if (Native.SendInput(1, new[] { down }, Size) != 1) { return "Windows refused the press. Is the game running as admin?"; }
            // HoldMs, 5 to 200 after Load, is the gap between down and up. The up event is retried
            // once after 5 ms, and that second result is not checked.
            Thread.Sleep(s.HoldMs);
            if (Native.SendInput(1, new[] { up }, Size) != 1) { Thread.Sleep(5); Native.SendInput(1, new[] { up }, Size); }
            return null;
        }
    }
}
