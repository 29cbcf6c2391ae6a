/*
 * An xUnit fixture that runs MainForm on its own STA thread with its own message loop, as Main
 * does. Tests run work on that thread through Invoke and poll conditions with Until. Pointer and
 * key input go through SendInput, so they reach the hot keys and whatever window is under the
 * pointer. Tests run one at a time because they share the desktop, the pointer and the settings
 * file.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimingClicker.Tests {
    // The main window on a thread of its own, as the program starts it, with input sent through the
    // desktop as a person would: the pointer, its button and keys.
    public sealed class Desktop : IDisposable {
        internal MainForm Main;
        readonly Thread thread;

        public Desktop() {
            // As on a fresh install: no settings file from the tests before.
            System.IO.File.Delete(System.IO.Path.Combine(SettingsTests.Folder, "settings.txt"));
            var shown = new ManualResetEvent(false);
            thread = new Thread(() => {
                Native.UseRealPixels();
                Main = new MainForm();
                Main.Shown += delegate { shown.Set(); };
                Application.Run(Main);
            });
            // Windows Forms and the clipboard need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Fails if the window is not shown within 20 s; the 500 ms after that let it settle.
            Assert.True(shown.WaitOne(20000));
            Thread.Sleep(500);
        }

        /// <summary>
        /// Invoke runs the work on the window's thread and blocks until it returns its result.
        /// </summary>
        public T On<T>(Func<T> work) { return (T)Main.Invoke(work); }
        public void On(Action work) { Main.Invoke(work); }
        internal T Find<T>() where T : Form { return On(() => Application.OpenForms.OfType<T>().FirstOrDefault()); }
        internal static TControl Control<TControl>(Control parent, string text) where TControl : Control {
            // Matches a control by text prefix, or a combo box by one of its items, so "Timing
            // bar" finds the trigger box.
            return parent.Controls.OfType<TControl>().First(c => c.Text.StartsWith(text) || (c as ComboBox)?.Items.Contains(text) == true);
        }

        // Waits for a condition checked on the window's thread.
        public bool Until(Func<bool> done, int ms = 10000) {
            // Polls every 100 ms; the default 10000 ms allows up to 100 checks.
            for (int waited = 0; waited < ms; waited += 100) { if (On(done)) return true; Thread.Sleep(100); }
            return false;
        }

        static void Send(Native.Input input) {
            Native.SendInput(1, new[] { input }, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.Input)));
            // The 60 ms pause gives the system time to deliver each input before the next one.
            Thread.Sleep(60);
        }

        /// <summary>
        /// A mouse input with only button flags and no movement acts at the pointer's current
        /// position.
        /// </summary>
        static void Button(uint flags) { Send(new Native.Input { type = Native.INPUT_MOUSE, data = new Native.Union { mouse = new Native.Mouse { flags = flags } } }); }

        public static void Key(Keys key) {
            // A key-down followed by a key-up.
            foreach (uint up in new[] { 0u, Native.KEYEVENTF_KEYUP })
                Send(new Native.Input { type = Native.INPUT_KEYBOARD, data = new Native.Union { keyboard = new Native.Keyboard { key = (ushort)key, flags = up } } });
        }

        public static void Click(Point at) {
            Native.SetCursorPos(at.X, at.Y);
            Thread.Sleep(100);
            Button(Native.MOUSEEVENTF_LEFTDOWN);
            Button(Native.MOUSEEVENTF_LEFTUP);
            Thread.Sleep(300);
        }

        public static void Drag(Rectangle area) {
            Native.SetCursorPos(area.Left, area.Top);
            Thread.Sleep(100);
            Button(Native.MOUSEEVENTF_LEFTDOWN);
            // The stop at the midpoint gives the picker a move between press and release.
            Native.SetCursorPos(area.Left + area.Width / 2, area.Top + area.Height / 2);
            Thread.Sleep(100);
            Native.SetCursorPos(area.Right, area.Bottom);
            Thread.Sleep(100);
            Button(Native.MOUSEEVENTF_LEFTUP);
            Thread.Sleep(500);
        }

        public void Dispose() {
            // The other forms close first; closing Main ends Application.Run so the thread can be
            // joined, waiting up to 10 s.
            On(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Main).ToList()) f.Close(); Main.Close(); });
            thread.Join(10000);
        }
    }
}
