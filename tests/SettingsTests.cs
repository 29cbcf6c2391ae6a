using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace TimingClicker.Tests {
    public class SettingsTests {
        internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priralor", "Timing Bar Clicker");
        static readonly string File = Path.Combine(Folder, "settings.txt");

        static object[] Values(Settings s) {
            return new object[] { s.Bar, s.Button, s.Trigger, s.Press, s.Key, s.HoldMs, s.LeadMs, s.CooldownMs, s.MinCover, s.Margin, s.WarmupMs, s.SteadyMs, s.OnTop, s.Game, s.Client };
        }

        [Fact]
        public void Saved_settings_load_back_as_they_were() {
            var s = new Settings { Bar = new Rectangle(-5, 2, 300, 40), Button = new Rectangle(5, 6, 70, 8), Trigger = 0, Press = 2, Key = 0x41,
                                   HoldMs = 30, LeadMs = 40, CooldownMs = 500, MinCover = 60, Margin = 10, WarmupMs = 0, SteadyMs = 100,
                                   OnTop = true, Game = "game-1.x", Client = new Rectangle(0, 0, 800, 600) };
            Assert.Null(s.Save());
            Assert.Null(s.Save());
            Assert.Equal(Values(s), Values(Settings.Load()));
        }

        [Fact]
        public void Load_clamps_numbers_filters_the_game_name_and_keeps_the_default_for_a_bad_line() {
            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(File, "lead=999\nhold=1\nkey=x\nbar=1,2,3\nbutton=1,2,3,4\n=5\nnoise\ngame=my game/../x.exe\ntrigger=7\n");
            Settings s = Settings.Load();
            Assert.Equal(new object[] { 150, 5, 1, Rectangle.Empty, new Rectangle(1, 2, 3, 4), "mygame..x.exe", Settings.TriggerBar },
                         new object[] { s.LeadMs, s.HoldMs, s.Key, s.Bar, s.Button, s.Game, s.Trigger });
        }

        [Fact]
        public void A_missing_or_garbled_file_gives_the_defaults_and_a_blocked_folder_a_message() {
            Directory.CreateDirectory(Folder);
            System.IO.File.Delete(File);
            Assert.Equal(Values(new Settings()), Values(Settings.Load()));
            System.IO.File.WriteAllBytes(File, new byte[] { 0, 255, 13, 10, 61, 0, 200 });
            Assert.Equal(Values(new Settings()), Values(Settings.Load()));
            System.IO.File.Delete(File);
            Directory.CreateDirectory(File);
            try { Assert.StartsWith("Settings not saved: ", new Settings().Save()); }
            finally { Directory.Delete(File); }
        }

        [Fact]
        public void Resolve_leaves_the_areas_without_a_game_and_says_so_when_the_game_is_not_open() {
            var s = new Settings { Bar = new Rectangle(10, 20, 300, 40), Client = new Rectangle(0, 0, 800, 600) };
            Settings same = s.Resolve(out string note);
            Assert.Null(note);
            Assert.Equal(s.Bar, same.Bar);
            s.Game = "NoSuchGameRunning";
            same = s.Resolve(out note);
            Assert.Contains("not open", note);
            Assert.Equal(s.Bar, same.Bar);
        }
    }
}
