using System;
using System.Collections.Generic;

namespace TimingClicker
{
    // When to press. The marker's speed is measured from its own positions over time.
    sealed class Brain
    {
        readonly Settings s;
        readonly List<double> times = new List<double>();
        readonly List<double> positions = new List<double>();
        bool buttonLatch;
        int[] pendingZone;
        int[] latchedZone;
        /// <summary>
        /// Starting far in the past means nothing is in cooldown and the marker counts as not
        /// moving until a reading changes.
        /// </summary>
        double lastChange = -1e9, cooldownUntil = -1e9;
        double lineT, lineX, trackStart;

        public double Velocity;
        public double FrameMs = 16.7;
        public string Why = "";

        public Brain(Settings settings) { s = settings; }

        // Answers with the time to press, or -1 to keep waiting, and says why - in plain words, because
        // "why didn't it press" is the question everyone ends up asking.
        public double Decide(double now, BarInfo bar, bool hasButton, bool lit)
        {
            // Cleared on every call, so Pressed only latches a block chosen by the latest
            // decision.
            pendingZone = null;
            // The latch clears when the button goes dark, so one lit period gives one press.
            if (!lit) { buttonLatch = false; }
            // Observing before the cooldown check keeps the speed measurement going during
            // cooldown.
            if (bar != null) { Observe(now, bar); }
            if (now < cooldownUntil) { Why = "Waiting after the last press"; return -1; }

            if (s.Trigger == Settings.TriggerButton)
            {
                if (!hasButton) { Why = "No BID button picked"; return -1; }
                if (lit && !buttonLatch) { Why = "BID lit"; return now; }
                Why = "Watching the BID button";
                return -1;
            }

            if (bar == null) { Why = "No bar picked"; return -1; }
            if (bar.State == BarInfo.FindingRows) { Why = "Finding the bar rows"; return -1; }
            if (bar.State == BarInfo.OffScreen) { Why = "Bar not on screen"; return -1; }
            if (bar.CursorX < 0) { Why = "Looking for the marker"; return -1; }

            // The latch lets go once the marker is more than 2 px outside the pressed block.
            if (latchedZone != null && (bar.CursorX < latchedZone[0] - 2 || bar.CursorX > latchedZone[1] + 2)) { latchedZone = null; }
            double v = Velocity;
            // The marker is treated as still if no reading changed for 4 frames (at least 60 ms),
            // or if its speed is under 0.005 px/ms.
            if (now - lastChange > Math.Max(60, FrameMs * 4) || Math.Abs(v) < 0.005) { Why = "Marker is not moving"; return -1; }
            if (!SpeedKnown) { Why = "Measuring the marker speed"; return -1; }
            if (now - trackStart < s.WarmupMs) { Why = "Warming up after the marker started"; return -1; }

            // The target is where the marker will be once the lead has passed, and that is what has to be
            // inside a block. A block still ahead of the marker is aimed at by time instead: the press goes
            // out the lead before the marker reaches its centre.
            double at = lineX + v * (now - lineT);
            // Example: at = 100, v = 0.4 px/ms, lead 25 ms, so target = 110.
            double target = at + v * s.LeadMs;
            double fire = -1;
            foreach (int[] z in bar.Zones)
            {
                // Skip the block that was just pressed.
                if (latchedZone != null && Math.Abs(z[0] - latchedZone[0]) < 6 && Math.Abs(z[1] - latchedZone[1]) < 6) { continue; }
                // Margin is the percent of the block trimmed from each side. A block 100..140 at
                // 20% becomes 108..132.
                double margin = (z[1] - z[0]) * s.Margin / 100.0;
                double from = z[0] + margin, to = z[1] - margin;
                // A trim of half or more collapses the range to the block's centre.
                if (from > to) { from = to = (z[0] + z[1]) / 2.0; }
                // Example: centre 130, at 100, v 0.4, so the centre is reached in 75 ms; minus a
                // 25 ms lead gives now + 50. Dividing by v also handles leftward motion.
                double onBlock = now + ((z[0] + z[1]) / 2.0 - at) / v - s.LeadMs;
                if (onBlock >= now)
                {
                    // Close enough to pass at the next reading rather than waiting a whole reading for it.
                    if (onBlock - now <= FrameMs * 1.25 && (fire < 0 || onBlock < fire)) { fire = onBlock; pendingZone = z; }
                }
                else if (target >= from && target <= to) { fire = now; pendingZone = z; break; }
            }
            Why = fire >= 0 ? "Aiming at a block" : "Tracking the marker";
            return fire;
        }

