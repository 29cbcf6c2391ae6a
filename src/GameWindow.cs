using System;
using System.Diagnostics;
using System.Drawing;

namespace TimingClicker
{
    // The game's window, by the name of its program. The name is kept when you pick the click, so the
    // areas can be followed if the window is moved between runs, and the client size tells when it was
    // resized, because those pixels mean something else then.
    static class GameWindow
    {
        public static IntPtr Under(Point point)
        {
            // GA_ROOT climbs to the top-level window, so a point over a child control still gives
            // the game's window.
            return Native.GetAncestor(Native.WindowFromPoint(new Native.Point { x = point.X, y = point.Y }), Native.GA_ROOT);
        }

        public static string ProcessName(IntPtr window)
        {
            uint id;
            Native.GetWindowThreadProcessId(window, out id);
            // This app's own process gives "", so picking over this window never stores its own
            // name.
            if (id == 0 || id == (uint)Process.GetCurrentProcess().Id) { return ""; }
            try { using (Process p = Process.GetProcessById((int)id)) { return p.ProcessName; } }
            catch (Exception) { return ""; }
        }

        public static Rectangle Client(IntPtr window)
        {
            Native.Rect rc;
            Native.Point zero = new Native.Point();
            if (!Native.GetClientRect(window, out rc) || !Native.ClientToScreen(window, ref zero)) { return Rectangle.Empty; }
            // GetClientRect always starts at 0,0, so right and bottom are the width and height.
            // ClientToScreen of (0,0) gives the screen position of the client's top-left corner.
            return new Rectangle(zero.x, zero.y, rc.right, rc.bottom);
        }

        // Match on the program's name and take its first main window that is not minimized. Zero when the
        // game is not open.
        public static IntPtr Find(string name)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    IntPtr h = p.MainWindowHandle;
                    if (h != IntPtr.Zero && !Native.IsIconic(h)) { return h; }
                }
                finally { p.Dispose(); }
            }
            return IntPtr.Zero;
        }
    }
}
