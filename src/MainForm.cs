/*
 * The main window that ties the saved settings, the engine and the preview together. Every control
 * is set from the loaded settings, and each edit writes its field back and saves at once. F7 and
 * F8 are registered as system-wide hot keys once the window has a handle; they arrive through
 * WndProc and take the same path as the Pick and Start buttons. Pick hides the window, snapshots
 * all screens, collects one or two rectangles, records the window under the first one, and reads
 * the bar once for the preview. A 100 ms timer then polls the engine's figures and latest snapshot
 * until the window closes, which stops the engine.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TimingClicker {

    // The main window: pick the areas, choose how to press, start and stop the engine. F7 picks and F8
    // starts or stops from anywhere, so the game can stay in front.
    sealed class MainForm : Form {
        /// <summary>
        /// WM_HOTKEY is the Windows hot key message; PickKey and StartKey are the ids given to
        /// RegisterHotKey, which come back in WParam.
        /// </summary>
        const int WM_HOTKEY = 0x0312, PickKey = 1, StartKey = 2;
        /// <summary>
        /// Loaded once and edited in place by every handler; StartStop hands the engine the
        /// Settings that Resolve returns rather than this object.
        /// </summary>
        readonly Settings settings = Settings.Load();
        readonly Engine engine = new Engine();
        readonly PreviewBox preview = new PreviewBox();
        readonly Button start = new Button { Text = "Start (F8)" };
        readonly ComboBox trigger = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox press = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox key = new TextBox { ReadOnly = true };
        readonly NumericUpDown lead = new NumericUpDown { Minimum = 0, Maximum = 150 };
        readonly CheckBox onTop = new CheckBox { Text = "Keep this window on top" };
        readonly Label status = new Label { AutoSize = false }, figures = new Label { AutoSize = false };
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Tick can set labels directly while it
        /// reads the engine's fields.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Set for the whole of Pick, because DoEvents inside Pick can deliver another F7 hot key
        /// that would otherwise start a nested pick.
        /// </summary>
        bool picking;

        public MainForm() {
            Text = "Priralor / Timing Bar Clicker";
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(640, 470);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            BackColor = Priralor.Brand.Page; ForeColor = Priralor.Brand.Ink;

            Button pick = new Button { Text = "Pick (F7)" }, practice = new Button { Text = "Practice" },
                diagnostics = new Button { Text = "Diagnostics" };
            pick.SetBounds(12, 12, 140, 34);
            start.SetBounds(160, 12, 140, 34);
            practice.SetBounds(340, 12, 140, 34);
            diagnostics.SetBounds(488, 12, 140, 34);
            Priralor.Brand.Button(pick, false);
            Priralor.Brand.Button(start, true);
            Priralor.Brand.Button(practice, false);
            Priralor.Brand.Button(diagnostics, false);
            preview.SetBounds(12, 58, 616, 110);

            trigger.Items.AddRange(new object[] { "BID light", "Timing bar" });
            press.Items.AddRange(new object[] { "Click where the pointer is", "Click the BID button", "Press a key" });
            Label[] labels = { new Label { Text = "Trigger" }, new Label { Text = "Press" }, new Label { Text = "Key" }, new Label { Text = "Lead (ms)" } };
            Control[] fields = { trigger, press, key, lead };
            for (int i = 0; i < labels.Length; i++) {
                labels[i].SetBounds(12, 186 + i * 34, 120, 24);
                // Rows are 34 px apart from y 184; the two combo boxes get 260 px and the key and
                // lead fields 120 px.
                fields[i].SetBounds(140, 184 + i * 34, i < 2 ? 260 : 120, 26);
            }
            onTop.SetBounds(12, 322, 300, 26);
            status.SetBounds(12, 356, 616, 24);
            figures.SetBounds(12, 384, 616, 76);
            Controls.AddRange(new Control[] { pick, start, practice, diagnostics, preview, onTop, status, figures });
            Controls.AddRange(labels);
            Controls.AddRange(fields);

            // Set before the change handlers are attached, so loading never triggers a save;
            // SelectedIndex throws if the saved value is outside the item lists.
            trigger.SelectedIndex = settings.Trigger;
            press.SelectedIndex = settings.Press;
            key.Text = Settings.KeyName(settings.Key);
            lead.Value = settings.LeadMs;
            onTop.Checked = TopMost = settings.OnTop;

            // Each change is saved at once.
            trigger.SelectedIndexChanged += delegate { settings.Trigger = trigger.SelectedIndex; Save(); };
            press.SelectedIndexChanged += delegate { settings.Press = press.SelectedIndex; Save(); };
            // The key box takes the next key pressed in it.
            key.KeyDown += delegate (object o, KeyEventArgs e) {
                e.SuppressKeyPress = true;
                // KeyCode carries no modifier bits, and the clamp keeps it within 1 to 254; Space,
                // for example, is stored as 32.
                settings.Key = Settings.Clamp((int)e.KeyCode, 1, 254);
                key.Text = Settings.KeyName(settings.Key);
                Save();
            };
            lead.ValueChanged += delegate { settings.LeadMs = (int)lead.Value; Save(); };
            onTop.CheckedChanged += delegate { TopMost = settings.OnTop = onTop.Checked; Save(); };
            pick.Click += delegate { Pick(); };
            start.Click += delegate { StartStop(); };
            practice.Click += delegate { new PracticeForm().Show(); };
            // The text is built at click time, so it shows the engine's figures as they are now,
            // and the dialog is disposed once it closes.
            diagnostics.Click += delegate { using (DiagnosticsForm d = new DiagnosticsForm(Diagnostics())) d.ShowDialog(this); };
            timer.Tick += delegate { Tick(); };
            // The timer stops first, so no Tick reads the engine while it is being stopped.
            FormClosing += delegate { timer.Stop(); engine.Stop("Off"); };
            timer.Start();
        }

        void Save() {
            // Save reports a failure as a returned message instead of throwing; null means it
            // worked, and the status keeps its text.
            string error = settings.Save();
            if (error != null) status.Text = error;
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Hot keys belong to a window handle, so they are registered here and released in
            // OnHandleDestroyed. When both fail, taken is " F7 F8" and the status reads "Another
            // program has F7 F8.".
            string taken = (Native.RegisterHotKey(Handle, PickKey, 0, (uint)Keys.F7) ? "" : " F7")
                         + (Native.RegisterHotKey(Handle, StartKey, 0, (uint)Keys.F8) ? "" : " F8");
            if (taken.Length > 0) status.Text = "Another program has" + taken + ". The buttons still work.";
        }

        protected override void OnHandleDestroyed(EventArgs e) {
            Native.UnregisterHotKey(Handle, PickKey);
            Native.UnregisterHotKey(Handle, StartKey);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m) {
            // Any other message, including hot keys with other ids, goes to the base handler.
            if (m.Msg == WM_HOTKEY && (int)m.WParam == PickKey) Pick();
            else if (m.Msg == WM_HOTKEY && (int)m.WParam == StartKey) StartStop();
            else base.WndProc(ref m);
        }

        void Pick() {
            if (picking) return;
            picking = true;
            bool bar = settings.Trigger == Settings.TriggerBar;
            // Out of the way, so the snapshot shows the game.
            Hide();
            // DoEvents lets the hide be processed, and the 300 ms pause gives the windows below
            // time to repaint before the snapshot.
            Application.DoEvents();
            Thread.Sleep(300);
            // The virtual screen spans all monitors, so picked rectangles are in desktop
            // coordinates, which can be negative left of or above the primary screen.
            Rectangle desk = Picker.VirtualScreen();
            using (Bitmap shot = Picker.Snap(desk)) {
                Rectangle[] picked = null;
                // In bar mode the picker asks for the bar first and then the button, and Picked
                // keeps that order.
                using (Picker picker = new Picker(shot, desk, bar
                    ? new[] { "Drag around the timing bar.", "Drag around the BID button." }
                    : new[] { "Drag around the BID button." }))
                    if (picker.ShowDialog() == DialogResult.OK) picked = picker.Picked;
                Application.DoEvents();
                if (picked != null) {
                    if (bar) { settings.Bar = picked[0]; settings.Button = picked[1]; } else settings.Button = picked[0];
                    // The window under the first area is the game, so Resolve can follow it later.
                    IntPtr window = GameWindow.Under(new Point(picked[0].X + picked[0].Width / 2, picked[0].Y + picked[0].Height / 2));
                    settings.Game = GameWindow.ProcessName(window);
                    settings.Client = GameWindow.Client(window);
                    status.Text = "";
                    Save();
                    ShowPicked(shot, desk);
                }
            }
            // Reached on cancel as well, so the window always comes back and picking is cleared.
            Show();
            picking = false;
        }

        // The picked bar read once from the snapshot, as the engine would see it.
        void ShowPicked(Bitmap shot, Rectangle desk) {
            Snapshot snapshot = new Snapshot();
            Rectangle button = settings.Button, bar = settings.Bar;
            // The snapshot's pixel (0, 0) is the virtual screen's top-left corner. With desk.X at
            // -1920, a bar at X -1800 sits at column 120 of the bitmap.
            button.Offset(-desk.X, -desk.Y);
            bar.Offset(-desk.X, -desk.Y);
            // A width of 0 means no button area has been picked, so no score is read.
            if (button.Width > 0) snapshot.ButtonScore = Vision.ButtonScore(Crop(shot, button), button.Width, button.Height);
            if (settings.UsesBar) {
                // One vote and no steady time let a single frame lock the band and report its
                // blocks.
                BarReader reader = new BarReader(bar.Height, 1, 0);
                // MinCover is kept as a percentage and passed as a fraction, so 75 becomes 0.75.
                snapshot.Bar = reader.Read(Crop(shot, bar), bar.Width, bar.Height, settings.MinCover / 100.0, 0);
                // The preview gets only the rows the reader locked onto, so Height is reader.Rows
                // and not the picked height.
                snapshot.Pixels = reader.Band;
                snapshot.Width = bar.Width;
                snapshot.Height = reader.Rows;
            }
            preview.Show(snapshot, settings);
        }

        void StartStop() {
            if (engine.Running) { engine.Stop("Off"); start.Text = "Start (F8)"; return; }
            // The bar trigger needs a picked bar and the light trigger a picked button; an empty
            // one stops the start here.
            if ((settings.Trigger == Settings.TriggerBar ? settings.Bar : settings.Button).Width <= 0) {
                status.Text = "Pick the areas first (F7).";
                return;
            }
            string note;
            Settings run = settings.Resolve(out note);
            // An empty note clears any earlier message.
            status.Text = note ?? "";
            // The engine gets this window's handle and the window found by the saved process name.
            engine.Start(run, Handle, GameWindow.Find(settings.Game));
            start.Text = "Stop (F8)";
        }

        void Tick() {
            // Presses is a 64-bit counter that the engine updates from its own thread;
            // Interlocked.Read reads it whole even in a 32-bit process.
            figures.Text = engine.Status + "\r\n" + "Presses " + Interlocked.Read(ref engine.Presses)
                + (engine.LastPress.Length > 0 ? "   " + engine.LastPress : "")
                + (engine.LastError.Length > 0 ? "\r\nLast error: " + engine.LastError : "");
            if (engine.Running) preview.Show(engine.Latest, settings);
            else start.Text = "Start (F8)";
        }

        string Diagnostics() {
            Settings s = settings;
            StringBuilder t = new StringBuilder();
            t.AppendLine("Priralor Timing Bar Clicker " + Assembly.GetExecutingAssembly().GetName().Version);
            t.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit"));
            t.AppendLine("Elevated: " + Elevation.IsElevated());
            t.AppendLine("Virtual screen: " + Picker.VirtualScreen());
            // Invariant culture keeps the numbers and rectangles in the same form whatever the
            // user's locale.
            t.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Settings: bar {0}, button {1}, trigger {2}, press {3}, key {4}, hold {5} ms, lead {6} ms, cooldown {7} ms, cover {8}%, margin {9}%, warm-up {10} ms, steady {11} ms, on top {12}, game \"{13}\", client {14}",
                s.Bar, s.Button, s.Trigger, s.Press, Settings.KeyName(s.Key), s.HoldMs, s.LeadMs, s.CooldownMs, s.MinCover, s.Margin, s.WarmupMs, s.SteadyMs, s.OnTop, s.Game, s.Client));
            t.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Engine: {0}; {1} frames, {2:0} looks/s, capture {3:0.00} ms, {4} presses; {5}; last error: {6}; the bar agreed with the BID light {7} of {8} times",
                engine.Status, engine.Frames, engine.LookRate, engine.CaptureMs, Interlocked.Read(ref engine.Presses), engine.LastPress, engine.LastError, engine.Agreed, engine.Compared));
            return t.ToString();
        }

        // The pixels of an area of a bitmap, row by row, red, green and blue in the low 24 bits.
        public static int[] Crop(Bitmap bitmap, Rectangle area) {
            // The area must lie inside the bitmap, or LockBits throws.
            int[] pixels = new int[area.Width * area.Height];
            BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try {
                // Stride can be wider than Width times 4 bytes, so rows are copied one at a time,
                // each row giving Width ints.
                for (int y = 0; y < area.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * area.Width, area.Width);
            }
            finally { bitmap.UnlockBits(data); }
            // Format32bppRgb leaves the top byte undefined, so it is cleared; 0xFF16182C becomes
            // 0x16182C, which is what colour comparisons expect.
            for (int i = 0; i < pixels.Length; i++) pixels[i] &= 0xFFFFFF;
            return pixels;
        }
    }
}
