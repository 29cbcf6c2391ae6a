/*
 * Holds the user's choices as plain fields and keeps them as key=value lines in a text file under
 * the local application data folder. Load starts from the field defaults and overrides only the
 * keys it recognises, clamping each number into its range. Save builds the whole file, writes it
 * beside the old one and swaps it in. Resolve hands back a copy whose areas follow the game window
 * when it has moved but kept its size.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TimingClicker
{
    // Your answers: what you clicked, where the areas were, how fast to press. Saved to one small text
    // file you can read and change. A wrong or missing file starts the app as if fresh.
    sealed class Settings
    {
        /// <summary>
        /// Stored as plain numbers in the file; Load clamps trigger and press into these ranges, so
        /// trigger=7 reads back as TriggerBar.
        /// </summary>
        public const int TriggerButton = 0, TriggerBar = 1;
        public const int PressPointer = 0, PressOnButton = 1, PressKey = 2;

        public Rectangle Bar;
        public Rectangle Button;
        public int Trigger = TriggerBar;
        public int Press;
        public int Key = 0x20;
        public int HoldMs = 20;
        public int LeadMs = 25;
        public int CooldownMs = 350;
        public int MinCover = 75;
        public int Margin = 20;
        public int WarmupMs = 150;
        public int SteadyMs = 250;
        public bool OnTop;
        public string Game = "";
        public Rectangle Client;

        static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priralor", "Timing Bar Clicker"); }
        }

        /// <summary>
        /// Rectangle fields are structs and get copied, so a clone's areas can be offset without
        /// touching this object.
        /// </summary>
        public Settings Clone() { return (Settings)MemberwiseClone(); }

        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                string file = Path.Combine(Folder, "settings.txt");
                if (!File.Exists(file)) { return s; }
                foreach (string line in File.ReadAllLines(file))
                {
                    // Skips lines with no '=' (cut is -1) and lines whose key would be empty (cut
                    // is 0).
                    int cut = line.IndexOf('=');
                    if (cut < 1) { continue; }
                    string key = line.Substring(0, cut).Trim();
                    string value = line.Substring(cut + 1).Trim();
                    // Keeps only letters, digits, '_', '-' and '.' of the program name; every
                    // other character is dropped.
                    if (key == "game") { s.Game = new string(value.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.').ToArray()); continue; }
                    // Every comma-separated part that is not an integer becomes 0, so
                    // "bar=1,x,3,4" gives (1,0,3,4). Split always returns at least one part, so
                    // n[0] exists even for an empty value.
                    int[] n = value.Split(',').Select(v => { int i; return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0; }).ToArray();
                    switch (key)
                    {
                        case "bar": if (n.Length == 4) { s.Bar = new Rectangle(n[0], n[1], n[2], n[3]); } break;
                        case "button": if (n.Length == 4) { s.Button = new Rectangle(n[0], n[1], n[2], n[3]); } break;
                        case "trigger": s.Trigger = Clamp(n[0], TriggerButton, TriggerBar); break;
                        case "press": s.Press = Clamp(n[0], PressPointer, PressKey); break;
                        // Any value from 1 to 254 is accepted here as a key code.
                        case "key": s.Key = Clamp(n[0], 1, 254); break;
                        case "hold": s.HoldMs = Clamp(n[0], 5, 200); break;
                        case "lead": s.LeadMs = Clamp(n[0], 0, 150); break;
                        case "cooldown": s.CooldownMs = Clamp(n[0], 50, 5000); break;
                        case "cover": s.MinCover = Clamp(n[0], 10, 100); break;
                        case "margin": s.Margin = Clamp(n[0], 0, 45); break;
                        case "warmup": s.WarmupMs = Clamp(n[0], 0, 1000); break;
                        case "steady": s.SteadyMs = Clamp(n[0], 0, 2000); break;
                        // Only exactly 1 turns the window on top; any other number leaves it off.
                        case "ontop": s.OnTop = n[0] == 1; break;
                        case "client": if (n.Length == 4) { s.Client = new Rectangle(n[0], n[1], n[2], n[3]); } break;
                    }
                }
            }
            catch { }
            // If reading throws part-way, the keys already read stay and the rest keep their
            // defaults.
            return s;
        }

        public string Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Writes X,Y,Width,Height in the invariant culture, the same order and four parts
                // Load expects back.
                Func<Rectangle, string> rect = r => string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                StringBuilder t = new StringBuilder();
                t.Append("bar=" + rect(Bar) + "\r\nbutton=" + rect(Button) + "\r\n");
                t.Append("trigger=" + Trigger + "\r\npress=" + Press + "\r\nkey=" + Key + "\r\nhold=" + HoldMs + "\r\nlead=" + LeadMs + "\r\n");
                t.Append("cooldown=" + CooldownMs + "\r\ncover=" + MinCover + "\r\nmargin=" + Margin + "\r\nwarmup=" + WarmupMs + "\r\nsteady=" + SteadyMs + "\r\nontop=" + (OnTop ? 1 : 0) + "\r\n");
                t.Append("game=" + Game + "\r\nclient=" + rect(Client) + "\r\n");
                string file = Path.Combine(Folder, "settings.txt");
                // The full text goes to a ".new" file first; File.Replace then swaps it over the
                // existing file, and Move is used when none exists yet.
                File.WriteAllText(file + ".new", t.ToString());
                if (File.Exists(file)) { File.Replace(file + ".new", file, null); } else { File.Move(file + ".new", file); }
                return null;
            }
            catch (Exception e) { return "Settings not saved: " + e.GetType().Name; }
        }

        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static string KeyName(int key) { return key == 0x20 ? "Space" : ((Keys)key).ToString(); }

        /// <summary>
        /// True only when the bar trigger is chosen and a bar area was picked; Engine uses it to
        /// decide whether to watch the bar or only the button.
        /// </summary>
        public bool UsesBar { get { return Trigger == TriggerBar && Bar.Width > 0; } }

        // Your answers are about pixels, and pixels live in the game's window. It may have moved since.
        // When the game is open, the size still matches and it only moved, the areas go with it.
        public Settings Resolve(out string note)
        {
            Settings r = Clone();
            note = null;
            // With no program name or no saved client area there is nothing to compare, and an
            // unchanged copy comes back.
            if (Game.Length == 0 || Client.Width <= 0) { return r; }
            IntPtr window = GameWindow.Find(Game);
            if (window == IntPtr.Zero) { note = "The game is not open. The areas stay where you picked them."; return r; }
            Rectangle now = GameWindow.Client(window);
            if (now.Size != Client.Size) { note = "The game window has another size than when you picked. Press F7 to pick again if the view looks wrong."; return r; }
            // Saved client at (100,50) and now at (130,40) gives moveX 30 and moveY -10, so a bar
            // at (200,300) moves to (230,290).
            int moveX = now.X - Client.X, moveY = now.Y - Client.Y;
            if (moveX == 0 && moveY == 0) { return r; }
            // Areas with zero width were never picked and stay empty.
            if (r.Bar.Width > 0) { r.Bar.Offset(moveX, moveY); }
            if (r.Button.Width > 0) { r.Button.Offset(moveX, moveY); }
            // Only the returned copy gets the new client position; this object keeps the old one
            // until it is saved again.
            r.Client = now;
            note = "The game window moved, the areas moved with it.";
            return r;
        }
    }
}
