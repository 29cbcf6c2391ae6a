/*
 * Checks the bar reader, the button score, the press timing and the window following, and returns
 * true only if every checked case passes, adding one PASS, FAIL or INFO line per case to the log.
 * Still screenshots from the folder are cropped and read, and the results are compared with the
 * expectations set in each Shot. Brain is then driven with made-up marker paths, including ones
 * with late frames and a warm-up. A recorded round from the "round" subfolder is replayed, and a
 * copy of this program's own window is moved and resized to test Settings.Resolve. Last, drawn
 * PracticeModel rounds run through BarReader and Brain. The static Debug builder is shared with
 * Simulate, which writes false-press details into it when it is not null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
[assembly: AssemblyVersion("0.1.6.0")]
[assembly: AssemblyFileVersion("0.1.6.0")]
[assembly: AssemblyTitle("Priralor Timing Bar Clicker")]
namespace TimingClicker
{
    internal static class SelfTest
    {
        /// <summary>
        /// Run sets this to a new builder before each scored simulation and appends it to the log
        /// afterwards; it sets it to null before the INFO runs, so those add no false-press detail.
        /// </summary>
        public static StringBuilder Debug;
        /// <summary>
        /// ok starts true and each case is ANDed in with &amp;=, so a failing case does not stop
        /// later cases from running and logging.
        /// </summary>
        public static bool Run(string folder, StringBuilder log)
        {
            bool ok = true;
            // CursorMin keeps its default of -1 when no marker should be found. A Button width of
            // 0 skips the button, which gives a score of 0, so Lit must be false. ZoneTo 0 skips
            // the zone-span check. Shots 5 and 6 leave Lit and Inside false.
            var shots = new Shot[] {
                new Shot { File = "1.png", Bar = new Rectangle(6, 6, 932, 88), Button = new Rectangle(64, 98, 816, 150),
                           CursorMin = 508, CursorMax = 530, Lit = false, Inside = false },
                new Shot { File = "2.png", Bar = new Rectangle(6, 6, 932, 86), Button = new Rectangle(64, 97, 816, 150),
                           CursorMin = 163, CursorMax = 185, Lit = true, Inside = true },
                new Shot { File = "3.png", Bar = new Rectangle(6, 6, 936, 88), Button = new Rectangle(67, 100, 814, 148),
                           CursorMin = 357, CursorMax = 379, Lit = false, Inside = false },
                new Shot { File = "4.png", Bar = new Rectangle(6, 6, 934, 88), Button = new Rectangle(65, 99, 816, 150),
                           CursorMin = 223, CursorMax = 245, Lit = true, Inside = true },
                new Shot { File = "5.png", Bar = new Rectangle(0, 0, 1144, 389) },
                new Shot { File = "6.png", Bar = new Rectangle(0, 0, 1144, 389), CursorMin = 921, CursorMax = 941, ZoneFrom = 400, ZoneTo = 460 }};
            foreach (Shot s in shots)
            {
                // The clone converts each PNG to 32 bpp RGB before cropping, whatever pixel format
                // the file was saved in.
                using (var raw = new Bitmap(Path.Combine(folder, s.File)))
                using (var src = raw.Clone(new Rectangle(0, 0, raw.Width, raw.Height), PixelFormat.Format32bppRgb))
                {
                    int[] cover = MainForm.Crop(src, s.Bar);
                    var reader = new BarReader(s.Bar.Height, 1, 0);
                    // MinCover from a default Settings is a percentage, so it is divided by 100
                    // here; the read time is 0.
                    BarInfo info = reader.Read(cover, s.Bar.Width, s.Bar.Height, new Settings().MinCover / 100.0, 0);
                    double score = s.Button.Width > 0 ? Vision.ButtonScore(MainForm.Crop(src, s.Button), s.Button.Width, s.Button.Height) : 0;
                    // The marker counts as inside when it was found (CursorX >= 0) and ZoneAt
                    // returns a non-negative value for its x.
                    bool inside = info.CursorX >= 0 && info.ZoneAt(info.CursorX) >= 0;
                    // For example, shot 2 passes only if CursorX lies in 163–185, the score
                    // reaches Vision.LitScore, and the marker is inside a zone. Shot 6 also needs
                    // some zone with start <= 400 and end >= 460.
                    bool passed = (s.CursorMin < 0 ? info.CursorX < 0 : info.CursorX >= s.CursorMin && info.CursorX <= s.CursorMax) &&
                               (score >= Vision.LitScore) == s.Lit && inside == s.Inside &&
                               (s.ZoneTo == 0 || info.Zones.Any(z => z[0] <= s.ZoneFrom && z[1] >= s.ZoneTo));
                    ok &= passed;
                    // Placeholders {10} and {11} take reader.Top and reader.Rows, which are listed
                    // last among the arguments.
                    log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "{0} {1}: rows {10}+{11}, marker {2:0.0} (expected {3}-{4}), bar height {5:0}, blocks [{6}], inside {7}, button score {8:0.00} lit {9}",
                        passed ? "PASS" : "FAIL", s.File, info.CursorX, s.CursorMin, s.CursorMax, info.BarHeight,
                        string.Join(" ", info.Zones.Select(z => z[0] + "-" + z[1])), inside, score, score >= Vision.LitScore, reader.Top, reader.Rows));
                }
            }

            // The single block, 640–760 px, used by every BrainCase run.
            var jumps = new[] { new[] { 640, 760 } };
            // Each path gives the marker x in px at a time in ms. In the jump case the marker
            // moves at 0.5 px/ms and reaches 520 at 440 ms, then restarts at 600, 40 px before the
            // block. The resting case alternates 628 and 632 every frame for 600 ms. The last case
            // holds at 560 until 300 ms, then reaches 560 + 0.002·300² = 740 at 600 ms.
            var cases = new[] {
                new KeyValuePair<string, Func<double, double>>("steady sweep from far",
                    ms => 100 + 1.0 * ms),
                new KeyValuePair<string, Func<double, double>>("jump to a new start next to the block",
                    ms => ms < 440 ? 300 + 0.5 * ms : 600 + 0.5 * (ms - 440)),
                new KeyValuePair<string, Func<double, double>>("long jump to a new start next to the block",
                    ms => ms < 440 ? 100 + 0.5 * ms : 610 + 0.6 * (ms - 440)),
                new KeyValuePair<string, Func<double, double>>("resting next to the block with jitter, then moving",
                    ms => ms < 600 ? 628 + (int)(ms / 16.7) % 2 * 4 : 630 + 0.8 * (ms - 600)),
                new KeyValuePair<string, Func<double, double>>("resting, then speeding up",
                    ms => ms < 300 ? 560 : 560 + 0.002 * (ms - 300) * (ms - 300))};
            foreach (var c in cases)
            {
                bool good;
                string detail = BrainCase(c.Value, jumps[0], out good);
                ok &= good;
                log.AppendLine((good ? "PASS " : "FAIL ") + c.Key + ": " + detail);
            }

            // The marker is absent (-1) until 200 ms, then moves at 1.8 px/ms from 140. It reaches
            // 338 at 310 ms, which is 110 ms after it showed, and 860 at 600 ms, which is 400 ms
            // after.
            Func<double, double> model = ms => ms < 200 ? -1 : 140 + 1.8 * (ms - 200);
            string a = JitterCase(model, new[] { 338, 383 }, 3, 150), b = JitterCase(model, new[] { 860, 905 }, 3, 150);
            // With a 150 ms warm-up, the block that arrives after 110 ms must get no press and the
            // one after 400 ms must be hit.
            bool noAnticipation = a == "none" && b == "hit";
            ok &= noAnticipation;
            log.AppendLine((noAnticipation ? "PASS" : "FAIL") + " warm-up 150 ms: block after 110 ms " + a + ", block after 400 ms " + b);

            foreach (double speed in new[] { 1.0, 1.8, 2.5 })
            {
                int hit = 0, early = 0, late = 0, none = 0;
                for (int trial = 1; trial <= 200; trial++)
                {
                    // appear falls in 200–216 ms and start in 120–179 px. timeOnLine falls in
                    // 160–499 ms. For trial 1 at 1.0 px/ms this gives appear 201, start 157,
                    // timeOnLine 213 and a block at 370–415.
                    double appear = 200 + trial % 17;
                    double start = 120 + trial * 37 % 60;
                    Func<double, double> lateStart = ms => ms < appear ? -1 : start + speed * (ms - appear);
                    double timeOnLine = 160 + trial * 53 % 340;
                    int[] lateBlock = new[] { (int)(start + speed * timeOnLine), (int)(start + speed * timeOnLine) + 45 };
                    // The trial number is used as the seed, so the late-frame pattern changes
                    // between trials but repeats on every run; the warm-up is the Settings
                    // default.
                    string r = JitterCase(lateStart, lateBlock, trial, new Settings().WarmupMs);
                    if (r == "hit") hit++;
                    else if (r == "early") early++;
                    else if (r == "late") late++;
                    else none++;
                }
                int readAt = hit + early + late;
                // At least 180 of 200 trials must press, and misses may be at most 3% of the
                // presses, or 12% above 2.0 px/ms. For example, at 1.8 px/ms with 190 presses, 5
                // misses pass (500 <= 570) and 6 fail.
                bool enough = readAt >= 180 && (early + late) * 100 <= readAt * (speed > 2.0 ? 12 : 3);
                ok &= enough;
                log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0} round start with late frames, {1:0.0} px/ms, 45 px block 160-500 ms after the marker shows, warm-up on: {2} hits, {3} early, {4} late, {5} no press",
                    enough ? "PASS" : "FAIL", speed, hit, early, late, none));
            }

            // Each of these cases logs its own line and returns its result.
            ok &= RealRound(Path.Combine(folder, "round"), log);
            ok &= WindowFollow(log);

            // Eight scored runs, each speed with each trigger, every one using steadyMs 250 and
            // quickStart.
            foreach (double speed in new[] { 0.8, 1.5, 2.5, 4.0 })
                foreach (int trigger in new[] { Settings.TriggerButton, Settings.TriggerBar })
                {
                    Debug = new StringBuilder();
                    Simulate(speed, trigger, 25, 200, out int hits, out int presses, out int falsePresses, out int chances, out int firstPass);
                    string mode = trigger == Settings.TriggerButton ? "BID light" : "bar tracking";
                    // Both triggers must make no press in the rounds without targets. Bar tracking
                    // also needs firstPass in at least 85% of chances, and hits in at least 90% of
                    // presses except at 4.0 (2.5 is not > 2.5).
                    bool passed = falsePresses == 0 && (trigger == Settings.TriggerButton || (speed > 2.5 || hits >= presses * 0.90) && firstPass >= chances * 0.85);
                    ok &= passed;
                    log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "{0} simulation {1:0.0} widths/s {2}: {3} hits of {4} presses in 200 rounds, first pass taken in {6} of {7}, {5} presses in 60 rounds without targets",
                        passed ? "PASS" : "FAIL", speed, mode, hits, presses, falsePresses, firstPass, chances));
                    log.Append(Debug);
                }
            Debug = null;
            // The 0 is steadyMs in the short overload; this result only goes to the log and is not
            // ANDed into ok.
            Simulate(1.5, Settings.TriggerBar, 25, 200, out int unfilteredHits, out int unfilteredPresses, out int unfilteredFalsePresses, 0);
            log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "INFO without the steady filter at 1.5 widths/s: {0} hits of {1} presses, {2} presses in 60 rounds without targets", unfilteredHits, unfilteredPresses, unfilteredFalsePresses));
            foreach (double speed in new[] { 2.5, 4.0 })
            {
                // steadyMs 250 with quickStart false; these are logged as INFO only.
                Simulate(speed, Settings.TriggerBar, 25, 200, out int hits, out int presses, out int falsePresses, out int chances, out int firstPass, 250, false);
                log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "INFO like 0.1.5 (every block waits 250 ms) at {0:0.0} widths/s: first pass taken in {1} of {2}, {3} hits of {4} presses",
                    speed, firstPass, chances, hits, presses));
            }
            return ok;
        }

        /// <summary>
        /// Replays PNG frames, named by their time in ms, in time order through one reader and one
        /// Brain with default Settings. It records the marker path, the first frame with a block
        /// within 4 px of 562–656 at both ends, and the first press. It then fits a least-squares
        /// line to the forward-moving samples and projects the marker to press + LeadMs. It passes
        /// if the marker showed, the block was seen within 60 ms of it, and the projection lies in
        /// 562–656.
        /// </summary>
        private static bool RealRound(string folder, StringBuilder log)
        {
            Settings s = new Settings();
            // A file name that is not a number makes double.Parse throw, and nothing here catches
            // it.
            var frames = Directory.GetFiles(folder, "*.png")
                .Select(f => new { File = f, Ms = double.Parse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture) })
                .OrderBy(f => f.Ms).ToList();
            BarReader reader = null;
            Brain brain = new Brain(s);
            double marker = -1, blockSeen = -1, press = -1;
            var path = new List<double[]>();
            foreach (var f in frames)
                using (var bmp = new Bitmap(f.File))
                {
                    // The reader is built from the first frame's height and reused for every later
                    // frame, so its state carries across the round.
                    if (reader == null) reader = new BarReader(bmp.Height, 6, s.SteadyMs);
                    BarInfo info = reader.Read(MainForm.Crop(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)), bmp.Width, bmp.Height, s.MinCover / 100.0, f.Ms);
                    if (info.CursorX >= 0)
                    {
                        path.Add(new[] { f.Ms, info.CursorX });
                        if (marker < 0) marker = f.Ms;
                    }
                    if (blockSeen < 0 && info.Zones.Any(z => Math.Abs(z[0] - 562) <= 4 && Math.Abs(z[1] - 656) <= 4)) blockSeen = f.Ms;
                    // Once press is set, Decide is no longer called; Pressed tells the brain when
                    // the press happened.
                    if (press < 0)
                    {
                        double at = brain.Decide(f.Ms, info, false, false);
                        if (at >= 0)
                        {
                            press = at;
                            brain.Pressed(at);
                        }
                    }
                }
            // Keeps only samples whose x is greater than the previous sample's, which drops the
            // first sample and any frame where the marker stalled or went back.
            var steady = path.Where((p, i) => i > 0 && p[1] > path[i - 1][1]).ToList();
            double projected = -1;
            if (press >= 0 && steady.Count >= 2)
            {
                double mt = steady.Average(p => p[0]), mx = steady.Average(p => p[1]);
                // This is the ordinary least-squares slope. For samples (0,100) and (10,120): mt
                // is 5 and mx is 110, so the slope is (50 + 50) / (25 + 25) = 2 px/ms.
                double slope = steady.Sum(p => (p[0] - mt) * (p[1] - mx)) / steady.Sum(p => (p[0] - mt) * (p[0] - mt));
                projected = mx + slope * (press + s.LeadMs - mt);
            }
            // projected stays -1 without a press or with fewer than two forward samples, so the
            // range test fails.
            bool ok = marker >= 0 && blockSeen >= 0 && blockSeen - marker <= 60 && projected >= 562 && projected <= 656;
            log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "{0} real round with a pulsing green block 562-656: block counted {1:0} ms after the marker showed, press at {2:0} ms, marker at {3:0.0} when the game reads it (the game stopped at 617 for the live press)",
                ok ? "PASS" : "FAIL", blockSeen - marker, press, projected));
            return ok;
        }

        private static bool WindowFollow(StringBuilder log)
        {
            // The copy is started with --test-window. Its file name without .exe matches
            // Settings.Game below.
            string path = Path.Combine(Path.GetTempPath(), "PriralorTimingWindowTest.exe");
            File.Copy(Application.ExecutablePath, path, true);
            Process target = null;
            try
            {
                target = Process.Start(new ProcessStartInfo(path, "--test-window") { UseShellExecute = false });
                IntPtr handle = IntPtr.Zero;
                // Polls up to 100 times, 100 ms apart (about 10 s), until the process reports a
                // main window handle.
                for (int tries = 0; tries < 100 && handle == IntPtr.Zero; tries++)
                {
                    Thread.Sleep(100);
                    target.Refresh();
                    handle = target.MainWindowHandle;
                }
                if (handle == IntPtr.Zero)
                {
                    log.AppendLine("FAIL window follow: test window did not open");
                    return false;
                }
                Rectangle start = GameWindow.Client(handle);
                var settings = new Settings { Game = "PriralorTimingWindowTest", Client = start,
                    Bar = new Rectangle(start.X + 20, start.Y + 30, 200, 40),
                    Button = new Rectangle(start.X + 20, start.Y + 100, 120, 40) };
                // With the window where it was recorded, Resolve must return the same Bar and no
                // note.
                Settings same = settings.Resolve(out string unchanged);
                bool ok = same.Bar == settings.Bar && unchanged == null;
                // This call passes a new position 700 right and 250 down with zero width and
                // height; the call at 216 passes zero position with a size 120 wider and 60
                // taller.
                Native.SetWindowPos(handle, IntPtr.Zero, start.X + 700, start.Y + 250, 0, 0, 0x0015);
                Thread.Sleep(300);
                Rectangle moved = GameWindow.Client(handle);
                Settings followed = settings.Resolve(out string note);
                // The shift is measured from the real client rectangle rather than assumed to be
                // 700,250; it only has to be non-zero, and Bar and Button must shift by exactly
                // that much.
                int dx = moved.X - start.X, dy = moved.Y - start.Y;
                ok &= dx != 0 && followed.Bar == new Rectangle(settings.Bar.X + dx, settings.Bar.Y + dy, 200, 40) &&
                      followed.Button == new Rectangle(settings.Button.X + dx, settings.Button.Y + dy, 120, 40) && note != null && note.Contains("moved");
                Native.SetWindowPos(handle, IntPtr.Zero, 0, 0, start.Width + 120, start.Height + 60, 0x0016);
                Thread.Sleep(300);
                Settings unmoved = settings.Resolve(out string sizeNote);
                // After the resize, Resolve is expected to keep the recorded Bar and give a note
                // mentioning size.
                ok &= unmoved.Bar == settings.Bar && sizeNote != null && sizeNote.Contains("size");
                target.Kill();
                target.WaitForExit(3000);
                // Once the process is killed, the note must say the window is not open.
                settings.Resolve(out string gone);
                ok &= gone != null && gone.Contains("not open");
                log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0} window follow: moved by {1},{2} and the bar went to {3},{4}; resize note: {5}; closed note: {6}",
                    ok ? "PASS" : "FAIL", dx, dy, followed.Bar.X - settings.Bar.X, followed.Bar.Y - settings.Bar.Y, sizeNote, gone));
                return ok;
            }
            catch (Exception e)
            {
                log.AppendLine("FAIL window follow: " + e.Message);
                return false;
            }
            finally
            {
                // Cleanup runs on every exit path. The kill is wrapped because the process may
                // already have exited.
                try { if (target != null && !target.HasExited) target.Kill(); } catch (Exception) { }
                if (target != null) target.Dispose();
                // Retries the delete up to 20 times, 100 ms apart, while it throws, and stops
                // after the first success.
                for (int i = 0; i < 20; i++)
                    try { File.Delete(path); break; } catch (Exception) { Thread.Sleep(100); }
            }
        }

        /// <summary>Runs the brain over a discretized screen where the marker follows a smooth path.
        /// Sets hit when the decision the brain produced would, in the game, land the marker on the block.</summary>
        private static string BrainCase(Func<double, double> marker, int[] block, out bool hit)
        {
            // Warm-up is 0, so the brain may press on the first frame it sees.
            var brain = new Brain(new Settings { Trigger = Settings.TriggerBar, LeadMs = 25, CooldownMs = 350, Margin = 20, WarmupMs = 0 });
            const double Frame = 1000.0 / 60;
            for (double now = 0; now < 3000; now += 2)
            {
                // Frame k shows the marker at k·Frame and becomes visible one frame later. At now
                // = 40, (40 − 16.7) / 16.7 = 1.4, so frame 1 is the newest, showing the marker at
                // 16.7 ms.
                int step = (int)Math.Floor((now - Frame) / Frame);
                if (step < 0) continue;
                double m = marker(step * Frame);
                // Cover is all zero, and the marker is 14 px wide around m; the only zone is the
                // block.
                var info = new BarInfo { Width = 1000, Height = 76, Cover = new float[1000], CursorX = m,
                                          CursorStart = (int)m - 7, CursorEnd = (int)m + 7 };
                info.Zones.Add(block);
                double at = brain.Decide(now, info, false, false);
                if (at < 0) continue;
                // The press is scored at the first frame boundary after at + 0.5 ms. For example,
                // at = 100 gives ceil(6.03) = 7, so 116.7 ms.
                double when = Math.Ceiling((at + 0.5) / Frame) * Frame;
                double where = marker(when);
                hit = where >= block[0] && where <= block[1];
                return string.Format(CultureInfo.InvariantCulture, "read at {0:0} ms with the marker at {1:0.0} (block {2}-{3}, speed estimate {4:0.00} px/ms)",
                                     when, where, block[0], block[1], brain.Velocity);
            }
            hit = false;
            return "no press";
        }

        /// <summary>Simulates late frames: some frames arrive a whole frame late. Returns hit, early, late or none.</summary>
        private static string JitterCase(Func<double, double> marker, int[] block, int seed, int warmup = 0)
        {
            var brain = new Brain(new Settings { Trigger = Settings.TriggerBar, LeadMs = 30, CooldownMs = 350, Margin = 20, WarmupMs = warmup });
            const double Frame = 1000.0 / 60;
            // About one frame in five arrives a whole frame late, chosen by a fixed formula of the
            // frame index and the seed, so each seed always gives the same pattern.
            Func<int, double> drift = k => (k * 7919 + seed * 104729) % 5 == 0 ? Frame : 0;
            // Polls every 9 ms, starting at seed % 9, so the polls fall at different points inside
            // frames for different seeds.
            for (double now = seed % 9; now < 2000; now += 9)
            {
                int step = (int)Math.Floor((now - Frame) / Frame);
                while (step >= 0 && (step + 1) * Frame + drift(step) > now) step--;   // latest frame that has arrived
                if (step < 0) continue;
                double m = marker(step * Frame);
                var info = new BarInfo { Width = 1200, Height = 76, Cover = new float[1200], CursorX = m,
                                          CursorStart = (int)m - 7, CursorEnd = (int)m + 7 };
                info.Zones.Add(block);
                double at = brain.Decide(now, info, false, false);
                if (at < 0) continue;
                double when = Math.Ceiling((at + 0.5) / Frame) * Frame;
                double where = marker(when);
                if (where >= block[0] && where <= block[1]) return "hit";
                // A miss before the block start is early; a miss past its end is late.
                return where < block[0] ? "early" : "late";
            }
            return "none";
        }

        private static void Simulate(double speed, int trigger, int leadMs, int rounds, out int hits, out int presses, out int falsePresses,
            int steadyMs = 250)
        {
            // Drops chances and firstPass and always uses quickStart.
            Simulate(speed, trigger, leadMs, rounds, out hits, out presses, out falsePresses, out _, out _, steadyMs, quickStart: true);
        }

        /// <summary>Plays simulated rounds of the practice model through the reader and the brain.
        /// falsePresses is out of 60 rounds without targets.</summary>
        private static void Simulate(double speed, int trigger, int leadMs, int rounds,
            out int hits, out int presses, out int falsePresses, out int chances, out int firstPass, int steadyMs = 250, bool quickStart = true)
        {
            const double Frame = 1000.0 / 60;
            var bar = new Rectangle(20, 60, 920, 76);
            var button = new Rectangle(280, 156, 400, 80);
            // Settings.Bar is a crop over the whole frame bitmap, so the reader gets every pixel
            // of the drawn screen; the button crop is 400 × 80 at 280,156.
            var s = new Settings { Trigger = trigger, LeadMs = leadMs, CooldownMs = 350, MinCover = 75, Margin = 20,
                                   Bar = new Rectangle(0, 0, bar.Width + 40, bar.Height + 180), Button = button };
            var model = new PracticeModel(1234) { Speed = speed };
            // One reader serves every round, so the time given to it goes on rising, with each
            // round 5000 ms after the one before.
            var reader = new BarReader(bar.Height + 180, 6, steadyMs) { QuickStart = quickStart };
            hits = 0; presses = 0; falsePresses = 0; chances = 0; firstPass = 0;
            using (var frame = new Bitmap(bar.Width + 40, bar.Height + 180, PixelFormat.Format32bppRgb))
            using (var g = Graphics.FromImage(frame))
            using (var font = new Font("Segoe UI", 30, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var text = new SolidBrush(Color.FromArgb(222, 222, 222)))
            {
                // The first `rounds` rounds have targets. The extra 60 are built with NewRound(0,
                // false) and should get no press.
                for (int r = 0; r < rounds + 60; r++)
                {
                    bool real = r < rounds;
                    model.NewRound(0, real);
                    var brain = new Brain(s);
                    double roundTime = r * 5000.0;
                    double endOfRun = 0;
                    // endOfRun is the first ms (at most 4000) at which the marker's direction
                    // differs from its direction at the start, which is the end of the first pass.
                    for (; endOfRun < 4000 && Math.Sign(model.Cursor(endOfRun + 1) - model.Cursor(endOfRun)) == Math.Sign(model.Cursor(1) - model.Cursor(0)); endOfRun++) { }
                    bool chance = false;
                    // A chance needs some target block's center to be passed within 0.002 model
                    // units between 250 ms and endOfRun.
                    for (int i = 0; i < model.Blocks.Count; i++)
                        if (model.Target[i])
                        {
                            var b = model.Blocks[i];
                            double center = b.X + b.Width / 2;
                            for (double t = 250; t < endOfRun && !chance; t++)
                                chance = Math.Abs(model.Cursor(t) - center) < 0.002;
                        }
                    if (real && chance) chances++;
                    int drawn = -1;
                    BarInfo info = null;
                    double buttonScore = 0;
                    for (double now = 0; now < 4000; now += 2)
                    {
                        int step = (int)Math.Floor((now - Frame) / Frame);
                        if (step < 0) continue;
                        // The frame is drawn and read again only when a new one becomes visible;
                        // between frames the brain is polled every 2 ms with the last reading.
                        if (step != drawn)
                        {
                            drawn = step;
                            g.Clear(Color.FromArgb(28, 28, 30));
                            g.DrawString("CURRENT $3,000.00 > NEXT $3,250.00", font, text, 150, 10);
                            model.Render(g, bar, button, step * Frame, true);
                            info = reader.Read(MainForm.Crop(frame, s.Bar), frame.Width, frame.Height, s.MinCover / 100.0, roundTime + step * Frame + Frame);
                            buttonScore = Vision.ButtonScore(MainForm.Crop(frame, s.Button), s.Button.Width, s.Button.Height);
                        }
                        // The BID light trigger gives the brain no bar reading, only whether the
                        // button looks lit.
                        double at = brain.Decide(now, trigger == Settings.TriggerButton ? null : info, true, buttonScore >= Vision.LitScore);
                        if (at < 0) continue;
                        // The same scoring boundary as in BrainCase: the first frame boundary
                        // after at + 0.5 ms.
                        double when = Math.Ceiling((at + 0.5) / Frame) * Frame;
                        if (!real && Debug != null && falsePresses < 4)
                            Debug.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "  false press: why {0}, marker {1:0.0} ({2}-{3}), v {4:0.000}, bar height {5:0}, zones [{6}], covers [{7}], blocks [{8}]",
                                brain.Why, info.CursorX, info.CursorStart, info.CursorEnd, brain.Velocity, info.BarHeight,
                                string.Join(" ", info.Zones.Select(z => z[0] + "-" + z[1])),
                                string.Join(" ", info.Zones.Select(z => info.Cover[(z[0] + z[1]) / 2].ToString("0.00", CultureInfo.InvariantCulture))),
                                string.Join(" ", model.Decoys(when).Select(b => string.Format(CultureInfo.InvariantCulture,
                                    "{0:0}-{1:0}@{2:0.00}+{3:0.00}", b.Left * 920, b.Right * 920, b.Top, b.Height)))));
                        // Each round ends at its first press, and any press in a round without
                        // targets counts as false.
                        if (!real) { falsePresses++; break; }
                        presses++;
                        bool inside = model.Inside(model.Cursor(when));
                        if (inside) hits++;
                        // firstPass counts only hits in rounds with a chance, scored before the
                        // marker first turns.
                        if (inside && chance && when < endOfRun) { firstPass++; }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// One screenshot and what reading it should give; CursorMin and CursorMax of -1 mean no
        /// marker is expected.
        /// </summary>
        private sealed class Shot
        {
            public string File;
            public Rectangle Bar;
            public Rectangle Button;
            public int ZoneFrom, ZoneTo;
            public int CursorMin = -1, CursorMax = -1;
            public bool Lit, Inside;
        }

    }
}
