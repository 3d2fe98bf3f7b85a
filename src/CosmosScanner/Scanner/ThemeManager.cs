/*
 * Builds a colour palette for each theme kind from an accent colour, a near-black background and
 * an eight-colour ring, and holds the active palette in Current. SetTheme swaps Current, reapplies
 * the tooltip style once an Application has been stored, then raises ThemeChanged so listeners can
 * redraw. Current starts as the Crimson palette, so it can be read before any theme is chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CosmosScanner
{
    public enum AppThemeKind
    {
        Crimson,
        Black,
        Blue,
        Green
    }

    /// <summary>
    /// Цвета одной темы оформления.
    /// </summary>
    public class AppThemePalette
    {
        public AppThemeKind Kind { get; set; }
        public bool IsLight { get; set; }
        public Color WindowBg { get; set; }
        public Color TitleTop { get; set; }
        public Color TitleBot { get; set; }
        public Color ToolbarBg { get; set; }
        public Color VizBg { get; set; }
        public Color PanelBg { get; set; }
        public Color CardBgTop { get; set; }
        public Color CardBgBot { get; set; }
        public Color CardSelectedTop { get; set; }
        public Color CardSelectedBot { get; set; }
        public Color OtherCardBg { get; set; }
        public Color BorderSubtle { get; set; }
        public Color BorderAccent { get; set; }
        public Color Accent { get; set; }
        public Color AccentBright { get; set; }
        public Color AccentDark { get; set; }
        public Color TextPrimary { get; set; }
        public Color TextSecondary { get; set; }
        public Color VignetteCenter { get; set; }
        public Color VignetteEdge { get; set; }
        public Color StarTint1 { get; set; }
        public Color StarTint2 { get; set; }
        public Color EmberColor { get; set; }
        public Color[] SunburstPalette { get; set; }
    }

    /// <summary>
    /// Текущая тема, её смена и общие стили приложения (подсказки).
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// This stays null until ApplyGlobalStyles runs; before then SetTheme only replaces Current
        /// and raises the event.
        /// </summary>
        private static Application _app;

        public static AppThemePalette Current { get; private set; } = CreatePalette(AppThemeKind.Crimson);

        public static event Action ThemeChanged;

        public static void SetTheme(AppThemeKind kind)
        {
            Current = CreatePalette(kind);
            // Styles are refreshed before the event fires, so handlers already see the new tooltip
            // resource.
            if (_app != null) ApplyGlobalStyles(_app);
            if (ThemeChanged != null) ThemeChanged();
        }

        public static void ApplyGlobalStyles(Application app)
        {
            _app = app;
            AppThemePalette p = Current;

            // A new Style is built on every call and stored under the ToolTip type key, which
            // makes it the implicit style for all tooltips and replaces the previous theme's
            // style.
            Style tip = new Style(typeof(ToolTip));
            // Only the RGB of CardBgTop is used, and FromRgb sets alpha to 255, so the tooltip is
            // opaque even though CardBgTop itself has alpha 235.
            tip.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B))));
            tip.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(p.TextPrimary)));
            tip.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(p.BorderAccent)));
            tip.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            app.Resources[typeof(ToolTip)] = tip;
        }

        private static AppThemePalette CreatePalette(AppThemeKind kind)
        {
            // The default branch covers Crimson and any undefined enum value, and always tags the
            // palette as Crimson.
            switch (kind)
            {
                case AppThemeKind.Black:
                    return Build(kind, Color.FromRgb(148, 163, 184), Color.FromRgb(6, 7, 9), new[]
                    {
                        Color.FromRgb(148, 163, 184), Color.FromRgb(100, 116, 139), Color.FromRgb(203, 213, 225), Color.FromRgb(120, 130, 150),
                        Color.FromRgb(71, 85, 105), Color.FromRgb(180, 190, 205), Color.FromRgb(90, 100, 120), Color.FromRgb(160, 170, 190)
                    });
                case AppThemeKind.Blue:
                    return Build(kind, Color.FromRgb(45, 175, 255), Color.FromRgb(4, 8, 16), new[]
                    {
                        Color.FromRgb(45, 175, 255), Color.FromRgb(80, 110, 255), Color.FromRgb(0, 210, 230), Color.FromRgb(130, 90, 255),
                        Color.FromRgb(60, 140, 220), Color.FromRgb(110, 200, 255), Color.FromRgb(30, 120, 200), Color.FromRgb(150, 170, 255)
                    });
                case AppThemeKind.Green:
                    return Build(kind, Color.FromRgb(16, 205, 138), Color.FromRgb(4, 12, 9), new[]
                    {
                        Color.FromRgb(16, 205, 138), Color.FromRgb(60, 180, 80), Color.FromRgb(0, 170, 170), Color.FromRgb(140, 220, 90),
                        Color.FromRgb(20, 150, 110), Color.FromRgb(90, 230, 170), Color.FromRgb(40, 190, 200), Color.FromRgb(180, 230, 120)
                    });
                default:
                    return Build(AppThemeKind.Crimson, Color.FromRgb(255, 42, 82), Color.FromRgb(12, 5, 8), new[]
                    {
                        Color.FromRgb(255, 42, 82), Color.FromRgb(255, 110, 64), Color.FromRgb(214, 40, 150), Color.FromRgb(255, 170, 60),
                        Color.FromRgb(170, 40, 200), Color.FromRgb(255, 80, 120), Color.FromRgb(230, 60, 60), Color.FromRgb(250, 130, 160)
                    });
            }
        }

        // Тёмная тема из акцента и почти чёрного фона: полупрозрачные слои пропускают космический фон
        private static AppThemePalette Build(AppThemeKind kind, Color accent, Color dark, Color[] ring)
        {
            // Every derived colour is a blend of the dark background toward the accent, or of the
            // accent toward white or black, and some results are then given partial alpha. For
            // example, Crimson TitleTop = Mix((12,5,8), (255,42,82), 0.10) gives R 12+24.3 → 36, G
            // 5+3.7 → 8 and B 8+7.4 → 15, so the result is (36,8,15). The ring array is stored as
            // it is as SunburstPalette.
            return new AppThemePalette
            {
                Kind = kind,
                IsLight = false,
                WindowBg = dark,
                TitleTop = Mix(dark, accent, 0.10),
                TitleBot = Mix(dark, accent, 0.04),
                ToolbarBg = WithAlpha(Mix(dark, accent, 0.06), 215),
                VizBg = WithAlpha(dark, 90),
                PanelBg = WithAlpha(Mix(dark, accent, 0.05), 205),
                CardBgTop = WithAlpha(Mix(dark, accent, 0.14), 235),
                CardBgBot = WithAlpha(Mix(dark, accent, 0.07), 235),
                CardSelectedTop = Mix(dark, accent, 0.42),
                CardSelectedBot = Mix(dark, accent, 0.22),
                OtherCardBg = WithAlpha(Color.FromRgb(28, 27, 32), 220),
                BorderSubtle = WithAlpha(accent, 70),
                BorderAccent = Mix(accent, Colors.White, 0.25),
                Accent = accent,
                AccentBright = Mix(accent, Colors.White, 0.35),
                AccentDark = Mix(accent, Colors.Black, 0.45),
                TextPrimary = Mix(Color.FromRgb(242, 240, 245), accent, 0.06),
                TextSecondary = Mix(Color.FromRgb(150, 148, 158), accent, 0.15),
                VignetteCenter = WithAlpha(dark, 40),
                VignetteEdge = WithAlpha(dark, 235),
                StarTint1 = Mix(accent, Colors.White, 0.5),
                StarTint2 = Mix(accent, Colors.White, 0.8),
                EmberColor = Mix(accent, Colors.White, 0.2),
                SunburstPalette = ring
            };
        }

        /// <summary>
        /// Linear blend for each channel: t = 0 returns a and t = 1 returns b. The alpha of both
        /// inputs is ignored and the result is always opaque.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            // The byte cast truncates, which is why 36.3 becomes 36. Every t passed in Build lies
            // between 0 and 1, so each channel stays in the 0–255 range.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Keeps the RGB of c and replaces only its alpha, for example making a layer partly
        /// see-through such as VizBg at alpha 90.
        /// </summary>
        private static Color WithAlpha(Color c, byte alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }
    }
}
