/*
 * Holds the application's shared dark palette and a few stateless drawing helpers: font factories,
 * a rounded-rectangle path builder and a linear color blend. The fonts and paths returned are new
 * objects on every call, and the caller owns and should dispose them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DiskSpeedTest
{
    internal static class Theme
    {
        public static readonly Color Background = Color.FromArgb(10, 15, 22);
        public static readonly Color BackgroundAlt = Color.FromArgb(12, 18, 27);
        public static readonly Color Surface = Color.FromArgb(18, 26, 36);
        public static readonly Color SurfaceRaised = Color.FromArgb(23, 34, 47);
        public static readonly Color SurfaceHover = Color.FromArgb(28, 41, 56);
        public static readonly Color GraphBackground = Color.FromArgb(8, 13, 20);
        public static readonly Color Border = Color.FromArgb(32, 46, 62);
        public static readonly Color BorderSoft = Color.FromArgb(25, 37, 51);
        public static readonly Color Text = Color.FromArgb(232, 240, 250);
        public static readonly Color TextSecondary = Color.FromArgb(159, 176, 198);
        public static readonly Color TextMuted = Color.FromArgb(104, 123, 145);
        public static readonly Color TextDisabled = Color.FromArgb(76, 94, 114);
        public static readonly Color Accent = Color.FromArgb(53, 224, 140);
        public static readonly Color AccentHover = Color.FromArgb(79, 238, 162);
        public static readonly Color AccentPressed = Color.FromArgb(37, 190, 115);
        public static readonly Color AccentDim = Color.FromArgb(24, 74, 54);
        public static readonly Color AccentText = Color.FromArgb(5, 24, 15);
        public static readonly Color Blue = Color.FromArgb(86, 168, 255);
        public static readonly Color Orange = Color.FromArgb(255, 180, 84);
        public static readonly Color Purple = Color.FromArgb(179, 136, 255);
        public static readonly Color Pink = Color.FromArgb(255, 122, 182);
        public static readonly Color Danger = Color.FromArgb(255, 107, 107);
        public static readonly Color Grid = Color.FromArgb(24, 37, 52);
        public static readonly Color GridStrong = Color.FromArgb(35, 51, 70);

        /// <summary>
        /// Creates a new Font sized in points on every call; nothing is cached, so each caller must
        /// dispose what it gets.
        /// </summary>
        public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Bold is the default style here, unlike UiFont, so numeric readouts come out bold unless
        /// a style is passed.
        /// </summary>
        public static Font NumberFont(float size, FontStyle style = FontStyle.Bold)
        {
            return new Font("Segoe UI", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Joins four quarter arcs clockwise, starting at the top-left corner at 180 degrees; the
        /// path fills in the straight edges between them. A non-positive width or height yields an
        /// empty path rather than an error.
        /// </summary>
        public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            if (bounds.Width <= 0 || bounds.Height <= 0) return path;
            // Clamps the radius to at most half the shorter side so opposite arcs cannot overlap;
            // for a 100 by 40 box a radius of 30 becomes 20, giving fully round ends.
            radius = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
            // Radii this small would give degenerate arcs, so a plain rectangle is used instead.
            if (radius <= 0.1f)
            {
                path.AddRectangle(bounds);
                return path;
            }
            var diameter = radius * 2;
            var arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.X;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Interpolates each ARGB channel linearly, with amount clamped to 0..1 so results stay in
        /// byte range. The int cast truncates: blending 0 and 255 at 0.5 gives 127.
        /// </summary>
        public static Color Blend(Color first, Color second, float amount)
        {
            amount = MathCompat.Clamp(amount, 0f, 1f);
            return Color.FromArgb(
                (int)(first.A + (second.A - first.A) * amount),
                (int)(first.R + (second.R - first.R) * amount),
                (int)(first.G + (second.G - first.G) * amount),
                (int)(first.B + (second.B - first.B) * amount));
        }
    }
}
