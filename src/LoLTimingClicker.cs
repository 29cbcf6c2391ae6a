/*
 * Captures a rectangle of the screen and reads a horizontal bar out of it: a white marker sliding
 * along a band whose columns may be filled with a colour that differs from the band's most common
 * shade. Grabber copies screen pixels into an int array of 0x00RRGGBB values, top row first, and
 * BarReader.Read takes that array plus a time in milliseconds on each frame. Until a band is
 * locked, Read calls Vision.FindBand on every frame and votes on the rows it reports; once locked
 * it rescans only on every tenth locked call, crops the band, checks the colour just outside it
 * and hands the crop to Vision.ReadBar. ReadBar locates the marker and turns per-column fill into
 * zones, and KeepSteady then keeps only the zone columns that have stayed filled long enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TimingClicker {
    static class Native {
        [StructLayout(LayoutKind.Sequential)]
        public struct Input { public uint type; public Union data; }
        /// <summary>
        /// Keyboard and Mouse overlay at offset 0, as in the Windows INPUT union, so the union is
        /// as large as Mouse, its larger member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Union { [FieldOffset(0)]public Keyboard keyboard; [FieldOffset(0)]public Mouse mouse; }
        [StructLayout(LayoutKind.Sequential)]
        public struct Keyboard { public ushort key, scan; public uint flags, time; public nuint extra; }
        [StructLayout(LayoutKind.Sequential)]
        public struct Mouse { public int x, y; public uint data, flags, time; public nuint extra; }
        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfo { public int size, width, height; public short planes, bits; public int compression, image, xppm, yppm, used, important, color; }
        public struct Point { public int x, y; } public struct Rect { public int left, top, right, bottom; }
        public const uint GA_ROOT = 2, INPUT_MOUSE = 0, INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_SCANCODE = 8;
        public const uint MOUSEEVENTF_MOVE = 1, MOUSEEVENTF_LEFTDOWN = 2, MOUSEEVENTF_LEFTUP = 4;
        [DllImport("user32.dll", SetLastError=true)]
        public static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint type);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr window, ref Point point);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr item);
        [DllImport("gdi32.dll")] public static extern bool GdiFlush();
        [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint operation);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint milliseconds);
        [DllImport("winmm.dll")] public static extern uint timeEndPeriod(uint milliseconds);

        // Unscaled screen pixels.
        public static void UseRealPixels() {
            // If the newer call is missing (an entry-point exception) or returns false, control
            // falls through to the older process-wide awareness call; every exception is
            // swallowed, so this step cannot stop startup.
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { } // per monitor v2
            try { SetProcessDPIAware(); } catch { }
        }
    }

    /// <summary>
    /// Owns a screen device context, a memory context and a 32-bit section bitmap sized once in the
    /// constructor; every Grab overwrites the same Pixels array, so callers must read it before the
    /// next Grab.
    /// </summary>
    sealed class Grabber : IDisposable {
        readonly IntPtr screen, memory, bitmap, previous, bits;
        public readonly int Width, Height;
        public readonly int[] Pixels;
        public Grabber(int width, int height) {
            Width = width; Height = height;
            Pixels = new int[width * height];
            screen = Native.GetDC(IntPtr.Zero);
            memory = Native.CreateCompatibleDC(screen);
            // The negative height asks for a top-down bitmap, so row 0 is the top screen row and a
            // pixel sits at Pixels[y * Width + x] as Vision expects.
            var info = new Native.BitmapInfo { size = 40, width = width,
                height = -height, planes = 1, bits = 32 };
            bitmap = Native.CreateDIBSection(screen, ref info, 0, out bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero) throw new Exception("Windows refused the capture buffer.");
            // The bitmap replaced in the memory context is kept so Dispose can put it back before
            // deleting the section.
            previous = Native.SelectObject(memory, bitmap);
        }
        public bool Grab(int x, int y) {
            // Copies the Width by Height block whose top-left corner is screen point (x, y); false
            // leaves Pixels holding the previous frame.
            if (!Native.BitBlt(memory, 0, 0, Width, Height, screen, x, y, 0xCC0020)) return false;
            // Drawing into a section bitmap may be batched, so the batch is flushed before the raw
            // bits are read.
            Native.GdiFlush();
            Marshal.Copy(bits, Pixels, 0, Pixels.Length);
            return true;
        }
        public void Dispose() {
            // The section is deselected first, because a bitmap still selected into a context
            // should not be deleted.
            Native.SelectObject(memory, previous);
            Native.DeleteObject(bitmap); Native.DeleteDC(memory); Native.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    // One sample of the bar: how far it is filled in every screen column.
    sealed class BarInfo {
        /// <summary>
        /// Stays -1 when no marker was found in the sample.
        /// </summary>
        public double CursorX = -1;
        // The marker's pixel edges.
        public int CursorStart = -1, CursorEnd = -1;
        public int Width, Height;
        // The bar's full height in pixels.
        public double BarHeight;
        /// <summary>
        /// Per column, the filled share of the bar's height, from 0 to 1.
        /// </summary>
        public float[] Cover;
        /// <summary>
        /// Each entry is an inclusive pair of columns, start then end.
        /// </summary>
        public readonly List<int[]> Zones = new List<int[]>();
        // Every zone the look saw this frame, before the steadiness filter.
        public List<int[]> Seen;
        public const int Ready = 0, FindingRows = 1;
        public const int OffScreen = 2;
        /// <summary>
        /// Ready (0) unless the reader set FindingRows or OffScreen.
        /// </summary>
        public int State;
        /// <summary>
        /// Linear search; a point on a zone's first or last column counts as inside, and the first
        /// matching index wins.
        /// </summary>
        public int ZoneAt(double x) {
            for (int i = 0; i < Zones.Count; i++)
                if (x >= Zones[i][0] && x <= Zones[i][1]) return i;
            return -1;
        }
    }

    static class Vision {
        public const double LitScore = 0.6;
        /// <summary>
        /// A pixel counts as white when all three channels reach this value.
        /// </summary>
        const int White = 205;
        // How far a pixel may stray from the common shade and still count as it.
        const int ColorDistance = 48;

        /// <summary>
        /// Decays the remembered height by 0.5% per call unless a marker was seen, in which case
        /// 90% of this sample's height is a floor. Example: known 40, marker seen, BarHeight 50
        /// gives max(39.8, 45) = 45; with no marker it gives 39.8.
        /// </summary>
        public static double CarryHeight(double known, BarInfo info) {
            return Math.Max(known * 0.995, info.CursorX < 0 ? 0 : info.BarHeight * 0.9);
        }

        /// <summary>
        /// Works on a crop that holds only the band's rows; knownHeight keeps the height from
        /// collapsing when the marker or fill is short this frame, and minCover is the share of
        /// height a column needs to count towards a zone.
        /// </summary>
        public static BarInfo ReadBar(int[] px, int w, int h, double knownHeight,
                                      double minCover) {
            var info = new BarInfo { Width = w, Height = h, Cover = new float[w] };

            // The most common shade in the band, every second pixel,
            // four bits a channel.
            var tally = new int[16 * 16 * 16];
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2) {
                    int p = px[y * w + x];
                    // The bin packs the top four bits of red, green and blue into 12 bits:
                    // 0x00A0B0C0 lands in bin 0xABC.
                    tally[(p >> 12 & 3840) | (p >> 8 & 240) | (p >> 4 & 15)]++;
                }
            // On a tie the lowest bin wins, because only a strictly larger tally replaces it.
            int winner = 0;
            for (int i = 1; i < tally.Length; i++)
                if (tally[i] > tally[winner]) winner = i;

            // The shade's own mean, not its bin.
            long sr = 0, sg = 0, sb = 0, sn = 0;
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2) {
                    int p = px[y * w + x];
                    if ((p >> 12 & 3840 | p >> 8 & 240 | p >> 4 & 15) != winner) continue;
                    sr += p >> 16 & 255; sg += p >> 8 & 255; sb += p & 255; sn++;
                }
            // The Max guard covers an empty crop, where no pixel was sampled.
            int fr = (int)(sr / Math.Max(1, sn)), fg = (int)(sg / Math.Max(1, sn)),
                fb = (int)(sb / Math.Max(1, sn));

            var whiteRun = new int[w];   // longest white run
            var fillRun = new int[w];   // longest run of neither white nor the common shade
            for (int x = 0; x < w; x++) {
                int top = 0, topBest = 0, low = 0, lowBest = 0;
                for (int y = 0; y < h; y++) {
                    int p = px[y * w + x];
                    int r = p >> 16 & 255, g = p >> 8 & 255, b = p & 255;
                    if (Math.Min(r, Math.Min(g, b)) >= White) {
                        if (++top > topBest) topBest = top;
                        low = 0;
                    } else {
                        top = 0;
                        // A non-white pixel breaks the fill run only when it is within
                        // ColorDistance of the common shade on every channel; any other colour
                        // extends it.
                        bool foreign = Math.Max(Math.Abs(r - fr),
                                                Math.Max(Math.Abs(g - fg), Math.Abs(b - fb)))
                                       > ColorDistance;
                        if (foreign) { if (++low > lowBest) lowBest = low; }
                        else low = 0;
                    }
                }
                whiteRun[x] = topBest;
                fillRun[x] = lowBest;
            }

            // The marker is the run of tall white columns (gaps of up to two
            // bridged) with the greatest total, no wider than the window.
            int span = Math.Max(4, (int)(h * 0.18));
            int window = Math.Max(8, (int)(h * 0.8));
            int bestAt = -1, bestEnd = -1;
            long sum = 0;
            for (int x = 0; x < w; x++) {
                if (whiteRun[x] < span) continue;
                int at = x, end = x, gap = 0;
                long whiteSum = 0;
                // This inner loop moves x to where the run ended, so the outer loop resumes after
                // that run instead of rescanning it.
                for (; x < w; x++) {
                    if (whiteRun[x] >= span) { end = x; gap = 0; whiteSum += whiteRun[x]; }
                    else if (++gap > 2) break;
                }
                // The strict comparison keeps the leftmost run when two have the same white total.
                if (end - at + 1 <= window && whiteSum > sum) {
                    sum = whiteSum;
                    bestAt = at;
                    bestEnd = end;
                }
            }

            int markerHeight = 0, fillHeight = 0;
            if (bestAt >= 0) {
                info.CursorStart = bestAt;
                info.CursorEnd = bestEnd;
                info.CursorX = (bestAt + bestEnd) / 2.0;
                for (int x = bestAt; x <= bestEnd; x++) markerHeight = Math.Max(markerHeight, whiteRun[x]);
            }
            for (int x = 0; x < w; x++)
                if (x < bestAt || x > bestEnd) fillHeight = Math.Max(fillHeight, fillRun[x]);
            // The bar's height is the tallest of the marker's white run, the tallest fill run
            // outside the marker and the carried height; below 4 pixels the whole crop height is
            // used instead.
            double height = Math.Max(Math.Max(markerHeight, fillHeight), knownHeight);
            if (height < 4) height = h;
            info.BarHeight = height;

            // Example: a fill run of 30 pixels with height 40 gives cover 0.75.
            for (int x = 0; x < w; x++) info.Cover[x] = (float)Math.Min(1.0, fillRun[x] / height);

            // The marker and a margin around it take their neighbours' cover.
            if (bestAt >= 0) {
                // For height 40 the margin is round(2.4) = 2; a marker on columns 100 to 105 then
                // spans 98 to 107, where 98 to 102 copy column 97's cover and 103 to 107 copy
                // column 108's, and a neighbour outside the crop counts as 0.
                int margin = Math.Max(2, (int)Math.Round(height * 0.06));
                int left = bestAt - margin, right = bestEnd + margin;
                int mid = (left + right) / 2;
                float leftCover = (left - 1 >= 0 ? info.Cover[left - 1] : 0f),
                      rightCover = (right + 1 < w ? info.Cover[right + 1] : 0f);
                for (int x = Math.Max(0, left); x <= Math.Min(w - 1, right); x++)
                    info.Cover[x] = x <= mid ? leftCover : rightCover;
            }

            // Zones: covered runs, gaps of up to two bridged, wide enough
            // and clear of the band's edges.
            float fillCover = (float)minCover;
            // A zone's end is the last covered column, so bridged gap columns at its tail are not
            // included.
            for (int x = 0; x < w; x++) {
                if (info.Cover[x] < fillCover) continue;
                int at = x, final = x, gap = 0;
                for (; x < w; x++) {
                    if (info.Cover[x] >= fillCover) { final = x; gap = 0; }
                    else if (++gap > 2) break;
                }
                // A run must be at least 30% of the bar's height wide (at least 3 columns), and
                // runs touching the first or last column are dropped because their true extent
                // lies outside the crop.
                if (final - at + 1 >= Math.Max(3, height * 0.3) && at > 0 && final < w - 1)
                    info.Zones.Add(new[] { at, final });
            }
            return info;
        }

        /// <summary>
        /// Scans a whole frame for a narrow group of tall white columns and reports the padded rows
        /// around it plus its middle column; on false, top, rows and column keep their defaults of
        /// 0, h and -1.
        /// </summary>
        public static bool FindBand(int[] px, int w, int h,
                                    out int top, out int rows, out int column) {
            top = 0; rows = h; column = -1;
            // The longest white run in every column and where it starts.
            var count = new int[w]; var start = new int[w];
            for (int x = 0; x < w; x++) {
                int run = 0, best = 0, at = 0;
                for (int y = 0; y < h; y++) {
                    int p = px[y * w + x];
                    if (Math.Min(p >> 16 & 255, Math.Min(p >> 8 & 255, p & 255)) >= White) {
                        // at records the first row of the longest run, so later ties keep the
                        // higher run.
                        if (++run > best) { best = run; at = y - run + 1; }
                    } else run = 0;
                }
                count[x] = best; start[x] = at;
            }
            var used = new bool[w];
            // Grow the tallest unused column into its neighbours of similar
            // height and start; a marker-shaped group that doesn't touch the
            // frame's top or bottom marks the band.
            for (int round = 0; round < 8; round++) {
                int seed = -1;
                for (int x = 0; x < w; x++)
                    if (!used[x] && (seed < 0 || count[x] > count[seed])) seed = x;
                // Stops once the tallest remaining white run is under 10 pixels.
                if (seed < 0 || count[seed] < 10) break;

                int peak = count[seed];
                int l = seed, r = seed;
                // A neighbour joins if its white run is at least 70% of the seed's and starts
                // within 20% of the seed's height from the seed's start.
                while (l > 0 && count[l - 1] >= peak * 0.7
                             && Math.Abs(start[l - 1] - start[seed]) <= peak * 0.2)
                    l--;
                while (r + 1 < w && count[r + 1] >= peak * 0.7
                                 && Math.Abs(start[r + 1] - start[seed]) <= peak * 0.2)
                    r++;
                for (int x = l; x <= r; x++) used[x] = true;

                int span = r - l + 1;
                // The group must be narrow like the marker, at most 0.6 times its height. It
                // must not start at row 0 or reach the bottom, where the real height can't be
                // known.
                if (span < Math.Max(3, peak * 0.08) || span > peak * 0.6
                    || start[seed] == 0 || start[seed] + peak >= h) continue;
                column = (l + r) / 2;
                // Example: peak 50 gives 1 + Math.Round(2.5) = 3, since the default rounding goes
                // to the even value; a run starting at row 20 gives top 17 and rows 56 when the
                // frame is tall enough.
                int padding = 1 + (int)Math.Round(peak * 0.05);
                top = Math.Max(0, start[seed] - padding);
                rows = Math.Min(h, start[seed] + peak + padding) - top;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts light, near-grey pixels (every channel at least 140, channels at most 80 apart)
        /// and returns the larger of the best row's share of the width and the best column's share
        /// of the height. Example: a 100-wide frame whose fullest row has 60 such pixels scores at
        /// least 0.6.
        /// </summary>
        public static double ButtonScore(int[] px, int w, int h) {
            var columns = new int[w];
            int best = 0;
            for (int y = 0; y < h; y++) {
                int light = 0;
                for (int x = 0; x < w; x++) {
                    int p = px[y * w + x];
                    int r = p >> 16 & 255, g = p >> 8 & 255, b = p & 255;
                    int lowest = Math.Min(r, Math.Min(g, b)), highest = Math.Max(r, Math.Max(g, b));
                    if (lowest >= 140 && highest - lowest <= 80) { light++; columns[x]++; }
                }
                best = Math.Max(best, light);
            }
            return Math.Max((double)best / Math.Max(1, w), (double)columns.Max() / Math.Max(1, h));
        }
    }

    // Locks onto the bar's band by voting over several looks, then reads
    // it and keeps only the zones that have stood long enough.
    sealed class BarReader {
        /// <summary>
        /// Shortened wait for wide zones that appear early in a round.
        /// </summary>
        public const int QuickMs = 30;
        /// <summary>
        /// How long after a round starts a new zone still counts as early.
        /// </summary>
        const int RoundWindowMs = 100;
        /// <summary>
        /// A marker missing for longer than this starts a new round when it returns.
        /// </summary>
        const int RoundGapMs = 150;
        /// <summary>
        /// A column must stay out of every zone for at least this long before its return restarts
        /// the steadiness timer.
        /// </summary>
        const int DropoutMs = 60;
        /// <summary>
        /// Rows of the frame that hold the band; Rows may shrink to fit a shorter frame.
        /// </summary>
        public int Top, Rows;
        readonly int votesNeeded;
        int looks;
        double knownHeight;
        int[] band;
        readonly int steadyMs;
        /// <summary>
        /// since is when each column last started a stay in a zone (MaxValue for never); firstOut
        /// and lastOut bound its current stretch outside every zone, with -1e9 meaning no stretch.
        /// </summary>
        double[] since, firstOut, lastOut;
        bool[] quick;
        /// <summary>
        /// Votes are never cleared, so counts build up over the reader's whole life.
        /// </summary>
        readonly Dictionary<int, int> votes = new Dictionary<int, int>();
        int lastKey = -1, lastColumn = -1, chosenKey = -1;
        /// <summary>
        /// Far-past sentinels make the first marker sighting start a round.
        /// </summary>
        double markerLast = -1e9, markerX = -1, roundStart = -1e9;
        public bool QuickStart = true;
        /// <summary>
        /// -1 until LearnFrame finds the colour around the band.
        /// </summary>
        int frameColor = -1;

        public BarReader(int height, int votesNeeded, int steadyMs) {
            Rows = height;
            this.votesNeeded = votesNeeded;
            this.steadyMs = steadyMs;
        }

        public bool Locked { get { return chosenKey >= 0; } }
        public int[] Band { get { return band; } }

        /// <summary>
        /// now is in milliseconds, as the round and steadiness constants assume.
        /// </summary>
        public BarInfo Read(int[] px, int w, int h, double minCover, double now) {
            // While unlocked the search runs on every call; once locked, looks counts only locked
            // calls and the band is re-checked on every tenth.
            if (!Locked || ++looks % 10 == 0) {
                int top, rows, column;
                if (Vision.FindBand(px, w, h, out top, out rows, out column)) {
                    // Top and row count are bucketed into 4-pixel steps: top 123 with 57 rows
                    // gives 30 * 10000 + 14 = 300014.
                    int key = top / 4 * 10000 + rows / 4;
                    // A vote needs the same band as last time with the marker moved.
                    if (votesNeeded <= 1 || key == lastKey && Math.Abs(column - lastColumn) >= 2) {
                        int count;
                        votes.TryGetValue(key, out count);
                        votes[key] = ++count;
                        // Moving to another band takes strictly more votes than the current band
                        // has.
                        if (count >= votesNeeded
                            && (!Locked || key != chosenKey && count > votes[chosenKey])) {
                            chosenKey = key;
                            Top = top;
                            Rows = rows;
                            // A new band starts its height and frame colour from scratch rather
                            // than carrying the old band's.
                            knownHeight = 0;
                            frameColor = -1;
                        }
                    }
                    lastKey = key;
                    lastColumn = column;
                }
            }
            // Until a band is locked the whole frame is exposed as Band and an empty sample is
            // returned, with State FindingRows.
            if (!Locked) {
                if (band == null || band.Length != px.Length) band = new int[px.Length];
                Array.Copy(px, band, px.Length);
                Top = 0;
                Rows = h;
                return new BarInfo { Width = w, Height = h, Cover = new float[w],
                                     State = BarInfo.FindingRows };
            }
            Rows = Math.Min(Rows, h - Top);
            if (band == null || band.Length != w * Rows) band = new int[w * Rows];
            // Band is a reused buffer; its contents are replaced by the next Read.
            Array.Copy(px, Top * w, band, 0, w * Rows);

            int share = FrameShare(px, w, h);
            // Once the frame colour is known, fewer than 70% of probes matching means the band is
            // covered or gone; the sample is reported OffScreen and the carried height and column
            // timers are left untouched.
            if (frameColor >= 0 && share < 70)
                return new BarInfo { Width = w, Height = Rows, Cover = new float[w],
                                     State = BarInfo.OffScreen };

            var info = Vision.ReadBar(band, w, Rows, knownHeight, minCover);
            knownHeight = Vision.CarryHeight(knownHeight, info);
            // The frame is learned only after a marker has been seen, so the probes sample the
            // surroundings of a present bar.
            if (frameColor < 0 && info.CursorX >= 0) LearnFrame(px, w, h);
            info.Seen = new List<int[]>(info.Zones);
            // A steadyMs of 0 skips the filter, leaving Zones as seen.
            if (steadyMs > 0) KeepSteady(info, now);
            return info;
        }

        /// <summary>
        /// Keeps per-column timers across frames and replaces info.Zones with the runs of columns
        /// that have been in a zone long enough.
        /// </summary>
        void KeepSteady(BarInfo info, double now) {
            int w = info.Width;
            // A change of width discards all timers and starts every column as never seen in a
            // zone.
            if (since == null || since.Length != w) {
                since = new double[w];
                firstOut = new double[w];
                lastOut = new double[w];
                quick = new bool[w];
                for (int x = 0; x < w; x++) {
                    since[x] = double.MaxValue;
                    firstOut[x] = -1e9;
                    lastOut[x] = 0;
                }
            }
            // A marker that reappears after a pause or jumps far starts a new round.
            if (info.CursorX >= 0) {
                if (now - markerLast > RoundGapMs || Math.Abs(info.CursorX - markerX) > w * 0.25)
                    roundStart = now;
                markerLast = now;
                markerX = info.CursorX;
            }
            // Zones that start within RoundWindowMs of a round's start may use the shorter QuickMs
            // wait if they are wide.
            bool early = now - roundStart <= RoundWindowMs;

            var inZone = new bool[w];
            var wide = new bool[w];
            foreach (var zone in info.Zones) {
                int width = zone[1] - zone[0] + 1;
                for (int x = zone[0]; x <= zone[1]; x++) {
                    inZone[x] = true;
                    // Wide means the zone spans at least half the bar's height.
                    wide[x] = width >= info.BarHeight * 0.5;
                }
            }
            for (int x = 0; x < w; x++) {
                if (!inZone[x]) {
                    if (firstOut[x] < -1e8) firstOut[x] = now;
                    lastOut[x] = now;
                } else {
                    // Only an absence of DropoutMs or more restarts the timer. Example: out from
                    // 1000 to 1040 ms is a 40 ms stretch, so the column keeps its earlier start
                    // time.
                    bool returned = firstOut[x] > -1e8 && lastOut[x] - firstOut[x] >= DropoutMs;
                    if (since[x] == double.MaxValue || returned) {
                        since[x] = now;
                        // Quick status is fixed when a column's timer starts and holds until it
                        // restarts.
                        quick[x] = early && wide[x];
                    }
                    firstOut[x] = -1e9;
                }
            }

            var steady = new List<int[]>();
            // Steady runs shorter than ReadBar's own zone minimum are dropped.
            double minWidth = Math.Max(3, info.BarHeight * 0.3);
            foreach (var zone in info.Zones)
                for (int x = zone[0]; x <= zone[1]; x++) {
                    if (!Steady(x, now)) continue;
                    int start = x;
                    while (x + 1 <= zone[1] && Steady(x + 1, now)) x++;
                    if (x - start + 1 >= minWidth) steady.Add(new[] { start, x });
                }
            info.Zones.Clear();
            info.Zones.AddRange(steady);
        }

        bool Steady(int x, double now) {
            // A column never seen in a zone has since at MaxValue, so the difference is negative
            // and it never counts as steady. Example: steadyMs 200 waits 200 ms, or 30 ms for a
            // quick column while QuickStart is on.
            return now - since[x] >= (quick[x] && QuickStart ? Math.Min(QuickMs, steadyMs) : steadyMs);
        }

        // Sixteen points on the rows just above and below the band.
        int[] Probes(int w, int h) {
            var list = new List<int>();
            // Four rows above the band and the fourth row below it; a row outside the frame is
            // skipped, so the result has 0, 16 or 32 indexes.
            foreach (int row in new[] { Top - 4, Top + Rows + 3 })
                if (row >= 0 && row < h)
                    for (int i = 0; i < 16; i++)
                        list.Add(row * w + (int)(w * (0.1 + 0.8 * i / 15d)));
            return list.ToArray();
        }

        // Remembers the colour framing the band once most probes agree on it.
        void LearnFrame(int[] px, int w, int h) {
            int[] probes = Probes(w, h);
            if (probes.Length == 0) return;
            var counts = new Dictionary<int, int>();
            foreach (int at in probes) {
                // Probes are grouped by the top four bits of each channel.
                int key = px[at] & 0xF0F0F0;
                int n;
                counts.TryGetValue(key, out n);
                counts[key] = n + 1;
            }
            var common = counts.OrderByDescending(k => k.Value).First();
            // At least 70% of probes must share a group: with 32 probes that is 23.
            if (common.Value * 100 < probes.Length * 70) return;
            int r = 0, g = 0, b = 0, count = 0;
            foreach (int at in probes)
                if ((px[at] & 0xF0F0F0) == common.Key) {
                    r += px[at] >> 16 & 255;
                    g += px[at] >> 8 & 255;
                    b += px[at] & 255;
                    count++;
                }
            // The stored colour is the per-channel mean of the probes in the winning group; that
            // group has at least one member, so count is never zero.
            frameColor = r / count << 16 | g / count << 8 | b / count;
        }

        // Percentage of probes still showing the learned frame colour.
        int FrameShare(int[] px, int w, int h) {
            // Reports full agreement while no colour is learned or no probe row fits in the frame,
            // so Read never treats the band as off-screen in those cases.
            if (frameColor < 0) return 100;
            int[] probes = Probes(w, h);
            if (probes.Length == 0) return 100;
            int matches = 0;
            foreach (int at in probes) {
                int p = px[at];
                // A probe matches when each channel is within 10 of the learned colour.
                if (Math.Abs((p >> 16 & 255) - (frameColor >> 16 & 255)) <= 10
                    && Math.Abs((p >> 8 & 255) - (frameColor >> 8 & 255)) <= 10
                    && Math.Abs((p & 255) - (frameColor & 255)) <= 10)
                    matches++;
            }
            return matches * 100 / probes.Length;
        }
    }
}