        /// <summary>
        /// Cooldown counts from when the press began, not from when it ended.
        /// </summary>
        public void Pressed(double at) { cooldownUntil = at + s.CooldownMs; buttonLatch = true; if (pendingZone != null) { latchedZone = pendingZone; } }

        void Observe(double now, BarInfo bar)
        {
            double x = bar.CursorX;
            // A lost marker throws away the history, so the speed is measured afresh.
            if (x < 0) { times.Clear(); positions.Clear(); Velocity = 0; return; }
            int count = positions.Count;
            if (count > 0)
            {
                double previous = positions[count - 1], dt = now - times[count - 1];
                // Moves under 0.75 px are ignored, so a resting marker keeps the old lastChange
                // and is soon judged still.
                if (Math.Abs(x - previous) < 0.75) { return; }
                // A gap over 100 ms or a jump over a quarter of the bar starts a new run.
                if (dt > 100 || Math.Abs(x - previous) > bar.Width * 0.25) { times.Clear(); positions.Clear(); }
                else if (count >= 2)
                {
                    double quick = (x - previous) / Math.Max(1, dt);
                    // A reversal, a zero speed, or a threefold speed change keeps only the last
                    // reading, so the old speed does not mix with the new one.
                    if (Velocity * quick <= 0 || Math.Abs(quick) > Math.Abs(Velocity) * 3 || Math.Abs(quick) * 3 < Math.Abs(Velocity))
                    {
                        double keep = times[count - 1];
                        times.Clear(); positions.Clear(); times.Add(keep); positions.Add(previous);
                    }
                }
            }
            if (times.Count > 0)
            {
                double gap = now - times[times.Count - 1];
                // The frame time is smoothed 10% per reading; gaps outside 2..100 ms are not
                // counted.
                if (gap > 2 && gap < 100) { FrameMs = FrameMs * 0.9 + gap * 0.1; }
            }
            // Marks where a fresh run starts, for the warm-up wait.
            if (times.Count == 0) { trackStart = now; }
            times.Add(now); positions.Add(x); lastChange = now;
            // At least 5 readings are always kept; beyond that, ones older than 200 ms are
            // dropped, and never more than 16 are kept.
            while (times.Count > 5 && (now - times[0] > 200 || times.Count > 16)) { times.RemoveAt(0); positions.RemoveAt(0); }

            if (times.Count < 2) { Velocity = 0; lineT = now; lineX = x; return; }
            // The speed is the median of the slopes of every pair of readings at least 5 ms apart, so a few
            // bad readings cannot drag it off. The position is then the median of the readings carried to
            // now at that speed.
            List<double> rates = new List<double>();
            for (int i = 0; i < times.Count; i++)
            {
                for (int j = i + 1; j < times.Count; j++)
                {
                    // Readings under 5 ms apart would give huge slopes from one pixel of noise.
                    if (times[j] - times[i] >= 5) { rates.Add((positions[j] - positions[i]) / (times[j] - times[i])); }
                }
            }
            if (rates.Count == 0) { Velocity = 0; lineT = now; lineX = x; return; }
            rates.Sort();
            // With an even count this takes the upper middle value.
            Velocity = rates[rates.Count / 2];
            List<double> offsets = new List<double>();
            for (int i = 0; i < times.Count; i++) { offsets.Add(positions[i] - Velocity * (times[i] - now)); }
            offsets.Sort();
            lineT = now;
            lineX = offsets[offsets.Count / 2];
        }

        /// <summary>
        /// The speed needs 5 readings spanning at least 50 ms.
        /// </summary>
        public bool SpeedKnown { get { return positions.Count >= 5 && times[times.Count - 1] - times[0] >= 50; } }
    }
}
