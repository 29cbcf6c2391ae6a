/*
 * Draws a scaled preview of a captured bar image with zone ticks, a cursor line and a lead marker,
 * plus a BID indicator in a right-hand column. Show copies a snapshot's pixels into a reused
 * bitmap, stores the bar, lead position and button score, then invalidates so OnPaint renders from
 * that stored state. A null snapshot clears the image and bar, while a snapshot without usable
 * pixels keeps the previous image and bar but still updates the button score.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TimingClicker
{
    internal sealed class PreviewBox : Control
    {
        /// <summary>
        /// Reused across frames and only reallocated when the snapshot size changes.
        /// </summary>
        private Bitmap image;
        private BarInfo bar;
        /// <summary>
        /// -1 means no lead marker, and OnPaint draws it only when it lies between 0 and the bar
        /// width.
        /// </summary>
        private double leadX = -1;
        /// <summary>
        /// A negative value means no score and shows "BID -".
        /// </summary>
        private double buttonScore = -1;

        public PreviewBox()
        {
            // Double buffering with painting only in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the whole control on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Priralor.Brand.Plate;
        }

        public void Show(Snapshot shot, Settings settings)
        {
            if (shot != null && shot.Pixels != null && shot.Width > 0)
            {
                if (image == null || image.Width != shot.Width || image.Height != shot.Height)
                {
                    if (image != null) image.Dispose();
                    image = new Bitmap(shot.Width, shot.Height, PixelFormat.Format32bppRgb);
                }
                var data = image.LockBits(new Rectangle(0, 0, shot.Width, shot.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int y = 0; y < shot.Height; y++)
                    {
                        // Source rows are packed at Width elements each, but destination rows
                        // start Stride bytes apart, so rows are copied one at a time.
                        Marshal.Copy(shot.Pixels, y * shot.Width, data.Scan0 + y * data.Stride, shot.Width);
                    }
                }
                finally
                {
                    // Unlocking in finally keeps the bitmap usable even if a copy throws.
                    image.UnlockBits(data);
                }
                bar = shot.Bar;
                leadX = shot.LeadX;
            }
            else if (shot == null)
            {
                bar = null;
                if (image != null) { image.Dispose(); image = null; }
            }
            buttonScore = shot == null ? -1 : shot.ButtonScore;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Priralor.Brand.Plate);
            using (var border = new Pen(Priralor.Brand.Line))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            // The bar takes the canvas; the BID readout lives in a narrow column on the right.
            int reserve = 70;
            // Leaves a 4 px margin, the readout column and room below for ticks; a 400 px wide
            // control gives a 318 px canvas.
            var canvas = new Rectangle(4, 4, Width - reserve - 12, Height - 18);
            if (image == null || bar == null)
            {
                TextRenderer.DrawText(g, "The bar shows here after picking or while running.", Font, canvas,
                    Priralor.Brand.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(image, canvas);
                // Maps bar x to canvas x, and Math.Max avoids division by zero; a 200 px bar on a
                // 318 px canvas gives 1.59, and each zone's end is inclusive with ticks at least 2
                // px wide.
                float scale = (float)canvas.Width / Math.Max(1, bar.Width);
                // Zone ticks below the bar in butter.
                using (var z = new SolidBrush(Priralor.Brand.Butter))
                    foreach (var zone in bar.Zones)
                        g.FillRectangle(z, canvas.X + zone[0] * scale, canvas.Bottom + 3, Math.Max(2, (zone[1] - zone[0] + 1) * scale), 8);
                // The cursor line runs from just above the canvas down past the zone ticks.
                if (bar.CursorX >= 0)
                    using (var pen = new Pen(Priralor.Brand.Pink, 3f))
                        g.DrawLine(pen, canvas.X + (float)bar.CursorX * scale, canvas.Y - 2, canvas.X + (float)bar.CursorX * scale, canvas.Bottom + 12);
                if (leadX >= 0 && leadX <= bar.Width)
                    using (var pen = new Pen(Priralor.Brand.Blue, 2f) { DashStyle = DashStyle.Dot })
                        g.DrawLine(pen, canvas.X + (float)leadX * scale, canvas.Y, canvas.X + (float)leadX * scale, canvas.Bottom + 12);
            }

            // BID readout sits in the right column.
            var box = new Rectangle(Width - reserve - 4, 6, reserve - 4, Height - 12);
            // The indicator counts as lit once the score reaches the Vision.LitScore threshold.
            bool bidOn = buttonScore >= Vision.LitScore;
            // Both a missing score and an unlit one use the page colour, so only a lit button
            // turns pink.
            using (var b = new SolidBrush(buttonScore < 0 ? Priralor.Brand.Page : bidOn ? Priralor.Brand.Pink : Priralor.Brand.Page))
                g.FillRectangle(b, box);
            using (var pen = new Pen(Priralor.Brand.Ink)) g.DrawRectangle(pen, box);
            TextRenderer.DrawText(g, buttonScore < 0 ? "BID\n-" : bidOn ? "BID\nlit" : "BID\noff", Font, box, Priralor.Brand.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            // Only managed disposal frees the cached bitmap.
            if (disposing && image != null) { image.Dispose(); image = null; }
            base.Dispose(disposing);
        }
    }
}
