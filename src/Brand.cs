using System.Drawing;
using System.Windows.Forms;

namespace Priralor {
    // The house colours, and the one way a button looks.
    static class Brand {
        public static readonly Color Page = Color.FromArgb(250, 247, 240);
        public static readonly Color Plate = Color.FromArgb(238, 233, 220);
        public static readonly Color Ink = Color.FromArgb(30, 28, 36);
        public static readonly Color Line = Color.FromArgb(196, 189, 172);
        public static readonly Color Muted = Color.FromArgb(128, 123, 114);
        public static readonly Color Butter = Color.FromArgb(246, 208, 96);
        public static readonly Color Pink = Color.FromArgb(232, 70, 140);
        public static readonly Color Blue = Color.FromArgb(60, 128, 240);

        // The primary button is filled with ink; the others are outlined.
        public static void Button(Button button, bool primary) {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Ink;
            button.BackColor = primary ? Ink : Page;
            button.ForeColor = primary ? Page : Ink;
        }
    }
}
