/*
 * Draws a file-size tree as a sunburst: up to four rings of arc slices around a central core,
 * beneath a rotating radar scale. RebuildSlices turns the current root and the element size into a
 * cached list of slice records (angles, radii, color, frozen geometry). That list is rebuilt on
 * SetRoot, on resize and on theme change, and OnRender only reads it together with the radar angle
 * that a timer advances. The mouse handlers hit-test the same cached geometries to drive hover
 * highlight, tooltip and cursor, and to raise selection, drill-down or go-up events, with the core
 * disk acting as the go-up target. The timer runs only while the control is loaded and animations
 * are enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;

namespace CosmosScanner
{
    /// <summary>
    /// Интерактивная круговая диаграмма размещения файлов (Sunburst).
    /// Рисуется с помощью DrawingContext, что обеспечивает плавность радарной анимации.
    /// </summary>
    public class SunburstControl : FrameworkElement
    {
        /// <summary>
        /// Node whose children form the innermost ring; while it is null no slices are built and
        /// nothing is rendered.
        /// </summary>
        private DiskNode _currentRoot;
        /// <summary>
        /// Filled in the depth-first order of AddRingChildren, which is also the paint order;
        /// OnMouseMove walks it in reverse.
        /// </summary>
        private readonly List<SliceInfo> _slices = new List<SliceInfo>();
        /// <summary>
        /// Reference to one entry of _slices. It is cleared on SetRoot and when the mouse leaves.
        /// </summary>
        private SliceInfo _hoveredSlice;

        /// <summary>
        /// Center and core radius are assigned only by a RebuildSlices call that passes its size
        /// check, and rendering and hit-testing reuse them afterwards.
        /// </summary>
        private Point _center;
        private double _coreRadius;

        // Управление анимацией
        private double _radarAngle = 0;
        /// <summary>
        /// Gates both starting the timer on Loaded and advancing the angle on each tick.
        /// </summary>
        private bool _animationsEnabled = true;
        private readonly DispatcherTimer _animTimer;

        /// <summary>
        /// One tooltip instance is reused, and its content is replaced whenever the hovered slice
        /// changes.
        /// </summary>
        private readonly ToolTip _tooltip;

        /// <summary>
        /// Raised for every click on a slice, before NodeDrillDown.
        /// </summary>
        public event Action<DiskNode> NodeSelected;
        /// <summary>
        /// Raised after NodeSelected, only when the clicked node has children.
        /// </summary>
        public event Action<DiskNode> NodeDrillDown;
        /// <summary>
        /// Raised for any click inside the core radius, whether or not the current root has a
        /// parent.
        /// </summary>
        public event Action GoUpRequested;

        public SunburstControl()
        {
            _tooltip = new ToolTip();
            ToolTipService.SetToolTip(this, _tooltip);

            MouseMove += OnMouseMove;
            // Dropping the hover state here stops the last slice from staying highlighted after
            // the pointer is gone.
            MouseLeave += (s, e) =>
            {
                _hoveredSlice = null;
                _tooltip.IsOpen = false;
                InvalidateVisual();
            };
            MouseLeftButtonDown += OnMouseLeftDown;

            _animTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(40) // Плавное 25 FPS вращение радара
            };
            // At 0.45° per 40 ms tick the radar turns 11.25° per second, one full turn in 32
            // seconds; the modulo keeps the angle in [0, 360).
            _animTimer.Tick += (s, e) =>
            {
                if (_animationsEnabled && Visibility == Visibility.Visible)
                {
                    _radarAngle = (_radarAngle + 0.45) % 360;
                    InvalidateVisual();
                }
            };

            // Subscribing on Loaded and unsubscribing on Unloaded keeps the static theme event
            // from holding the control after it leaves the tree. The immediate call picks up any
            // theme change made while the control was unloaded.
            Loaded += (s, e) =>
            {
                ThemeManager.ThemeChanged += OnThemeChanged;
                OnThemeChanged();
                if (_animationsEnabled)
                    _animTimer.Start();
            };
            Unloaded += (s, e) =>
            {
                ThemeManager.ThemeChanged -= OnThemeChanged;
                _animTimer.Stop();
            };
        }

        /// <summary>
        /// Slice fill colors are baked in at rebuild time from the theme palette, so a theme change
        /// needs a rebuild and not just a redraw.
        /// </summary>
        private void OnThemeChanged()
        {
            RebuildSlices();
            InvalidateVisual();
        }

        /// <summary>
        /// Stopping the timer freezes the radar at its current angle rather than resetting it.
        /// </summary>
        public void SetAnimationEnabled(bool enabled)
        {
            _animationsEnabled = enabled;
            if (enabled)
                _animTimer.Start();
            else
                _animTimer.Stop();
        }

        public void SetRoot(DiskNode root)
        {
            _currentRoot = root;
            _hoveredSlice = null;
            RebuildSlices();
            InvalidateVisual();
        }

        /// <summary>
        /// Slice geometries are stored in absolute pixel coordinates, so any size change makes them
        /// stale.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RebuildSlices();
            InvalidateVisual();
        }

        /// <summary>
        /// Математика расчета геометрии дуг, вложенных колец (до 4 уровней) и кэширование путей.
        /// </summary>
        private void RebuildSlices()
        {
            // Clearing first means an early return leaves no stale slices to draw or hit-test.
            _slices.Clear();
            if (_currentRoot == null || ActualWidth <= 40 || ActualHeight <= 40) return;

            // Example: a 600×400 control gives size 400, a core radius of 56, a max radius of 172
            // and four rings each 29 px thick.
            double size = Math.Min(ActualWidth, ActualHeight);
            _center = new Point(ActualWidth * 0.5, ActualHeight * 0.5);
            _coreRadius = size * 0.14;

            double maxRadius = size * 0.43;
            int maxRings = 4;
            double ringThickness = (maxRadius - _coreRadius) / maxRings;

            // A start of -90° puts the first slice at 12 o'clock, because WPF's Y axis points down
            // and angles grow clockwise.
            AddRingChildren(_currentRoot, -90.0, 360.0, 0, maxRings, ringThickness);
        }

        private void AddRingChildren(DiskNode parent, double startDeg, double totalDeg, int depth, int maxRings, double ringThickness)
        {
            // Recursion stops at the fourth ring, at leaves and at zero-size parents, which also
            // keeps the ratio below from dividing by zero.
            if (depth >= maxRings || parent.Children.Count == 0 || parent.SizeBytes <= 0) return;

            var theme = ThemeManager.Current;
            // The 3 px inset and the -4 px trim leave a 4 px gap between rings. With a core of 56
            // and a thickness of 29, depth 0 spans 59–84 and depth 1 spans 88–113.
            double innerR = _coreRadius + depth * ringThickness + 3;
            double outerR = innerR + ringThickness - 4;

            double currentAngle = startDeg;
            for (int i = 0; i < parent.Children.Count; i++)
            {
                var child = parent.Children[i];
                if (child.SizeBytes <= 0) continue;

                double ratio = (double)child.SizeBytes / parent.SizeBytes;
                // The sweep is clamped to the span left in the parent's arc. With 300° of a 360°
                // span already used, no child can take more than 60°.
                double sweep = Math.Min(totalDeg - (currentAngle - startDeg), ratio * totalDeg);

                // A slice narrower than 1.4° is neither drawn nor hit-testable, and its
                // descendants are not visited.
                if (sweep < 1.4) continue; // Пропускаем слишком узкие сектора

                // Подбор цвета из палитры темы с учетом глубины
                Color baseColor;
                if (child.IsOtherBucket)
                {
                    baseColor = Color.FromRgb(85, 85, 95);
                }
                else
                {
                    // Offsetting by depth*2 shifts which palette entry a child at the same index
                    // gets on each ring. The index i also counts skipped children.
                    baseColor = theme.SunburstPalette[(i + depth * 2) % theme.SunburstPalette.Length];
                }

                // Each ring is 10% darker than the one inside it. At depth 3 the factor is 0.7, so
                // a channel of 200 becomes 140.
                double brightness = 1.0 - (depth * 0.10);
                var fillColor = Color.FromArgb(234,
                    (byte)(baseColor.R * brightness),
                    (byte)(baseColor.G * brightness),
                    (byte)(baseColor.B * brightness));

                // Зазор в 0.6 градуса между секторами
                var geo = BuildArcGeometry(_center, innerR, outerR, currentAngle, sweep - 0.6);
                _slices.Add(new SliceInfo
                {
                    Node = child,
                    StartAngle = currentAngle,
                    SweepAngle = sweep,
                    InnerR = innerR,
                    OuterR = outerR,
                    FillColor = fillColor,
                    HitGeometry = geo
                });

                // Children are nested only under directories whose slice is wider than 4°. They
                // get the parent's drawn span, so the outer ring lines up with the visible arc.
                if (child.IsDirectory && child.Children.Count > 0 && sweep > 4.0)
                {
                    AddRingChildren(child, currentAngle, sweep - 0.6, depth + 1, maxRings, ringThickness);
                }

                // The angle advances by the full sweep, including the gap.
                currentAngle += sweep;
            }
        }

        /// <summary>
        /// Builds an annular sector: the outer arc runs clockwise p1→p2, a line goes inward to p3,
        /// and the inner arc runs counterclockwise to p4 before the figure closes back to p1. The
        /// cap at 359.5° keeps the arc's end point from coinciding with its start, since a WPF
        /// ArcSegment between identical points draws nothing.
        /// </summary>
        private static Geometry BuildArcGeometry(Point center, double innerR, double outerR, double startDeg, double sweepDeg)
        {
            if (sweepDeg >= 359.5) sweepDeg = 359.5;
            if (sweepDeg <= 0.2) sweepDeg = 0.2;

            double startRad = startDeg * Math.PI / 180.0;
            double endRad = (startDeg + sweepDeg) * Math.PI / 180.0;
            // ArcSegment needs this flag to take the long way round when a sweep exceeds 180°.
            bool isLargeArc = sweepDeg > 180.0;

            var p1 = new Point(center.X + Math.Cos(startRad) * outerR, center.Y + Math.Sin(startRad) * outerR);
            var p2 = new Point(center.X + Math.Cos(endRad) * outerR, center.Y + Math.Sin(endRad) * outerR);
            var p3 = new Point(center.X + Math.Cos(endRad) * innerR, center.Y + Math.Sin(endRad) * innerR);
            var p4 = new Point(center.X + Math.Cos(startRad) * innerR, center.Y + Math.Sin(startRad) * innerR);

            var figure = new PathFigure { StartPoint = p1, IsClosed = true };
            figure.Segments.Add(new ArcSegment(p2, new Size(outerR, outerR), 0, isLargeArc, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(p3, true));
            figure.Segments.Add(new ArcSegment(p4, new Size(innerR, innerR), 0, isLargeArc, SweepDirection.Counterclockwise, true));

            var geom = new PathGeometry();
            geom.Figures.Add(figure);
            // Freezing makes the geometry immutable, so it can be drawn every frame without change
            // tracking.
            geom.Freeze();
            return geom;
        }

        /// <summary>
        /// Drawing runs from back to front: radar scale, ring guide circles, slices, then the core,
        /// which sits on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (_currentRoot == null) return;

            var theme = ThemeManager.Current;
            double size = Math.Min(ActualWidth, ActualHeight);
            // The radar circle at 0.455 of the size sits just outside the outermost ring edge at
            // 0.43.
            double maxR = size * 0.455;

            // 1. РИСОВАНИЕ ВРАЩАЮЩЕГОСЯ РАДАРА
            // Базовый круг радара
            var radarPen = new Pen(new SolidColorBrush(Color.FromArgb(75, theme.Accent.R, theme.Accent.G, theme.Accent.B)), 1.0);
            dc.DrawEllipse(null, radarPen, _center, maxR, maxR);

            // Деления шкалы радара (каждые 10 градусов)
            for (int m = 0; m < 36; m++)
            {
                // The ticks rotate with _radarAngle. Every third tick, one per 30°, is longer and
                // more opaque.
                double tickAngle = (_radarAngle + m * 10.0) * Math.PI / 180.0;
                double tickInner = maxR - (m % 3 == 0 ? 7 : 3);
                double tickOuter = maxR + 3;

                var p1 = new Point(_center.X + Math.Cos(tickAngle) * tickInner, _center.Y + Math.Sin(tickAngle) * tickInner);
                var p2 = new Point(_center.X + Math.Cos(tickAngle) * tickOuter, _center.Y + Math.Sin(tickAngle) * tickOuter);

                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(m % 3 == 0 ? (byte)150 : (byte)60, theme.AccentBright.R, theme.AccentBright.G, theme.AccentBright.B)), 1.2), p1, p2);
            }

            // Концентрические линии уровней вложенности (0..4 уровней)
            var innerRingPen = new Pen(new SolidColorBrush(Color.FromArgb(40, theme.Accent.R, theme.Accent.G, theme.Accent.B)), 1.0);
            for (int r = 0; r <= 4; r++)
            {
                // Same formula as ringThickness in RebuildSlices, so the five circles mark the
                // boundaries of the four ring bands.
                double rLevel = _coreRadius + r * ((size * 0.43 - _coreRadius) / 4.0);
                dc.DrawEllipse(null, innerRingPen, _center, rLevel, rLevel);
            }

            // 2. РИСОВАНИЕ СЕГМЕНТОВ (С ПОДСВЕТКОЙ ПРИ НАВЕДЕНИИ)
            var borderPen = new Pen(new SolidColorBrush(theme.IsLight ? Color.FromArgb(200, 245, 247, 252) : Color.FromArgb(185, 8, 4, 8)), 1.2);
            var highlightPen = new Pen(new SolidColorBrush(theme.BorderAccent), 2.2);

            for (int i = 0; i < _slices.Count; i++)
            {
                var sl = _slices[i];
                bool isHovered = (sl == _hoveredSlice);

                // The hover color adds 40 to each channel, capped at 255, and also becomes fully
                // opaque because FromRgb drops the 234 alpha.
                var drawColor = isHovered
                    ? Color.FromRgb((byte)Math.Min(255, sl.FillColor.R + 40),
                                    (byte)Math.Min(255, sl.FillColor.G + 40),
                                    (byte)Math.Min(255, sl.FillColor.B + 40))
                    : sl.FillColor;

                dc.DrawGeometry(new SolidColorBrush(drawColor), isHovered ? highlightPen : borderPen, sl.HitGeometry);

                // Подпись внутри сектора, если он достаточно широк и близок к ядру
                if (sl.SweepAngle > 22 && sl.InnerR < _coreRadius + 30)
                {
                    double midDeg = sl.StartAngle + sl.SweepAngle * 0.5;
                    double midRad = midDeg * Math.PI / 180.0;
                    double midR = (sl.InnerR + sl.OuterR) * 0.5;
                    var textPos = new Point(_center.X + Math.Cos(midRad) * midR, _center.Y + Math.Sin(midRad) * midR);

                    string lbl = sl.Node.Name;
                    // Names longer than 12 characters keep 11 characters plus an ellipsis, 12 in
                    // all.
                    if (lbl.Length > 12) lbl = lbl.Substring(0, 11) + "…";

                    var ft = new FormattedText(lbl, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI Semibold"), 11, Brushes.White);
                    dc.DrawText(ft, new Point(textPos.X - ft.Width * 0.5, textPos.Y - ft.Height * 0.5));
                }
            }

            // 3. РИСОВАНИЕ ЯДРА (С КЛИКАБЕЛЬНОЙ КНОПКОЙ "НАЗАД" НА ВСЮ ПЛОЩАДЬ)
            var coreGradBrush = new RadialGradientBrush(theme.CardSelectedTop, theme.CardBgBot);
            dc.DrawEllipse(coreGradBrush, new Pen(new SolidColorBrush(theme.BorderAccent), 2.2), _center, _coreRadius - 2, _coreRadius - 2);

            // DisplayName is preferred. Longer names keep 15 characters plus an ellipsis.
            string centerName = _currentRoot.DisplayName ?? _currentRoot.Name;
            if (centerName.Length > 16) centerName = centerName.Substring(0, 15) + "…";

            var ftName = new FormattedText(centerName, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 13, new SolidColorBrush(theme.TextPrimary));
            var ftSize = new FormattedText(SizeFormatter.Format(_currentRoot.SizeBytes), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Bold"), 15, new SolidColorBrush(theme.AccentBright));

            dc.DrawText(ftName, new Point(_center.X - ftName.Width * 0.5, _center.Y - 18));
            dc.DrawText(ftSize, new Point(_center.X - ftSize.Width * 0.5, _center.Y + 2));

            // The back hint appears only when a parent exists, though a click on the core raises
            // GoUpRequested either way.
            if (_currentRoot.Parent != null)
            {
                var ftBack = new FormattedText("← Назад", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10.5, new SolidColorBrush(theme.TextSecondary));
                dc.DrawText(ftBack, new Point(_center.X - ftBack.Width * 0.5, _center.Y + 23));
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(this);

            SliceInfo found = null;
            // Searching from the end tests the last-painted slice first.
            for (int i = _slices.Count - 1; i >= 0; i--)
            {
                if (_slices[i].HitGeometry.FillContains(pos))
                {
                    found = _slices[i];
                    break;
                }
            }

            // The tooltip and the redraw are updated only when the hovered slice changes, not on
            // every move.
            if (found != _hoveredSlice)
            {
                _hoveredSlice = found;
                InvalidateVisual();

                if (_hoveredSlice != null)
                {
                    var n = _hoveredSlice.Node;
                    // The percentage is taken against the current root, not the immediate parent.
                    // A 2 GB node under an 8 GB root shows 25.0%.
                    double pct = _currentRoot.SizeBytes > 0 ? (n.SizeBytes * 100.0 / _currentRoot.SizeBytes) : 0;
                    _tooltip.Content = string.Format("{0}\n{1} ({2:0.0}%)\n{3}",
                        n.DisplayName ?? n.Name, SizeFormatter.Format(n.SizeBytes), pct, n.FullPath);
                    _tooltip.IsOpen = true;
                    Cursor = Cursors.Hand;
                }
                else
                {
                    _tooltip.IsOpen = false;
                }
            }

            // Курсор над сердцевиной зависит от позиции, а не только от смены сектора под мышью
            if (found == null)
            {
                double dist = Math.Sqrt(Math.Pow(pos.X - _center.X, 2) + Math.Pow(pos.Y - _center.Y, 2));
                Cursor = (dist <= _coreRadius && _currentRoot != null && _currentRoot.Parent != null) ? Cursors.Hand : Cursors.Arrow;
            }
        }

        private void OnMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(this);
            double dist = Math.Sqrt(Math.Pow(pos.X - _center.X, 2) + Math.Pow(pos.Y - _center.Y, 2));

            // Если клик в радиусе круга сердцевины — вызываем возврат вверх (GoUpRequested)
            if (dist <= _coreRadius)
            {
                GoUpRequested?.Invoke();
                return;
            }

            // This uses the slice found by the last mouse move rather than hit-testing the click
            // position again.
            if (_hoveredSlice != null)
            {
                NodeSelected?.Invoke(_hoveredSlice.Node);
                if (_hoveredSlice.Node.Children.Count > 0)
                {
                    NodeDrillDown?.Invoke(_hoveredSlice.Node);
                }
            }
        }

        /// <summary>
        /// Cached per-slice data. Angles are in degrees, and SweepAngle includes the 0.6° gap.
        /// HitGeometry is both what gets painted and what gets hit-tested.
        /// </summary>
        private class SliceInfo
        {
            public DiskNode Node;
            public double StartAngle;
            public double SweepAngle;
            public double InnerR;
            public double OuterR;
            public Color FillColor;
            public Geometry HitGeometry;
        }
    }
}
