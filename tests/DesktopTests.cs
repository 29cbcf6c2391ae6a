/*
 * Runs the program's jobs through the shared Desktop fixture: opening, picking with F7, running
 * with F8, and showing diagnostics. The practice window takes the game's place, so hits can be
 * counted. The preview is checked by rendering it and counting pixels of known colours. Because
 * the fixture and the settings file carry over between tests, helpers reuse an open practice
 * window and pick again only when needed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TimingClicker.Tests {
    // The jobs as a person does them: the practice window stands in for the game.
    public class DesktopTests : IClassFixture<Desktop> {
        // Around the practice window's bar and BID button, as PracticeForm lays them out.
        static readonly Rectangle PracticeBar = new Rectangle(24, 50, 712, 72), PracticeButton = new Rectangle(176, 132, 408, 88);
        readonly Desktop desk;

        public DesktopTests(Desktop desk) { this.desk = desk; }

        /// <summary>
        /// Turns a rectangle in a control's client coordinates into screen coordinates.
        /// </summary>
        Rectangle OnScreen(Control control, Rectangle area) { return desk.On(() => control.RectangleToScreen(area)); }
        void Choose(string item) { desk.On(() => Desktop.Control<ComboBox>(desk.Main, item).SelectedItem = item); }
        /// <summary>
        /// BeginInvoke, because buttons like Pick and Diagnostics open modal windows, and Invoke
        /// would wait until they closed.
        /// </summary>
        void Press(Form form, string button) { desk.Main.BeginInvoke((Action)(() => Desktop.Control<Button>(form, button).PerformClick())); }

        PracticeForm Practice() {
            // One practice window is reused across tests.
            if (desk.Find<PracticeForm>() == null) {
                Press(desk.Main, "Practice");
                Assert.True(desk.Until(() => Application.OpenForms.OfType<PracticeForm>().Any(f => f.Visible)), "practice opens");
                Thread.Sleep(500);
            }
            return desk.Find<PracticeForm>();
        }

        void Pick(PracticeForm practice) {
            // F7 is sent as a real key, so it reaches the registered hot key.
            Desktop.Key(Keys.F7);
            Assert.True(desk.Until(() => Application.OpenForms.OfType<Picker>().Any(p => p.Visible)), "the picker opens");
            Thread.Sleep(500);
            // The bar first and the button second, the order the picker asks for them in bar mode.
            Desktop.Drag(OnScreen(practice, PracticeBar));
            Desktop.Drag(OnScreen(practice, PracticeButton));
            Assert.True(desk.Until(() => desk.Main.Visible && !Application.OpenForms.OfType<Picker>().Any()), "the picker closes");
        }

        // Practice in front with the areas picked over it, the pointer on its BID button.
        PracticeForm Ready() {
            PracticeForm practice = Practice();
            Choose("Timing bar");
            // Picks again only when the saved bar no longer matches where the practice bar is on
            // screen.
            if (Settings.Load().Bar != OnScreen(practice, PracticeBar)) Pick(practice);
            // A click on the practice window brings it to the front.
            Desktop.Click(OnScreen(practice, new Rectangle(40, 20, 10, 10)).Location);
            Rectangle button = OnScreen(practice, PracticeButton);
            // Centring the pointer on the BID button makes "Click where the pointer is" land on
            // it.
            Native.SetCursorPos(button.X + button.Width / 2, button.Y + button.Height / 2);
            return practice;
        }

        // How many of the preview's pixels, from column from on, are of a colour.
        int InPreview(int colour, int from = 0) {
            return desk.On(() => {
                PreviewBox preview = desk.Main.Controls.OfType<PreviewBox>().First();
                using (var image = new Bitmap(preview.Width, preview.Height)) {
                    preview.DrawToBitmap(image, new Rectangle(0, 0, preview.Width, preview.Height));
                    // Crop clears the top byte, so pixels compare to plain 24-bit colours.
                    return MainForm.Crop(image, new Rectangle(from, 0, preview.Width - from, preview.Height)).Count(p => p == colour);
                }
            });
        }

        // The practice bar's own dark blue.
        bool BarInPreview() { return InPreview(0x16182C) > 1000; }

        int Hits(PracticeForm practice) {
            string score = desk.On(() => Desktop.Control<Label>(practice, "Hits").Text);
            // Takes the number that follows "Hits " in the score label.
            return int.Parse(Regex.Match(score, @"Hits (\d+)").Groups[1].Value);
        }

        [Fact]
        public void The_main_window_opens_holding_F7_and_F8_and_a_second_one_says_they_are_taken() {
            Assert.Equal("Priralor / Timing Bar Clicker", desk.On(() => desk.Main.Text));
            Assert.False(desk.On(() => desk.Main.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Another program"))));
            // The second window cannot register F7 and F8 while the first holds them, so its
            // status names both.
            MainForm second = desk.On(() => { var form = new MainForm(); form.Show(); return form; });
            try { Assert.True(desk.Until(() => second.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Another program has F7 F8."))), "the second window finds F7 and F8 taken"); }
            finally { desk.On(() => second.Close()); }
        }

        [Fact]
        public void F7_picks_the_bar_and_the_button_which_are_saved_and_shown_in_the_preview() {
            PracticeForm practice = Practice();
            Choose("Timing bar");
            Pick(practice);
            Settings saved = Settings.Load();
            Assert.Equal(OnScreen(practice, PracticeBar), saved.Bar);
            Assert.Equal(OnScreen(practice, PracticeButton), saved.Button);
            Assert.Equal("", saved.Game);
            Assert.True(BarInPreview());
        }

        [Fact]
        public void Escape_in_the_picker_from_the_Pick_button_leaves_the_areas_as_they_were() {
            Rectangle bar = Settings.Load().Bar;
            Press(desk.Main, "Pick");
            Assert.True(desk.Until(() => Application.OpenForms.OfType<Picker>().Any(p => p.Visible)), "the picker opens");
            Thread.Sleep(500);
            // A drag before Escape, so the cancel throws away a real pick.
            Desktop.Drag(new Rectangle(100, 100, 300, 50));
            Desktop.Key(Keys.Escape);
            Assert.True(desk.Until(() => desk.Main.Visible && !Application.OpenForms.OfType<Picker>().Any()), "the picker closes");
            Assert.Equal(bar, Settings.Load().Bar);
        }

        [Theory]
        [InlineData("Timing bar", "Click the BID button")]
        [InlineData("Timing bar", "Click where the pointer is")]
        [InlineData("Timing bar", "Press a key")]
        [InlineData("BID light", "Click the BID button")]
        public void F8_runs_the_engine_on_the_practice_window_which_counts_its_presses_as_hits(string trigger, string press) {
            PracticeForm practice = Ready();
            Choose(trigger);
            Choose(press);
            // Clearing the preview first means any bar seen afterwards came from the running
            // engine.
            desk.On(() => desk.Main.Controls.OfType<PreviewBox>().First().Show(null, null));
            int before = Hits(practice);
            Desktop.Key(Keys.F8);
            // At least two new hits within 20 s.
            Assert.True(desk.Until(() => Hits(practice) >= before + 2, 20000), "the practice counts hits");
            if (trigger == "Timing bar") Assert.True(BarInPreview(), "the preview shows the bar");
            // The pink count is taken from column 540 onwards, where the lit BID light shows.
            Assert.True(desk.Until(() => InPreview(Priralor.Brand.Pink.ToArgb() & 0xFFFFFF, 540) > 1000), "the preview shows the BID light lit");
            Desktop.Key(Keys.F8);
            Assert.True(desk.Until(() => desk.Main.Controls.OfType<Button>().Any(b => b.Text == "Start (F8)")), "the engine stops");
            Thread.Sleep(500);
            // After a stop, the figures label begins with the engine status "Off".
            Assert.StartsWith("Off\r\n", desk.On(() => desk.Main.Controls.OfType<Label>().First(l => l.Text.Contains("Presses")).Text));
        }

        [Fact]
        public void Diagnostics_after_a_run_show_the_engine_figures_and_Copy_puts_them_on_the_clipboard() {
            Ready();
            // "Start" matches "Start (F8)", which then reads "Stop (F8)" for the next press;
            // BeginInvoke keeps the presses in order.
            Press(desk.Main, "Start");
            Thread.Sleep(1500);
            Press(desk.Main, "Stop");
            Press(desk.Main, "Diagnostics");
            Assert.True(desk.Until(() => Application.OpenForms.OfType<DiagnosticsForm>().Any(f => f.Visible)), "diagnostics open");
            DiagnosticsForm diagnostics = desk.Find<DiagnosticsForm>();
            string text = desk.On(() => diagnostics.Controls.OfType<TextBox>().First().Text);
            // At least one frame was captured during the 1.5 s run.
            Assert.Matches(@"Engine: .*; [1-9]\d* frames, ", text);
            Assert.Contains("Settings: bar {X=", text);
            desk.On(() => Desktop.Control<Button>(diagnostics, "Copy").PerformClick());
            Assert.Equal(text, desk.On(() => Clipboard.GetText()));
            desk.On(() => diagnostics.Close());
        }

        [Fact]
        public void The_engine_stops_with_a_message_when_the_area_cannot_be_captured() {
            var engine = new Engine();
            // An area at 5000, 5000, which the test expects no screen to cover; it waits up to 5 s
            // for the engine to stop by itself.
            engine.Start(new Settings { Bar = new Rectangle(5000, 5000, 200, 40) }, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < 50 && engine.Running; i++) Thread.Sleep(100);
            Assert.Equal("Stopped: Windows refused the screen capture.", engine.Status);
        }

        [Fact]
        public void The_self_test_of_a_missing_folder_prints_the_error_and_exits_with_1() {
            // Runs the built program under mono; Main catches the self-test's exception, prints it
            // and exits with 1.
            var start = new ProcessStartInfo("mono", "TimingClicker.exe --self-test no-such-folder") {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (Process program = Process.Start(start)) {
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(1, program.ExitCode);
                Assert.Contains("Exception", output);
            }
        }
    }
}
