/*
 * Shares one look across secondary windows. PrepareBeforeShow must be called before the window is
 * shown: it switches to layered transparency only when the system backdrop is unavailable and
 * returns whether that worked. ApplyPalette writes the same fixed set of named, frozen brushes
 * into a scope's resources, with dark or light values. Paint runs later, with that earlier result:
 * it applies GlassEffect, then chooses the root Border's gradient opacity, corner radius and edge
 * highlight.
 */
using System.Windows;
using System.Windows.Media;

namespace RevitLiteShare.UI
{
    /// <summary>次级窗口共用的玻璃质感与配色 Token 下发。</summary>
    public static class Chrome
    {
        /// <summary>
        /// Corner radius drawn by the root Border whenever the system does not round the window for
        /// it.
        /// </summary>
        public const double Radius = 14;

        public static bool PrepareBeforeShow(Window window)
        {
            // When the system backdrop is supported, the window stays non-layered and false is
            // returned.
            if (GlassEffect.SupportsSystemBackdrop) return false;
            try
            {
                // WPF throws if this is set after the window is shown; the catch turns that into
                // false.
                window.AllowsTransparency = true;
                window.Background = Brushes.Transparent;
                return true;
            }
            catch { return false; }
        }

        public static void Paint(Window window, System.Windows.Controls.Border root, bool dark, bool layered)
        {
            var result = GlassEffect.Apply(window, dark);

            // More opacity the less the backdrop helps: blurred uses 0.94 to 0.90, layered without
            // blur 0.99 to 0.97, and anything else is fully opaque.
            if (result.Blurred)
            {
                window.Background = Brushes.Transparent;
                root.Background = Glass(dark, 0.94, 0.90);
            }
            else if (layered)
            {
                window.Background = Brushes.Transparent;
                root.Background = Glass(dark, 0.99, 0.97);
            }
            else
            {
                window.Background = Brushes.Transparent;
                root.Background = Glass(dark, 1, 1);
            }
            // The radius is 0 only when GlassEffect reports rounded corners and the window is not
            // layered; otherwise the Border draws 14-unit corners.
            root.CornerRadius = new CornerRadius(result.Rounded && !layered ? 0 : Radius);
            root.BorderThickness = new Thickness(1);
            root.BorderBrush = EdgeHighlight(dark);
        }

        public static void ApplyPalette(FrameworkElement scope, bool dark)
        {
            // Each brush is frozen after its opacity is set, so the stored resource cannot change
            // afterwards.
            void Set(string key, Color color, double opacity = 1)
            {
                var brush = new SolidColorBrush(color) { Opacity = opacity };
                brush.Freeze();
                scope.Resources[key] = brush;
            }

            if (dark)
            {
                Set("TextBrush", Color.FromRgb(230, 237, 243));
                Set("MutedBrush", Color.FromRgb(163, 177, 194));
                Set("AccentBrush", Color.FromRgb(59, 130, 246));
                Set("DangerBrush", Color.FromRgb(255, 107, 107));
                // Dark surfaces are translucent white or black layered over the glass, not solid
                // colors.
                Set("CardBrush", Colors.White, 0.06);
                Set("BorderBrush2", Colors.White, 0.12);
                Set("FieldBorderBrush", Colors.White, 0.20);
                Set("HoverBrush", Colors.White, 0.08);
                Set("FieldBrush", Colors.Black, 0.22);
                Set("TrackBrush", Colors.White, 0.14);
                Set("PopupBrush", Color.FromRgb(34, 42, 54));
            }
            else
            {
                Set("TextBrush", Color.FromRgb(27, 36, 49));
                Set("MutedBrush", Color.FromRgb(86, 99, 122));
                Set("AccentBrush", Color.FromRgb(5, 97, 226));
                Set("DangerBrush", Color.FromRgb(201, 42, 47));
                Set("CardBrush", Color.FromRgb(244, 246, 250));
                Set("BorderBrush2", Color.FromRgb(15, 23, 42), 0.09);
                Set("FieldBorderBrush", Color.FromRgb(15, 23, 42), 0.18);
                Set("HoverBrush", Color.FromRgb(15, 23, 42), 0.05);
                Set("FieldBrush", Colors.White);
                Set("TrackBrush", Color.FromRgb(15, 23, 42), 0.10);
                Set("PopupBrush", Colors.White);
            }
        }

        private static Brush Glass(bool dark, double topAlpha, double bottomAlpha)
        {
            // The angle 90 makes the gradient run from top to bottom.
            var brush = dark
                ? new LinearGradientBrush(Rgba(39, 47, 60, topAlpha), Rgba(26, 33, 45, bottomAlpha), 90)
                : new LinearGradientBrush(Rgba(255, 255, 255, topAlpha), Rgba(250, 251, 253, bottomAlpha), 90);
            brush.Freeze();
            return brush;
        }

        private static Brush EdgeHighlight(bool dark)
        {
            // A bright white top edge fades by 35% of the height, ending in a faint dark line at
            // the bottom.
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            brush.GradientStops.Add(new GradientStop(Rgba(255, 255, 255, dark ? 0.22 : 0.85), 0.0));
            brush.GradientStops.Add(new GradientStop(Rgba(255, 255, 255, dark ? 0.06 : 0.30), 0.35));
            brush.GradientStops.Add(new GradientStop(Rgba(15, 23, 42, dark ? 0.20 : 0.18), 1.0));
            brush.Freeze();
            return brush;
        }

        private static Color Rgba(byte r, byte g, byte b, double a)
        {
            // Alpha is clamped to 0..255 and rounded: 0.94 × 255 = 239.7, plus 0.5 gives 240.
            byte alpha = a <= 0 ? (byte)0 : a >= 1 ? (byte)255 : (byte)(a * 255 + 0.5);
            return Color.FromArgb(alpha, r, g, b);
        }
    }
}
