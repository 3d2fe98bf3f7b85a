/*
 * Paints an animated window backdrop that follows the current theme from ThemeManager. Light
 * themes get a static gradient, two soft glows and a dot grid. Dark themes get an embedded photo,
 * recoloured per theme and cached, that slowly zooms and pans, with twinkling stars, rising embers
 * and occasional meteors on top. A DispatcherTimer moves every particle in normalized 0..1
 * coordinates and requests a redraw; OnRender scales those coordinates to the element's current
 * size. The timer and the theme subscription run only while the element is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CosmosScanner
{
    /// <summary>
    /// Живой космический фон: встроенная nebula_bg.jpg + медленный плавный Кен-Бёрнс/параллакс,
    /// мерцающие звёзды, поднимающиеся искры и редкие метеоры.
    /// </summary>
    public class CosmicBackground : FrameworkElement
    {
        /// <summary>
        /// The only photo decoded from resources; the other three are derived from it on first use.
        /// </summary>
        private BitmapSource? _crimsonPhoto;
        private BitmapSource? _bluePhoto;
        private BitmapSource? _blackPhoto;
        private BitmapSource? _greenPhoto;

        private readonly List<Star> _stars;
        private readonly List<Ember> _embers;
        private readonly List<Meteor> _meteors;
        private readonly DispatcherTimer _timer;
        private readonly Random _rng;
        /// <summary>
        /// Animation clock, advanced by 0.032 per timer tick; every sine-based motion and twinkle
        /// reads it.
        /// </summary>
        private double _tick;
        /// <summary>
        /// When false, the timer stays stopped, and OnRender draws the stars frozen and leaves out
        /// embers and meteors.
        /// </summary>
        private bool _animationsEnabled = true;

        public CosmicBackground()
        {
            _stars = new List<Star>();
            _embers = new List<Ember>();
            _meteors = new List<Meteor>();
            // A fixed seed gives the same star and ember layout on every launch.
            _rng = new Random(2026);

            // Purely decorative, so mouse input passes through to controls underneath.
            IsHitTestVisible = false;
            LoadEmbeddedNebulaPhoto();
            InitScene();

            // About 30 ticks per second at render priority.
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Interval = TimeSpan.FromMilliseconds(33);
            _timer.Tick += OnTick;

            // ThemeChanged is a static event. Unloaded removes the handler so the event does not
            // keep this element alive, and it stops the timer along with it.
            Loaded += (_, _) => { ThemeManager.ThemeChanged += InvalidateVisual; InvalidateVisual(); if (_animationsEnabled) _timer.Start(); };
            Unloaded += (_, _) => { ThemeManager.ThemeChanged -= InvalidateVisual; _timer.Stop(); };
        }

        /// <summary>
        /// Can be called before or after loading. The redraw applies the change at once, even while
        /// the timer is stopped.
        /// </summary>
        public void SetAnimationEnabled(bool enabled)
        {
            _animationsEnabled = enabled;
            if (enabled) _timer.Start(); else _timer.Stop();
            InvalidateVisual();
        }

        /// <summary>
        /// Tries the exact resource name first, then any manifest name ending in it, ignoring case.
        /// If nothing is found or decoding fails, _crimsonPhoto stays null and dark themes draw no
        /// photo.
        /// </summary>
        private void LoadEmbeddedNebulaPhoto()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? s = asm.GetManifestResourceStream("nebula_bg.jpg");
                if (s == null)
                {
                    string[] names = asm.GetManifestResourceNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (names[i].EndsWith("nebula_bg.jpg", StringComparison.OrdinalIgnoreCase))
                        {
                            s = asm.GetManifestResourceStream(names[i]);
                            break;
                        }
                    }
                }
                if (s != null)
                {
                    using (s)
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // disposed right after; Freeze makes the bitmap immutable.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = s;
                        bi.EndInit();
                        bi.Freeze();
                        _crimsonPhoto = bi;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each theme's recolour is computed once and cached in its field. Unknown kinds, or a
        /// missing source photo, return null.
        /// </summary>
        private BitmapSource? GetPhotoForTheme(AppThemeKind kind)
        {
            if (_crimsonPhoto == null) return null;
            if (kind == AppThemeKind.Crimson) return _crimsonPhoto;
            if (kind == AppThemeKind.Blue)
            {
                if (_bluePhoto == null) _bluePhoto = RecolorPhoto(_crimsonPhoto, 1);
                return _bluePhoto;
            }
            if (kind == AppThemeKind.Black)
            {
                if (_blackPhoto == null) _blackPhoto = RecolorPhoto(_crimsonPhoto, 2);
                return _blackPhoto;
            }
            if (kind == AppThemeKind.Green)
            {
                if (_greenPhoto == null) _greenPhoto = RecolorPhoto(_crimsonPhoto, 3);
                return _greenPhoto;
            }
            return null;
        }

        /// <summary>
        /// Converts to Bgra32, so each pixel is the bytes B, G, R, A with a stride of 4*width. Only
        /// the three colour bytes are rewritten and alpha is kept. If anything throws, the original
        /// photo is returned.
        /// </summary>
        private static BitmapSource RecolorPhoto(BitmapSource src, int mode)
        {
            try
            {
                var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                int w = conv.PixelWidth, h = conv.PixelHeight;
                int stride = w * 4;
                byte[] buf = new byte[h * stride];
                conv.CopyPixels(buf, stride, 0);
                for (int i = 0; i < buf.Length; i += 4)
                {
                    byte b = buf[i], g = buf[i + 1], r = buf[i + 2];
                    // Mode 1 swaps red toward blue: r=200, g=40, b=30 becomes B=200, G=34+56=90,
                    // R=16.
                    if (mode == 1)
                    {
                        buf[i] = r; buf[i + 1] = (byte)Math.Min(255, (int)(g * 0.85 + r * 0.28)); buf[i + 2] = (byte)Math.Min(255, (int)(b * 0.55));
                    }
                    else if (mode == 2)
                    {
                        // Mode 2 takes a weighted grey, brightens it with a 0.72 power curve and
                        // tints it slightly blue. The same pixel gives grey 0.366, then v≈114, so
                        // B=127, G=119, R=113.
                        double gray = (r * 0.34 + g * 0.55 + b * 0.11) / 255.0;
                        double v = Math.Pow(gray, 0.72) * 235.0;
                        buf[i]     = (byte)Math.Min(255, v + 14);
                        buf[i + 1] = (byte)Math.Min(255, v + 6);
                        buf[i + 2] = (byte)Math.Min(255, v);
                    }
                    else
                    {
                        // Mode 3 moves red into green: the same pixel becomes B=83, G=198, R=18.
                        buf[i] = (byte)Math.Min(255, (int)(b * 0.65 + r * 0.32));
                        buf[i + 1] = (byte)Math.Min(255, (int)(r * 0.96 + g * 0.15));
                        buf[i + 2] = (byte)Math.Min(255, (int)(g * 0.45));
                    }
                }
                var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                wb.WritePixels(new Int32Rect(0, 0, w, h), buf, stride, 0);
                wb.Freeze();
                return wb;
            }
            catch { return src; }
        }
        private void InitScene()
        {
            for (int i = 0; i < 160; i++)
            {
                // Raising a uniform roll to the power 2.8 skews sizes toward small. A roll of 0.5
                // gives 0.144 and a radius of 0.88, while radii run from 0.55 to 2.85.
                double sizeRoll = Math.Pow(_rng.NextDouble(), 2.8);
                double r = 0.55 + sizeRoll * 2.3;
                _stars.Add(new Star
                {
                    XNorm = _rng.NextDouble(),
                    YNorm = _rng.NextDouble(),
                    Radius = r,
                    BaseAlpha = 0.35 + _rng.NextDouble() * 0.65,
                    Phase = _rng.NextDouble() * Math.PI * 2,
                    TwinkleSpeed = 0.06 + _rng.NextDouble() * 0.14,
                    DriftX = (_rng.NextDouble() - 0.5) * 0.00014,
                    DriftY = (_rng.NextDouble() - 0.5) * 0.00010,
                    HasCrossSpike = r > 2.15 && _rng.NextDouble() < 0.5,
                    TintGroup = i % 3
                });
            }

            for (int i = 0; i < 36; i++)
            {
                _embers.Add(new Ember
                {
                    XNorm = _rng.NextDouble(),
                    YNorm = _rng.NextDouble(),
                    SpeedY = 0.00045 + _rng.NextDouble() * 0.00095,
                    WobblePhase = _rng.NextDouble() * Math.PI * 2,
                    Size = 1.1 + _rng.NextDouble() * 2.2,
                    Alpha = 0.25 + _rng.NextDouble() * 0.5
                });
            }
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // The star and ember loops run every tick; only meteor spawning is random.
            _tick += 0.032;

            for (int i = 0; i < _stars.Count; i++)
            {
                Star s = _stars[i];
                s.XNorm += s.DriftX;
                s.YNorm += s.DriftY;
                // Positions wrap to the opposite edge, so the star field never empties.
                if (s.XNorm < 0) s.XNorm += 1;
                if (s.XNorm > 1) s.XNorm -= 1;
                if (s.YNorm < 0) s.YNorm += 1;
                if (s.YNorm > 1) s.YNorm -= 1;
            }

            for (int i = 0; i < _embers.Count; i++)
            {
                Ember em = _embers[i];
                // Embers rise because Y decreases, and sway sideways on a sine wave.
                em.YNorm -= em.SpeedY;
                em.XNorm += Math.Sin(_tick * 1.4 + em.WobblePhase) * 0.00024;
                // Once an ember passes just above the top it reappears just below the bottom at a
                // random X, so the count stays at 36.
                if (em.YNorm < -0.02)
                {
                    em.YNorm = 1.02;
                    em.XNorm = _rng.NextDouble();
                }
            }

            // At most two meteors at once, each spawning with a 2.2% chance per tick, always
            // heading left and down.
            if (_meteors.Count < 2 && _rng.NextDouble() < 0.022)
            {
                _meteors.Add(new Meteor
                {
                    X = 0.25 + _rng.NextDouble() * 0.72,
                    Y = 0.03 + _rng.NextDouble() * 0.38,
                    Dx = -0.015 - _rng.NextDouble() * 0.014,
                    Dy = 0.008 + _rng.NextDouble() * 0.008,
                    Life = 1.0
                });
            }

            // Iterates backward so RemoveAt does not skip the next meteor. Life falls by 0.038 per
            // tick, so a meteor lasts 27 ticks, about 0.9 s.
            for (int i = _meteors.Count - 1; i >= 0; i--)
            {
                Meteor m = _meteors[i];
                m.X += m.Dx;
                m.Y += m.Dy;
                m.Life -= 0.038;
                if (m.Life <= 0) _meteors.RemoveAt(i);
            }

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Skipped before layout gives a size, since the size sets every coordinate.
            if (w <= 0 || h <= 0) return;

            AppThemePalette t = ThemeManager.Current;

            // Базовый фон окна всегда из текущей темы, чтобы под полупрозрачными слоями не просвечивала белая подложка
            dc.DrawRectangle(new SolidColorBrush(t.WindowBg), null, new Rect(0, 0, w, h));

            // Light themes draw only this static layer and return, so no photo or particles appear
            // and the timer's redraws change nothing.
            if (t.IsLight)
            {
                var flat = new LinearGradientBrush(
                    Color.FromRgb(245, 247, 252), Color.FromRgb(230, 236, 246),
                    new Point(0, 0), new Point(1, 1));
                dc.DrawRectangle(flat, null, new Rect(0, 0, w, h));

                var accentGlow = new RadialGradientBrush(
                    Color.FromArgb(42, 244, 63, 94),
                    Color.FromArgb(0, 244, 63, 94));
                dc.DrawEllipse(accentGlow, null, new Point(w * 0.85, h * 0.15), w * 0.42, h * 0.42);

                var cool = new RadialGradientBrush(
                    Color.FromArgb(45, 59, 130, 246),
                    Color.FromArgb(0, 59, 130, 246));
                dc.DrawEllipse(cool, null, new Point(w * 0.14, h * 0.85), w * 0.44, h * 0.44);

                var dot = new SolidColorBrush(Color.FromArgb(32, 100, 116, 139));
                // A faint dot every 36 px, starting 28 px in from the top-left.
                for (double x = 28; x < w; x += 36)
                {
                    for (double y = 28; y < h; y += 36)
                        dc.DrawEllipse(dot, null, new Point(x, y), 1, 1);
                }
                return;
            }

            BitmapSource? photo = GetPhotoForTheme(t.Kind);
            if (photo != null && photo.PixelWidth > 0 && photo.PixelHeight > 0)
            {
                double pw = photo.PixelWidth, ph = photo.PixelHeight;
                double breathe = 1.05 + 0.025 * Math.Sin(_tick * 0.22);
                // Cover-style scaling: the larger ratio fills both dimensions, and breathe varies
                // it between 1.025 and 1.075.
                double scale = Math.Max(w / pw, h / ph) * breathe;
                double drawW = pw * scale, drawH = ph * scale;
                // The pan reaches at most 45% of the overflow, less than the 50% half-overflow, so
                // no edge ever shows. For a 1000×600 window and a 2000×1000 photo at breathe 1.05,
                // the image is drawn at 1260×630 and X shifts by at most 117 px of the 130 px
                // margin.
                double driftX = Math.Sin(_tick * 0.16) * (drawW - w) * 0.45;
                double driftY = Math.Cos(_tick * 0.13) * (drawH - h) * 0.45;
                dc.DrawImage(photo, new Rect((w - drawW) * 0.5 + driftX, (h - drawH) * 0.5 + driftY, drawW, drawH));

                var vignette = new RadialGradientBrush();
                vignette.GradientStops.Add(new GradientStop(t.VignetteCenter, 0));
                vignette.GradientStops.Add(new GradientStop(t.VignetteEdge, 1));
                dc.DrawRectangle(vignette, null, new Rect(0, 0, w, h));
            }

            for (int i = 0; i < _stars.Count; i++)
            {
                Star s = _stars[i];
                // Twinkle ranges from -0.1 to 1.0; a negative product is raised to 15, so stars
                // dim but never fully disappear.
                double twinkle = 0.45 + 0.55 * Math.Sin(_tick * s.TwinkleSpeed * 18 + s.Phase);
                byte a = (byte)Math.Max(15, Math.Min(255, (int)(s.BaseAlpha * twinkle * 255.0)));
                // Groups 0 and 1 use the theme tints; group 2 stays a fixed near-white.
                Color tint = s.TintGroup == 0 ? t.StarTint1 : (s.TintGroup == 1 ? t.StarTint2 : Color.FromRgb(255, 245, 250));
                var sb = new SolidColorBrush(Color.FromArgb(a, tint.R, tint.G, tint.B));
                var pt = new Point(s.XNorm * w, s.YNorm * h);
                // Only stars wider than 1.7 get a halo, at 3.2 times their radius and a third of
                // their alpha.
                if (s.Radius > 1.7)
                {
                    var halo = new SolidColorBrush(Color.FromArgb((byte)(a / 3), tint.R, tint.G, tint.B));
                    dc.DrawEllipse(halo, null, pt, s.Radius * 3.2, s.Radius * 3.2);
                }
                dc.DrawEllipse(sb, null, pt, s.Radius, s.Radius);
                if (s.HasCrossSpike)
                {
                    // Spikes lengthen as the star brightens: from 4.2 to 6.4 radii at full
                    // twinkle.
                    double extend = s.Radius * (4.2 + twinkle * 2.2);
                    var ssb = new SolidColorBrush(Color.FromArgb((byte)(a * 0.75), 255, 235, 242));
                    var spike = new Pen(ssb, 0.85);
                    dc.DrawLine(spike, new Point(pt.X - extend, pt.Y), new Point(pt.X + extend, pt.Y));
                    dc.DrawLine(spike, new Point(pt.X, pt.Y - extend), new Point(pt.X, pt.Y + extend));
                }
            }

            // With animation off, stars are still drawn at their last positions, but embers and
            // meteors are left out entirely.
            if (!_animationsEnabled) return;

            for (int i = 0; i < _embers.Count; i++)
            {
                Ember em = _embers[i];
                double flicker = em.Alpha * (0.55 + 0.45 * Math.Sin(_tick * 2.4 + em.WobblePhase));
                byte a = (byte)Math.Max(10, Math.Min(255, (int)(flicker * 255.0)));
                var brush = new SolidColorBrush(Color.FromArgb(a, t.EmberColor.R, t.EmberColor.G, t.EmberColor.B));
                dc.DrawEllipse(brush, null, new Point(em.XNorm * w, em.YNorm * h), em.Size, em.Size);
            }

            for (int i = 0; i < _meteors.Count; i++)
            {
                Meteor m = _meteors[i];
                var head = new Point(m.X * w, m.Y * h);
                // The tail sits six steps back along the velocity. The absolute-mode gradient runs
                // from a bright head to a transparent accent colour at the tail.
                var tail = new Point((m.X - m.Dx * 6) * w, (m.Y - m.Dy * 6) * h);
                // Alpha falls from 245 toward 0 as Life decreases.
                byte a = (byte)Math.Max(0, Math.Min(255, (int)(m.Life * 245.0)));
                var trail = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = head,
                    EndPoint = tail
                };
                trail.GradientStops.Add(new GradientStop(Color.FromArgb(a, 255, 230, 240), 0));
                trail.GradientStops.Add(new GradientStop(Color.FromArgb(0, t.Accent.R, t.Accent.G, t.Accent.B), 1));
                dc.DrawLine(new Pen(trail, 2.3), head, tail);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a, 255, 250, 252)), null, head, 2.1, 2.1);
            }
        }

        /// <summary>
        /// Position in normalized units; drift per tick is tiny, so a star takes thousands of ticks
        /// to cross the screen.
        /// </summary>
        private class Star
        {
            public double XNorm;
            public double YNorm;
            public double Radius;
            public double BaseAlpha;
            public double Phase;
            public double TwinkleSpeed;
            public double DriftX;
            public double DriftY;
            public bool HasCrossSpike;
            public int TintGroup;
        }

        /// <summary>
        /// Rises by SpeedY each tick; WobblePhase offsets both the sway and the flicker.
        /// </summary>
        private class Ember
        {
            public double XNorm;
            public double YNorm;
            public double SpeedY;
            public double WobblePhase;
            public double Size;
            public double Alpha;
        }

        /// <summary>
        /// X, Y, Dx and Dy are in normalized units per tick; Life runs from 1 to 0 and drives the
        /// fade.
        /// </summary>
        private class Meteor
        {
            public double X;
            public double Y;
            public double Dx;
            public double Dy;
            public double Life;
        }
    }
}
