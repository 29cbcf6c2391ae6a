using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace TimingClicker
{
    // What the worker last looked at, for the window to draw. Published under a lock and never written
    // to afterwards, so the UI reads it completely or not at all.
    sealed class Snapshot
    {
        public int[] Pixels;
        public int Width, Height;
        public BarInfo Bar;
        public double ButtonScore = -1, LeadX = -1;
    }

    // Watching and pressing, on its own thread, so a wait here never freezes the window. It watches one
    // small area - the bar plus the BID button, or only the button when there is no bar - and presses the
    // set lead ahead of the marker reaching a block.
    sealed class Engine
    {
        public volatile bool Running;
        public volatile string Status = "Off";
        public volatile string LastError = "";
        public volatile string LastPress = "";
        /// <summary>
        /// Presses is raised with Interlocked; the others are written only by the worker.
        /// </summary>
        public long Presses, Frames, Compared, Agreed;
        public double CaptureMs, LookRate;
        public bool Busy { get { return worker != null && worker.IsAlive; } }

        public Snapshot Latest { get { lock (gate) { return latest; } } }

        readonly object gate = new object();
        Snapshot latest;
        Thread worker;
        Settings s;
        IntPtr own, locked;
        string stopped = "Off";

        public void Start(Settings settings, IntPtr ownWindow, IntPtr gameWindow)
        {
            // A second Start while running does nothing.
            if (Busy) { return; }
            // The worker uses its own copy, so edits made during a run do not reach it.
            s = settings.Clone();
            own = ownWindow;
            Rectangle baseArea = s.UsesBar ? s.Bar : s.Button;
            // Locked to the window under the picked area: a borderless game usually covers the screen, so it
            // is not necessarily the one in front when this starts. Falls back to the given game window.
            IntPtr under = Native.GetAncestor(Native.WindowFromPoint(new Native.Point { x = baseArea.X + baseArea.Width / 2, y = baseArea.Y + baseArea.Height / 2 }), Native.GA_ROOT);
            // This app's own window is never locked onto.
            locked = under != IntPtr.Zero && under != ownWindow ? under : gameWindow;
            Running = true;
            Status = "Starting";
            worker = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            worker.Start();
        }

        public void Stop(string why) { stopped = why; Running = false; Status = why; }

        static void Copy(int[] source, Rectangle from, Rectangle part, int[] target)
        {
            // Copies row by row; part must lie inside from. For example, from at (10,10) with
            // width 50 and part at (20,15): row 0 starts at index 5*50+10 = 260.
            for (int y = 0; y < part.Height; y++) { Array.Copy(source, (part.Y - from.Y + y) * from.Width + (part.X - from.X), target, y * part.Width, part.Width); }
        }

        void Loop()
        {
            // timeBeginPeriod(1) lets Sleep(1) wait about 1 ms. It is ended only if this call
            // succeeded.
            bool fine = Native.timeBeginPeriod(1) == 0;
            Grabber grab = null;
            try
            {
                bool bar = s.UsesBar;
                bool button = s.Button.Width > 0;
                // One grab covers both areas, so the bar and the button are seen at the same
                // moment.
                Rectangle area = bar && button ? Rectangle.Union(s.Bar, s.Button) : bar ? s.Bar : s.Button;
                grab = new Grabber(area.Width, area.Height);
                int[] barPixels = bar ? new int[s.Bar.Width * s.Bar.Height] : null;
                int[] buttonPixels = button ? new int[s.Button.Width * s.Button.Height] : null;
                // A trial grab before the loop stops the run at once, with a message, when capture
                // is refused.
                if (!grab.Grab(area.X, area.Y)) { throw new Exception("Windows refused the screen capture."); }

                Brain brain = new Brain(s);
                Stopwatch clock = Stopwatch.StartNew();
                BarReader reader = new BarReader(s.Bar.Height, 6, s.SteadyMs);
                double lastPublish = -1000, rateFrom = 0;
                long inWindow = 0;
                bool aimed = false;

                while (Running)
                {
                    IntPtr front = Native.GetForegroundWindow();
                    // Pausing while this app is in front keeps clicks from going into it.
                    if (front == own) { Status = "Armed - paused while this window is in front"; Thread.Sleep(20); continue; }
                    if (locked == IntPtr.Zero) { locked = front; }
                    // Clearing aimed makes the pointer move to the button again when the game
                    // returns to the front.
                    if (front != locked) { Status = "Armed - paused until the game window is in front"; aimed = false; Thread.Sleep(20); continue; }

                    // Once each time the game comes to the front, put the pointer on the button ahead of the
                    // first press.
                    if (!aimed) { aimed = true; if (Presser.Aim(s)) { Thread.Sleep(20); } }

                    double at0 = clock.Elapsed.TotalMilliseconds;
                    BarInfo info = null;
                    double buttonScore = -1;
                    bool got = grab.Grab(area.X, area.Y);
                    // Taken right after the grab, so it is the time the pixels show.
                    double now = clock.Elapsed.TotalMilliseconds;
                    if (got)
                    {
                        if (bar) { Copy(grab.Pixels, area, s.Bar, barPixels); info = reader.Read(barPixels, s.Bar.Width, s.Bar.Height, s.MinCover / 100.0, now); }
                        if (button) { Copy(grab.Pixels, area, s.Button, buttonPixels); buttonScore = Vision.ButtonScore(buttonPixels, s.Button.Width, s.Button.Height); }
                        // When both are watched, count how often the bar - marker wholly inside a block or
                        // wholly outside - agrees with the lit button.
                        if (button && info != null && info.CursorX >= 0)
                        {
                            int inside = info.ZoneAt(info.CursorX);
                            double keep = info.CursorEnd - info.CursorStart + 4;
                            bool wholly = inside >= 0 ? info.CursorX - info.Zones[inside][0] > keep && info.Zones[inside][1] - info.CursorX > keep
                                                      : info.ZoneAt(info.CursorX - keep) < 0 && info.ZoneAt(info.CursorX + keep) < 0;
                            if (wholly)
                            {
                                Compared++;
                                if ((inside >= 0) == (buttonScore >= Vision.LitScore)) { Agreed++; }
                            }
                        }
                    }
                    double at = clock.Elapsed.TotalMilliseconds;
                    CaptureMs = CaptureMs * 0.95 + (at - at0) * 0.05;
                    Frames++;
                    inWindow++;
                    // LookRate is the number of loops per second, refreshed about once a second.
                    if (at - rateFrom >= 1000) { LookRate = inWindow * 1000.0 / (at - rateFrom); inWindow = 0; rateFrom = at; }

                    // The bar is judged at the time it was read, not after the work on it.
                    double target = brain.Decide(info != null ? now : at, info, got && button, buttonScore >= Vision.LitScore);
                    Status = "Armed - " + brain.Why.ToLowerInvariant();
                    // A snapshot is published at most every 50 ms, and only when something was
                    // read.
                    if (at - lastPublish > 50 && (info != null || (got && button)))
                    {
                        lastPublish = at;
                        Snapshot snapshot = new Snapshot { Bar = info, ButtonScore = buttonScore };
                        if (info != null)
                        {
                            // Cloned so the snapshot does not share the reader's array.
                            snapshot.Pixels = (int[])reader.Band.Clone();
                            snapshot.Width = s.Bar.Width;
                            snapshot.Height = reader.Rows;
                            if (info.CursorX >= 0) { snapshot.LeadX = info.CursorX + brain.Velocity * s.LeadMs; }
                        }
                        lock (gate) { latest = snapshot; }
                    }

                    if (target < 0) { Thread.Sleep(1); continue; }
                    // Sleep until 1.5 ms before the target, then spin for the rest, because Sleep
                    // can overshoot by a millisecond or more.
                    while (clock.Elapsed.TotalMilliseconds < target - 1.5) { Thread.Sleep(1); }
                    while (clock.Elapsed.TotalMilliseconds < target) { Thread.SpinWait(50); }
                    // Checked again after the wait. Without a press the brain is not told, so it
                    // decides afresh.
                    if (!Running || Native.GetForegroundWindow() != locked) { continue; }
                    double firedAt = clock.Elapsed.TotalMilliseconds;
                    string error = Presser.Press(s);
                    brain.Pressed(firedAt);
                    Interlocked.Increment(ref Presses);
                    if (error != null) { LastError = error; Status = error; }
                    // For the button, this is the time from the reading being handled to the
                    // press.
                    LastPress = brain.Why == "BID lit" ? string.Format(CultureInfo.InvariantCulture, "Last press {0:0} ms after the BID light was seen", firedAt - at)
                                                       : string.Format(CultureInfo.InvariantCulture, "Last press aimed {0} ms ahead of the marker", s.LeadMs);
                }
                // A look part-way through when Stop came may have written its Armed line after the reason.
                Status = stopped;
            }
            catch (Exception e) { LastError = e.Message; Status = "Stopped: " + e.Message; }
            finally
            {
                if (grab != null) { grab.Dispose(); }
                if (fine) { Native.timeEndPeriod(1); }
                // Reset even after an error, so Running shows that the loop has ended.
                Running = false;
            }
        }
    }
}
