/*
 * Draws a scanned folder tree as a horizontal diagram on a WPF canvas, with one card per node and
 * a Bezier branch to each visible child. Each rebuild runs in three steps: measure subtree
 * heights, place every visible node in a position map, then draw connectors, the spark layer and
 * the cards, so cards sit above sparks and sparks sit above branches. Expansion flags on the
 * nodes, the selected node and the search text together decide what a rebuild shows, and any
 * change to them triggers a full redraw. A render-priority timer moves sparks along the stored
 * branch curves, while mouse drag and wheel change the canvas transforms to pan and zoom. Node
 * actions are not performed here; they are raised as events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CosmosScanner
{
    /// <summary>
    /// Горизонтальное космическое дерево.
    ///  • иконки в карточках, пункты контекстного меню с эмодзи
    ///  • плавная fade-анимация при построении дерева
    ///  • градиентные карточки с полосой доли под текстом
    ///  • бегущие звёзды-искры по веткам (Dispatcher.Render, шаг 35 мс,
    ///    включается и выключается через SetAnimationEnabled)
    /// </summary>
    public class CosmicTreeControl : Border
    {
        
        /// <summary>
        /// Raised on every left click on a card, before any drill-down or redraw; the other events
        /// are raised only from a double click or from context menu items.
        /// </summary>
        public event Action<DiskNode> NodeSelected;
        public event Action<DiskNode> NodeDrillDown;       
        public event Action<DiskNode> OpenInExplorerRequested;
        public event Action<DiskNode> DeleteRequested;        // в Корзину
        public event Action<DiskNode> PermanentDeleteRequested; // без Корзины
        public event Action<DiskNode> RescanFolderRequested;   // точечный пересчёт папки

        
        /// <summary>
        /// Card size and gaps in canvas units; each tree level starts 264 + 98 = 362 units to the
        /// right of its parent's column, and a collapsed node takes 66 + 16 = 82 units of height.
        /// </summary>
        private const double CardWidth = 264;
        private const double CardHeight = 66;
        private const double HorizGap = 98;
        private const double VertGap = 16;

        
        /// <summary>
        /// The tree canvas holds branches, the spark layer and cards; it keeps a fixed 4500×4500
        /// size, and pan and zoom only change its render transform.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// Overlay for sparks that ignores hit testing, so sparks never block clicks on cards; it
        /// is re-added into _canvas on every rebuild.
        /// </summary>
        private readonly Canvas _pulseLayer;
        private readonly ScaleTransform _scaleTransform;
        private readonly TranslateTransform _translateTransform;
        private readonly TransformGroup _transformGroup;
        /// <summary>
        /// Branch curves collected during the last rebuild, in drawing order; the timer reads them
        /// to place sparks.
        /// </summary>
        private readonly List<BranchCurve> _branches = new List<BranchCurve>();
        private readonly DispatcherTimer _pulseTimer;
        /// <summary>
        /// Shared animation clock in [0, 1) that all sparks follow, each branch shifted by its own
        /// Phase.
        /// </summary>
        private double _pulseT;
        private bool _animationsEnabled = true;
        private DiskNode _rootNode;
        private DiskNode _selectedNode;
        private string _searchQuery = "";

        // Панорамирование
        private bool _isPanning;
        private Point _panStart;
        private double _panStartX;
        private double _panStartY;

        
        /// <summary>
        /// Control points of one drawn cubic Bezier branch, together with its spark size flag and
        /// its phase offset.
        /// </summary>
        private class BranchCurve
        {
            public Point P0;
            public Point P1;
            public Point P2;
            public Point P3;
            public bool Highlight;
            public double Phase;
        }

        public CosmicTreeControl()
        {
            // A transparent background, unlike a null one, lets the control receive mouse events
            // on empty space, which panning and zoom need.
            Background = Brushes.Transparent;
            ClipToBounds = true;

            _canvas = new Canvas
            {
                Background = Brushes.Transparent,
                Width = 4500,
                Height = 4500
            };

            _pulseLayer = new Canvas
            {
                IsHitTestVisible = false,
                Width = 4500,
                Height = 4500
            };

            // The group applies scale first and translation second, so a canvas point c shows at
            // c·scale + translate; the translation is therefore in screen pixels, which the pan
            // and wheel handlers rely on.
            _scaleTransform = new ScaleTransform(1, 1);
            _translateTransform = new TranslateTransform(40, 40);

            _transformGroup = new TransformGroup();
            _transformGroup.Children.Add(_scaleTransform);
            _transformGroup.Children.Add(_translateTransform);
            _canvas.RenderTransform = _transformGroup;

            Child = _canvas;

            MouseLeftButtonDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseUp;
            MouseWheel += OnMouseWheel;

            // DispatcherTimer с приоритетом Render, шаг 35 мс
            _pulseTimer = new DispatcherTimer(DispatcherPriority.Render);
            // 35 ms per tick with a step of 0.018 gives one full pass along a branch in about 56
            // ticks, roughly two seconds.
            _pulseTimer.Interval = TimeSpan.FromMilliseconds(35);
            _pulseTimer.Tick += OnPulseTick;

            // Тема меняется — карточки перерисовываются сразу
            Loaded += (s, e) => { ThemeManager.ThemeChanged += OnThemeChanged; OnThemeChanged(); if (_animationsEnabled) _pulseTimer.Start(); };
            // ThemeChanged is a static event, so the handler is attached on Loaded and detached on
            // Unloaded; otherwise the static event would keep an unloaded control alive. The spark
            // timer runs only while the control is loaded.
            Unloaded += (s, e) => { ThemeManager.ThemeChanged -= OnThemeChanged; _pulseTimer.Stop(); };
        }

        private void OnThemeChanged()
        {
            // A full redraw is needed because cards, branches and menus copy theme colors into new
            // brushes when they are built.
            RebuildLayout(false);
        }

        
        public void SetAnimationEnabled(bool enabled)
        {
            // Turning animation off also clears the sparks currently shown, because no tick will
            // run to remove them.
            _animationsEnabled = enabled;
            if (enabled) _pulseTimer.Start();
            else
            {
                _pulseTimer.Stop();
                _pulseLayer.Children.Clear();
            }
        }

        /// <summary>
        /// Фильтр поиска: подсвечивает совпадающие узлы и раскрывает ветки
        /// с совпадениями, чтобы можно было найти «что-то где-то внутри».
        /// </summary>
        public void SetSearchQuery(string query)
        {
            // The query is trimmed, and null becomes empty; an empty query turns highlighting off
            // but leaves branches opened by earlier searches expanded.
            _searchQuery = (query ?? "").Trim();
            if (!string.IsNullOrEmpty(_searchQuery) && _rootNode != null)
                ExpandMatchingBranches(_rootNode, _searchQuery);
            RebuildLayout(false);
        }

        /// <summary>
        /// Returns true when the node or anything below it matches, and expands the node only when
        /// a descendant matches. Example: root → A → B named "cache" with query "cac" expands A and
        /// root, but not B itself. The loop never stops early, so every matching branch opens, and
        /// no node is ever collapsed here.
        /// </summary>
        private static bool ExpandMatchingBranches(DiskNode node, string q)
        {
            // Matching is a case-insensitive substring test on DisplayName, falling back to Name,
            // and then to empty.
            bool selfMatch = (node.DisplayName ?? node.Name ?? "")
                .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            bool childMatch = false;
            for (int i = 0; i < node.Children.Count; i++)
                if (ExpandMatchingBranches(node.Children[i], q)) childMatch = true;
            if (childMatch) node.IsExpanded = true;
            return selfMatch || childMatch;
        }

        public void SetRoot(DiskNode root)
        {
            _rootNode = root;
            if (_rootNode != null)
            {
                // The root is always expanded. Among its children, those in the
                // NodeCategory.SteamHub category are expanded, and so are the first two when they
                // have children of their own; leaf children stay as they are.
                _rootNode.IsExpanded = true;
                // Первый уровень и любые ветки Steam — сразу раскрыты,
                // чтобы пользователь видел ключевые группы без кликов
                for (int i = 0; i < _rootNode.Children.Count; i++)
                {
                    var c = _rootNode.Children[i];
                    if (c.Category == NodeCategory.SteamHub || (i < 2 && c.Children.Count > 0))
                        c.IsExpanded = true;
                }
            }
            // The fade runs only here, on a new root; later redraws from toggles, clicks or the
            // theme appear without it.
            RebuildLayout(true);
            ResetView();
        }

        public void ResetView()
        {
            if (_rootNode == null) return;
            // Resets zoom to 0.92 and a 36 px left margin, then centres the tree vertically.
            // Example: a tree 1000 units tall scales to 920; in a 650 px view (650 − 920) / 2 is
            // negative, so Y is clamped to 20 and the top stays visible.
            _scaleTransform.ScaleX = 0.92;
            _scaleTransform.ScaleY = 0.92;
            _translateTransform.X = 36;

            // Before the first layout ActualHeight is 0, so 650 stands in for the view height.
            double h = ActualHeight > 100 ? ActualHeight : 650;
            var treeH = MeasureSubtreeHeight(_rootNode) * 0.92;
            _translateTransform.Y = Math.Max(20, (h - treeH) * 0.5);
        }

        public void RebuildLayout(bool animateFade)
        {
            // All visuals and branch records are thrown away and rebuilt from the node flags; card
            // event handlers rely on this because they keep state captured when the card was made.
            _canvas.Children.Clear();
            _pulseLayer.Children.Clear();
            _branches.Clear();
            if (_rootNode == null) return;

            var positions = new Dictionary<DiskNode, Point>();
            // The root card's block starts at canvas (30, 30); positions ends up holding only the
            // nodes that are visible.
            LayoutSubtree(_rootNode, 30, 30, positions);

            // Connectors are drawn before the spark layer and the cards, so children added later
            // paint above them.
            DrawConnectorsRecursive(_rootNode, positions);
            // Слой искр живёт между ветками и карточками: искра «проходит»
            // под карточкой узла, потом выныривает на ветку — живой поток
            _canvas.Children.Add(_pulseLayer);
            DrawNodesRecursive(_rootNode, positions);

            if (animateFade && _animationsEnabled)
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240));
                _canvas.BeginAnimation(OpacityProperty, fadeIn);
            }
        }

        
        private void OnPulseTick(object sender, EventArgs e)
        {
            // Nothing is redrawn while the control is hidden or the tree has no branches, and the
            // last sparks stay on screen.
            if (!_animationsEnabled || Visibility != Visibility.Visible || _branches.Count == 0) return;

            _pulseT += 0.018;
            if (_pulseT >= 1.0) _pulseT -= 1.0;
            // Sparks are rebuilt from scratch each tick instead of being moved.
            _pulseLayer.Children.Clear();

            var p = ThemeManager.Current;
            // Only the first 35 recorded branches, in depth-first drawing order, get a spark,
            // which keeps the per-tick cost bounded on large trees.
            int n = Math.Min(_branches.Count, 35);
            for (int i = 0; i < n; i++)
            {
                var b = _branches[i];
                // Example: _pulseT 0.9 with Phase 0.19 gives t = 0.09, so sibling sparks are
                // spread along their branches instead of moving in step.
                double t = (_pulseT + b.Phase) % 1.0;
                Point pt = EvalBezier(b.P0, b.P1, b.P2, b.P3, t);

                // Branches with a large share of the parent or the SteamHub category get a larger
                // spark. Diameter is 2.2·r, and the offset of 1.1·r centres the ellipse on the
                // curve point.
                double r = b.Highlight ? 7 : 5;
                var star = new Ellipse
                {
                    Width = r * 2.2,
                    Height = r * 2.2,
                    Fill = new RadialGradientBrush(
                        p.IsLight ? p.AccentBright : Color.FromArgb(245, 255, 225, 235),
                        Color.FromArgb(0, p.Accent.R, p.Accent.G, p.Accent.B))
                };
                Canvas.SetLeft(star, pt.X - r * 1.1);
                Canvas.SetTop(star, pt.Y - r * 1.1);
                _pulseLayer.Children.Add(star);
            }
        }

        private static Point EvalBezier(Point p0, Point p1, Point p2, Point p3, double t)
        {
            // Cubic Bernstein form: t = 0 gives p0, t = 1 gives p3, and t = 0.5 gives (p0 + 3p1 +
            // 3p2 + p3) / 8.
            double u = 1 - t;
            double tt = t * t;
            double uu = u * u;
            double x = uu * u * p0.X + 3 * uu * t * p1.X + 3 * u * tt * p2.X + tt * t * p3.X;
            double y = uu * u * p0.Y + 3 * uu * t * p1.Y + 3 * u * tt * p2.Y + tt * t * p3.Y;
            return new Point(x, y);
        }

        // ================= Layout ================= //

        private double MeasureSubtreeHeight(DiskNode node)
        {
            // A collapsed node or a leaf takes one slot of 82 units; an expanded node takes the
            // sum of its children's heights, but never less than one slot. Example: three
            // collapsed children give 246.
            if (!node.IsExpanded || node.Children.Count == 0) return CardHeight + VertGap;
            double sum = 0;
            for (int i = 0; i < node.Children.Count; i++)
                sum += MeasureSubtreeHeight(node.Children[i]);
            return Math.Max(CardHeight + VertGap, sum);
        }

        private void LayoutSubtree(DiskNode node, double x, double topY, Dictionary<DiskNode, Point> positions)
        {
            double subtreeHeight = MeasureSubtreeHeight(node);
            // The card is centred vertically in its block. With 246 units it sits at topY + 90 and
            // its children at topY + 8, + 90 and + 172, so the parent's middle lines up with the
            // middle child.
            positions[node] = new Point(x, topY + (subtreeHeight - CardHeight) * 0.5);

            if (node.IsExpanded && node.Children.Count > 0)
            {
                double currentY = topY;
                double childX = x + CardWidth + HorizGap;
                for (int i = 0; i < node.Children.Count; i++)
                {
                    var child = node.Children[i];
                    // Children are stacked top to bottom, each taking its own measured height;
                    // subtrees are measured again at each level, so layout cost grows with depth.
                    double childHeight = MeasureSubtreeHeight(child);
                    LayoutSubtree(child, childX, currentY, positions);
                    currentY += childHeight;
                }
            }
        }

        private void DrawConnectorsRecursive(DiskNode parent, Dictionary<DiskNode, Point> positions)
        {
            // Collapsed nodes and leaves draw no branches, so positions only needs entries for the
            // nodes that LayoutSubtree placed.
            if (!parent.IsExpanded || parent.Children.Count == 0) return;
            var p = ThemeManager.Current;

            Point parentCenter = positions[parent];
            // Branches leave from the middle of the parent card's right edge and end at the middle
            // of the child card's left edge.
            Point startPoint = new Point(parentCenter.X + CardWidth, parentCenter.Y + CardHeight * 0.5);

            for (int i = 0; i < parent.Children.Count; i++)
            {
                var child = parent.Children[i];
                Point childCenter = positions[child];
                Point endPoint = new Point(childCenter.X, childCenter.Y + CardHeight * 0.5);

                // Both control points are moved 55% of the horizontal gap along the horizontal,
                // which gives an S-curve that is flat at both ends. With a 98-unit gap, dx is
                // 53.9.
                double dx = (endPoint.X - startPoint.X) * 0.55;
                Point cp1 = new Point(startPoint.X + dx, startPoint.Y);
                Point cp2 = new Point(endPoint.X - dx, endPoint.Y);

                var figure = new PathFigure { StartPoint = startPoint };
                figure.Segments.Add(new BezierSegment(cp1, cp2, endPoint, true));
                var geom = new PathGeometry();
                geom.Figures.Add(figure);

                double pct = child.PercentOfParent;
                // Thickness grows with the child's share, 2 + pct/13, clamped to [2, 6.5]: 0%
                // gives 2, 26% gives 4, 60% gives 6.5. "Other" buckets get a thin 1.3.
                double thickness = child.IsOtherBucket ? 1.3 : Math.Max(2.0, Math.Min(6.5, 2.0 + pct / 13.0));
                Color col = child.IsOtherBucket
                    ? Color.FromArgb(95, p.TextSecondary.R, p.TextSecondary.G, p.TextSecondary.B)
                    : (child.Category == NodeCategory.SteamHub || child.Category == NodeCategory.SteamGame
                        ? Color.FromArgb(235, p.AccentBright.R, p.AccentBright.G, p.AccentBright.B)
                        : Color.FromArgb(200, p.Accent.R, p.Accent.G, p.Accent.B));

                var path = new Path
                {
                    Data = geom,
                    Stroke = new SolidColorBrush(col),
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };

                // Subtle glow на ветках — только в тёмной теме
                if (!p.IsLight && !child.IsOtherBucket && pct >= 6)
                {
                    path.Effect = new DropShadowEffect
                    {
                        Color = p.Accent,
                        BlurRadius = 11,
                        ShadowDepth = 0,
                        Opacity = 0.65
                    };
                }
                // The phase uses the child's index within its parent, so it restarts for each
                // parent: 0, 0.19, 0.38 … and index 6 wraps to 0.14.
                double phase = (i * 0.19) % 1.0;
_canvas.Children.Add(path);
                // "Other" bucket branches are drawn but get no spark.
                if (!child.IsOtherBucket)
                {
                    _branches.Add(new BranchCurve
                    {
                        P0 = startPoint,
                        P1 = cp1,
                        P2 = cp2,
                        P3 = endPoint,
                        Highlight = pct >= 12 || child.Category == NodeCategory.SteamHub,
                        Phase = phase
                    });
                }
                 
                DrawConnectorsRecursive(child, positions);
            }
        }

        private void DrawNodesRecursive(DiskNode node, Dictionary<DiskNode, Point> positions)
        {
            // Cards are added after all connectors and the spark layer, so they paint on top and
            // hide the part of a branch they overlap.
            Point pos = positions[node];
            var card = CreateNodeCard(node);
            Canvas.SetLeft(card, pos.X);
            Canvas.SetTop(card, pos.Y);
            _canvas.Children.Add(card);

            if (node.IsExpanded && node.Children.Count > 0)
                for (int i = 0; i < node.Children.Count; i++)
                    DrawNodesRecursive(node.Children[i], positions);
        }

        // ================= Дизайн карточки (тема-зависимый) ================= //

        private FrameworkElement CreateNodeCard(DiskNode node)
        {
            // Builds one card from the theme palette and the current selection and search state.
            // These values are captured by the hover handlers, which stays correct because any
            // change in selection rebuilds every card.
            var p = ThemeManager.Current;
            bool isSelected = _selectedNode == node;
            bool isSteam = node.Category == NodeCategory.SteamHub || node.Category == NodeCategory.SteamGame;
            bool isSearchMatch = !string.IsNullOrEmpty(_searchQuery) &&
                                 (node.DisplayName ?? node.Name ?? "").IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0;

            // Border priority: a search match in fixed amber first, then selection, then the
            // accent for SteamHub and SteamGame nodes, and the subtle border otherwise.
            Color borderColor = isSearchMatch ? Color.FromRgb(255, 195, 45)
                               : isSelected ? p.BorderAccent
                               : (node.IsOtherBucket ? p.BorderSubtle : (isSteam ? p.AccentBright : p.BorderSubtle));
            Color bgTop = isSelected ? p.CardSelectedTop : (node.IsOtherBucket ? p.OtherCardBg : p.CardBgTop);
            Color bgBot = isSelected ? p.CardSelectedBot : (node.IsOtherBucket ? p.OtherCardBg : p.CardBgBot);

            var card = new Border
            {
                Width = CardWidth,
                Height = CardHeight,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(isSelected || isSearchMatch ? 2.1 : 1.3),
                BorderBrush = new SolidColorBrush(borderColor),
                Background = new LinearGradientBrush(bgTop, bgBot, 90),
                Cursor = Cursors.Hand
            };

            // Аура только в тёмной теме — в светлой теме лёгкая тень
            if (!p.IsLight && (isSelected || node.Category == NodeCategory.Root || node.Category == NodeCategory.SteamHub))
            {
                // In the dark theme a glow marks the selected node, the Root and the SteamHub
                // cards; other dark-theme cards have no effect.
                card.Effect = new DropShadowEffect
                {
                    Color = p.Accent,
                    BlurRadius = isSelected ? 20 : 12,
                    ShadowDepth = 0,
                    Opacity = isSelected ? 0.85 : 0.5
                };
            }
            else if (p.IsLight)
            {
                // In the light theme every card gets the same soft drop shadow instead of a glow.
                card.Effect = new DropShadowEffect
                {
                    Color = Color.FromArgb(45, 0, 0, 0),
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.16
                };
            }

            var innerGrid = new Grid();
            // The layout is a 4 px accent strip on the left and the content on the right; the
            // strip's left corners match the card's 12 px radius.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Акцентная полоса слева
            var accentBar = new Border
            {
                CornerRadius = new CornerRadius(12, 0, 0, 12),
                Background = !node.IsOtherBucket
                    ? new LinearGradientBrush(p.AccentBright, p.AccentDark, 90)
                    : (Brush)new SolidColorBrush(p.BorderSubtle)
            };
            Grid.SetColumn(accentBar, 0);
            innerGrid.Children.Add(accentBar);

            var contentGrid = new Grid { Margin = new Thickness(9, 7, 10, 7) };
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Крупная иконка
            var iconImage = new Image
            {
                Source = IconHelper.GetNodeIcon(node),
                Width = 30,
                Height = 30,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // High-quality scaling keeps the icon sharp when the canvas is zoomed.
            RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
            Grid.SetColumn(iconImage, 0);
            contentGrid.Children.Add(iconImage);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            string titleText = node.DisplayName ?? node.Name;
            textStack.Children.Add(new TextBlock
            {
                Text = titleText,
                Foreground = new SolidColorBrush(node.IsOtherBucket ? p.TextSecondary : p.TextPrimary),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            var sizeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 3)
            };
            sizeRow.Children.Add(new TextBlock
            {
                Text = SizeFormatter.Format(node.SizeBytes),
                Foreground = new SolidColorBrush(p.AccentBright),
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 11.5
            });
            // The share is shown only for nodes that have a parent, so the root card shows its
            // size alone.
            if (node.Parent != null)
            {
                sizeRow.Children.Add(new TextBlock
                {
                    Text = $" • {node.PercentOfParent:0.0}%",
                    Foreground = new SolidColorBrush(p.TextSecondary),
                    FontSize = 10.5
                });
            }
            if (node.HasDelta)
            {
                // A zero delta counts as growth and gets the warning color.
                Color dcol = node.DeltaBytes >= 0
                    ? Color.FromRgb(255, 165, 65)     // увеличилось — предупреждение
                    : Color.FromRgb(75, 220, 145);    // уменьшилось — зелёный
                sizeRow.Children.Add(new TextBlock
                {
                    Text = "  " + SizeFormatter.FormatSignedDelta(node.DeltaBytes),
                    Foreground = new SolidColorBrush(dcol),
                    FontFamily = new FontFamily("Segoe UI Bold"),
                    FontSize = 10.5
                });
            }
            textStack.Children.Add(sizeRow);

            // Progress bar доли
            var barGrid = new Grid { Height = 4, Margin = new Thickness(0, 1, 6, 0) };
            barGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Color.FromArgb(65, p.TextSecondary.R, p.TextSecondary.G, p.TextSecondary.B))
            });
            // The share bar is at least 4% wide, so tiny shares still show a sliver, and is capped
            // at full width. Example: 25% gives 144 · 0.25 = 36 px.
            double barFrac = Math.Max(0.04, Math.Min(1.0, node.PercentOfParent / 100.0));
            barGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 144 * barFrac,
                Background = new LinearGradientBrush(p.Accent, p.AccentBright, 0)
            });
            textStack.Children.Add(barGrid);

            Grid.SetColumn(textStack, 1);
            contentGrid.Children.Add(textStack);

            // Only nodes with children get an expand or collapse button.
            if (node.Children.Count > 0)
            {
                var toggleBtn = new Button
                {
                    Content = node.IsExpanded ? "−" : "+",
                    Width = 24,
                    Height = 24,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(node.IsExpanded ? p.Accent : p.AccentDark),
                    BorderBrush = new SolidColorBrush(p.BorderAccent),
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    ToolTip = node.IsExpanded ? "Свернуть ветки" : $"Раскрыть ({node.Children.Count})"
                };

                // The template replaces the default button chrome with a rounded Border whose
                // background, border brush and thickness are bound to the button's own properties,
                // so the colors set above actually show.
                var btnTemplate = new ControlTemplate(typeof(Button));
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
                borderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                borderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                borderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                contentPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                contentPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(contentPresenterFactory);
                btnTemplate.VisualTree = borderFactory;
                toggleBtn.Template = btnTemplate;

                DiskNode captured = node;
                toggleBtn.Click += (s, e) =>
                {
                    // The Click is marked handled, and the toggle only flips the flag and redraws;
                    // the view is not reset, so pan and zoom stay where they were.
                    e.Handled = true;
                    captured.IsExpanded = !captured.IsExpanded;
                    RebuildLayout(false);
                };
                Grid.SetColumn(toggleBtn, 2);
                contentGrid.Children.Add(toggleBtn);
            }

            Grid.SetColumn(contentGrid, 1);
            innerGrid.Children.Add(contentGrid);
            card.Child = innerGrid;

            // ToolTip & события
            DiskNode current = node;
            card.ToolTip = BuildNodeTooltip(current);
            // On hover the border switches to the accent. In the dark theme unselected cards also
            // get a stronger glow, while the light-theme shadow is left as it is.
            card.MouseEnter += (o, ev) =>
            {
                card.BorderBrush = new SolidColorBrush(p.BorderAccent);
                if (!p.IsLight && !isSelected)
                    card.Effect = new DropShadowEffect { Color = p.Accent, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.75 };
            };
            card.MouseLeave += (o, ev) =>
            {
                // A selected card keeps its hover look on leave; other cards return to their built
                // border. In the dark theme the effect is removed except on Root and SteamHub
                // cards, which keep their glow.
                if (_selectedNode != current)
                {
                    card.BorderBrush = new SolidColorBrush(borderColor);
                    if (!p.IsLight && current.Category != NodeCategory.Root && current.Category != NodeCategory.SteamHub)
                        card.Effect = null;
                }
            };
            card.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click handled keeps the control's panning handler from starting a
                // drag on a card.
                e.Handled = true;
                _selectedNode = current;
                if (NodeSelected != null) NodeSelected(current);
                // A double click on a node with children raises drill-down and skips the redraw.
                // Every other click redraws so that the new selection shows.
                if (e.ClickCount == 2 && current.Children.Count > 0)
                {
                    if (NodeDrillDown != null) NodeDrillDown(current);
                }
                else
                {
                    RebuildLayout(false);
                }
            };

            card.ContextMenu = BuildContextMenu(current);
            return card;
        }

        private static string BuildNodeTooltip(DiskNode current)
        {
            // The delta line appears only in the normal tooltip, not in the "other" bucket
            // listing.
            string deltaLine = current.HasDelta
                ? "\nИзменение с прошлого раза: " + SizeFormatter.FormatSignedDelta(current.DeltaBytes) : "";
            
            if (current.IsOtherBucket && current.Children.Count > 0)
            {
                var s = new StringBuilder();
                s.AppendFormat("{0} — {1}\nПуть: {2}\n\nВнутри (топ элементов):",
                    current.DisplayName ?? current.Name, SizeFormatter.Format(current.SizeBytes), current.FullPath);
                // The listing shows up to 8 children in their stored order. Example: 12 children
                // list 8 and end with a line saying 4 more.
                int show = Math.Min(8, current.Children.Count);
                for (int i = 0; i < show; i++)
                {
                    var c = current.Children[i];
                    s.AppendFormat("\n• {0} — {1}", c.DisplayName ?? c.Name, SizeFormatter.Format(c.SizeBytes));
                }
                if (current.Children.Count > show) s.AppendFormat("\n...и ещё {0}", current.Children.Count - show);
                s.Append("\n\nДвойной клик или ПКМ → «Открыть отдельным деревом»");
                return s.ToString();
            }
            return string.Format("{0}\nРазмер: {1}{2}\nПуть: {3}",
                current.DisplayName ?? current.Name, SizeFormatter.Format(current.SizeBytes), deltaLine, current.FullPath);
        }

        private ContextMenu BuildContextMenu(DiskNode node)
        {
            // Цвета контекстного меню берём из текущей темы — иначе в светлой
            // теме системный тёмный фон + светлый текст было не читать
            var cp = ThemeManager.Current;
            // Only the RGB of CardBgTop is used, so the menu background is fully opaque even if
            // the card color is translucent.
            var cm = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(cp.CardBgTop.R, cp.CardBgTop.G, cp.CardBgTop.B)),
                Foreground = new SolidColorBrush(cp.TextPrimary),
                BorderBrush = new SolidColorBrush(cp.BorderAccent),
                BorderThickness = new Thickness(1)
            };
            if (node.Children.Count > 0)
            {
                // Drill-down is offered for any node with children; only the label differs for
                // "other" buckets.
                var drill = CreateMenuItem(node.IsOtherBucket ? "🌳 Открыть отдельным деревом" : "🔍 Сделать корнем (приблизить)");
                drill.Click += (s, e) => { if (NodeDrillDown != null) NodeDrillDown(node); };
                cm.Items.Add(drill);
            }
            if (!string.IsNullOrEmpty(node.FullPath))
            {
                var explorer = CreateMenuItem(node.IsOtherBucket ? "📂 Открыть папку в Проводнике" : "📂 Открыть в Проводнике");
                explorer.Click += (s, e) => { if (OpenInExplorerRequested != null) OpenInExplorerRequested(node); };
                cm.Items.Add(explorer);

                var copy = CreateMenuItem("📋 Копировать путь");
                // Any clipboard exception is swallowed, so a failed copy does nothing.
                copy.Click += (s, e) => { try { Clipboard.SetText(node.FullPath); } catch { } };
                cm.Items.Add(copy);

                // Rescan is offered only for real directories below the root that are not "other"
                // buckets.
                if (node.IsDirectory && !node.IsOtherBucket && node.Parent != null)
                {
                    var rescan = CreateMenuItem("🔄 Пересканировать только эту папку");
                    rescan.Click += (s, e) => { if (RescanFolderRequested != null) RescanFolderRequested(node); };
                    cm.Items.Add(rescan);
                }
            }
            // Удаление — только для реальных папок/файлов (не для «Другие …» и виртуалок)
            if (!node.IsOtherBucket && !node.IsVirtualGroup && node.Parent != null && !string.IsNullOrEmpty(node.FullPath))
            {
                // Both delete items require a real path, a parent, and a node that is neither an
                // "other" bucket nor a virtual group, so the root can never be deleted from here.
                // The menu only raises events; deleting is left to the subscriber.
                var del = CreateMenuItem("🗑 Удалить в Корзину");
                del.Click += (s, e) => { if (DeleteRequested != null) DeleteRequested(node); };
                cm.Items.Add(del);

                var hardDel = CreateMenuItem("🔥 Удалить навсегда (без Корзины)");
                hardDel.Foreground = new SolidColorBrush(cp.IsLight ? Color.FromRgb(190, 20, 50) : Color.FromRgb(255, 95, 115));
                hardDel.Click += (s, e) => { if (PermanentDeleteRequested != null) PermanentDeleteRequested(node); };
                cm.Items.Add(hardDel);
            }
            return cm;
        }

        private static MenuItem CreateMenuItem(string header)
        {
            // Цвета пунктов меню задаём из текущей темы, чтобы текст
            // оставался читаемым и в светлой теме
            var p = ThemeManager.Current;
            // Same opaque theme colors as the menu, applied to each item so that items with their
            // own backgrounds stay readable.
            return new MenuItem
            {
                Header = header,
                Background = new SolidColorBrush(Color.FromRgb(p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B)),
                Foreground = new SolidColorBrush(p.TextPrimary)
            };
        }

        
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks already handled by a card do not start a drag, so only empty canvas space
            // pans.
            if (e.Handled) return;
            _isPanning = true;
            // Both the mouse point and the translation are recorded at the start, so each move
            // sets an absolute offset instead of adding deltas.
            _panStart = e.GetPosition(this);
            _panStartX = _translateTransform.X;
            _panStartY = _translateTransform.Y;
            // Capturing the mouse keeps move and up events arriving even when the pointer leaves
            // the control during a drag.
            CaptureMouse();
            Cursor = Cursors.SizeAll;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning) return;
            var pos = e.GetPosition(this);
            // The translation is in screen pixels, so the tree follows the pointer one to one at
            // any zoom level.
            _translateTransform.X = _panStartX + (pos.X - _panStart.X);
            _translateTransform.Y = _panStartY + (pos.Y - _panStart.Y);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning)
            {
                _isPanning = false;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
            }
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point pos = e.GetPosition(this);
            // Zooming out uses 1/1.12, so one notch in and one notch out return to the same scale.
            double scaleFactor = e.Delta > 0 ? 1.12 : 0.8928571428571428;
            // Scale is clamped to [0.3, 2.4]; at a limit the ratio becomes 1 and the translation
            // is left unchanged.
            double newScale = Math.Max(0.3, Math.Min(2.4, _scaleTransform.ScaleX * scaleFactor));
            double ratio = newScale / _scaleTransform.ScaleX;

            // The canvas point under the cursor stays fixed. Example: scale 1, X = 40, cursor at
            // 240, zoom in: X = 240 − 200 · 1.12 = 16, and the point 200 units in is still under
            // the cursor.
            _translateTransform.X = pos.X - (pos.X - _translateTransform.X) * ratio;
            _translateTransform.Y = pos.Y - (pos.Y - _translateTransform.Y) * ratio;
            _scaleTransform.ScaleX = newScale;
            _scaleTransform.ScaleY = newScale;
        }
    }
}
