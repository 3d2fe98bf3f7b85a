/*
 * Builds the whole main window in code and runs a disk-usage browser. It starts a background scan
 * of the selected drive or folder and keeps the raw result tree. From that tree it derives either
 * a grouped tree or a size-filtered copy, which the tree and ring views both show. Selection,
 * drill-down and the back stack all work on one shared active root, and each change refreshes the
 * breadcrumb and the inspector panel. Deletes, single-folder rescans and cleaner results patch the
 * raw tree on worker threads, save a snapshot, then rebuild the view on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;

namespace CosmosScanner
{
    /// <summary>
    /// Rennedex Scanner — главное окно (дерево и кольцо занятого места,
    /// инспектор выбранного объекта, очистка, последние файлы, цветовые темы).
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Item shown in the theme combo box; the item template binds its Name and DotBrush, and
        /// picking one passes Kind to ThemeManager.SetTheme.
        /// </summary>
        private class ThemeChoice
        {
            public string Name { get; private set; }
            public AppThemeKind Kind { get; private set; }
            public Brush DotBrush { get; private set; }

            public ThemeChoice(string name, AppThemeKind kind, Color dotColor)
            {
                Name = name;
                Kind = kind;
                // The brush is frozen right after creation, so it is immutable and every rendered
                // copy of the item template can share it without change tracking.
                DotBrush = new SolidColorBrush(dotColor);
                DotBrush.Freeze();
            }
        }

        /// <summary>
        /// The five content controls are created once in the constructor and live as long as the
        /// window; switching view mode only changes their Visibility.
        /// </summary>
        private readonly CosmicBackground _cosmicBg;
        private readonly CosmicTreeControl _treeView;
        private readonly SunburstControl _sunburstView;
        private readonly CleanerControl _cleanerView;
        private readonly RecentFilesControl _recentView;

        /// <summary>
        /// Borders and text blocks are kept as fields so ApplyThemeToChrome can repaint them on a
        /// theme change; they stay null until BuildRootLayout and its helpers assign them.
        /// </summary>
        private Border _outerBorder;
        private Border _titleBar;
        private Border _toolbar;
        private Border _statusBar;
        private Border _vizFrame;
        private Border _inspectorPanel;
        private Border _selCard;
        private Border _crumbBar;
        private Border _logoDot;
        private Border _brandTag;
        private TextBlock _brandTitleTb;
        private TextBlock _brandTagTb;

        private ComboBox _driveCombo;
        private ComboBox _thresholdCombo;
        private ComboBox _themeCombo;
        private Button _scanBtn;
        private Button _modeTreeBtn;
        private Button _modeSunburstBtn;
        private Button _modeCleanerBtn;
        private Button _modeRecentBtn;
        private Button _smartToggleBtn;
        private Button _browseBtn;
        private Button _backBtn;
        private Button _resetViewBtn;
        private TextBlock _breadcrumbTb;
        private TextBlock _statusTb;
        private TextBlock _thresholdLabel;

        /// <summary>
        /// Overlay parts are created by BuildScanOverlay; the overlay is shown while a scan runs
        /// and collapsed by the scan's completion callback.
        /// </summary>
        private Border _scanOverlay;
        private Border _scanBox;
        private TextBlock _scanProgressTitle;
        private TextBlock _scanProgressStats;
        private TextBlock _scanProgressPath;
        private Border _scanProgressFill;

        /// <summary>
        /// Drive-space card parts, filled by UpdateDriveSpaceCard from the volume that holds the
        /// selected scan path.
        /// </summary>
        private TextBlock _hdrDriveSpace;
        private Border _driveSpaceCard;
        private TextBlock _driveSpaceMainTb;
        private TextBlock _driveSpaceSubTb;
        private Border _driveSpaceTrack;
        private Border _driveSpaceFill;

        private TextBlock _hdrSelected;
        private TextBlock _hdrTopHubs;
        private TextBlock _hdrRecentFiles;
        private TextBlock _hdrTopFiles;
        private Image _selIcon;
        private TextBlock _selName;
        private TextBlock _selSize;
        private TextBlock _selDelta;
        private TextBlock _selPath;
        private Button _btnOpenExplorer;
        private Button _btnDrillInto;
        private Button _btnDelete;
        private Button _btnPermDelete;
        private StackPanel _topHubsList;
        private StackPanel _recentFilesList;
        private StackPanel _topFilesList;

        /// <summary>
        /// Replaced on every StartScan; its RecentLargeFiles and TopLargeFiles lists feed the
        /// inspector and the recent view, and its incremental methods patch _rawRoot after deletes,
        /// rescans and cleaning.
        /// </summary>
        private DiskScannerEngine _engine;
        /// <summary>
        /// Non-null exactly while a scan runs: StartScan sets it and the completion callback clears
        /// it on the UI thread, so the scan button and StartScan's guard both read it as the
        /// running flag.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// Unfiltered scan result, patched in place by deletes and rescans; the grouped or filtered
        /// trees are rebuilt from it and never change it.
        /// </summary>
        private DiskNode _rawRoot;
        /// <summary>
        /// Last grouped tree built from _rawRoot; _activeRoot may point to it or to a node inside
        /// it after drill-down.
        /// </summary>
        private DiskNode _smartRoot;
        /// <summary>
        /// Node the tree and ring views currently show as their root; breadcrumb, hub list and Back
        /// all start from it.
        /// </summary>
        private DiskNode _activeRoot;
        /// <summary>
        /// Target of the inspector's Open, Drill-in and Delete buttons; set by every selection,
        /// including the implicit one when the view root changes.
        /// </summary>
        private DiskNode _selectedNode;
        /// <summary>
        /// Snapshot loaded at the start of the last full scan; later incremental updates reapply
        /// deltas against this same baseline.
        /// </summary>
        private SnapshotData _prevSnapshot;

        /// <summary>
        /// Grouped mode is on at startup, matching the initial toggle label.
        /// </summary>
        private bool _isSmartMode = true;
        /// <summary>
        /// Set the first time the cleaner view opens, so its analysis runs only once per window.
        /// </summary>
        private bool _cleanerInitialized;
        private int _viewMode; // 0 = Дерево, 1 = Кольцо, 2 = Очистка, 3 = Последние
        /// <summary>
        /// Remembers the last of modes 0 or 1, so leaving the cleaner or recent view returns to the
        /// tree or ring the user came from.
        /// </summary>
        private int _lastMainMode;
        /// <summary>
        /// 0 means automatic: grouped mode passes it through to the grouping builder, and raw mode
        /// derives a limit from the root size.
        /// </summary>
        private long _thresholdBytes;
        /// <summary>
        /// Current search text; an empty or whitespace-only value switches the hub list back to its
        /// normal top-level listing.
        /// </summary>
        private string _searchQuery = "";
        private TextBox _searchBox;
        private Border _searchWrap;

        /// <summary>
        /// Roots the user drilled away from, most recent on top; cleared whenever
        /// ApplySmartOrRawView rebuilds the active tree.
        /// </summary>
        private readonly Stack<DiskNode> _backStack = new Stack<DiskNode>();
        /// <summary>
        /// Filled by CreateWinButton with the minimize, maximize and close buttons so theme changes
        /// can recolor their glyphs.
        /// </summary>
        private readonly List<Button> _winControlButtons = new List<Button>();

        /// <summary>
        /// Order matters here: the child controls must exist before BuildRootLayout places them,
        /// and the layout must exist before PopulateDrives and ApplyThemeToChrome touch its fields.
        /// </summary>
        public MainWindow()
        {
            Title = "Rennedex Scanner";
            Width = 1420;
            Height = 860;
            MinWidth = 1080;
            MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;

            // CaptionHeight equals the 42-pixel title bar, so that strip drags the borderless
            // window; the 6-pixel resize border keeps edge resizing, and a zero glass frame turns
            // off the extended system glass.
            WindowChrome chrome = new WindowChrome
            {
                CaptionHeight = 42,
                ResizeBorderThickness = new Thickness(6),
                CornerRadius = new CornerRadius(10),
                GlassFrameThickness = new Thickness(0)
            };
            WindowChrome.SetWindowChrome(this, chrome);

            _cosmicBg = new CosmicBackground();
            _treeView = new CosmicTreeControl();
            _sunburstView = new SunburstControl { Visibility = Visibility.Collapsed };
            _cleanerView = new CleanerControl { Visibility = Visibility.Collapsed };
            _recentView = new RecentFilesControl { Visibility = Visibility.Collapsed };

            // Tree and ring views share the same selection and drill-down handlers, so both always
            // act on the same active root and selection.
            _treeView.NodeSelected += OnNodeSelected;
            _treeView.NodeDrillDown += OnNodeDrillDown;
            _treeView.OpenInExplorerRequested += OpenNodeInExplorer;
            // Context-menu deletes go through the same confirmed DeleteNode path as the inspector
            // buttons; the flag picks the recycle bin (false) or permanent removal (true).
            _treeView.DeleteRequested += n => DeleteNode(n, false);
            _treeView.PermanentDeleteRequested += n => DeleteNode(n, true);
            _treeView.RescanFolderRequested += RescanSingleFolder;

            _sunburstView.NodeSelected += OnNodeSelected;
            _sunburstView.NodeDrillDown += OnNodeDrillDown;
            _sunburstView.GoUpRequested += GoUpLevel;

            // The cleaner reports freed bytes and the folders it touched, and those folders drive
            // a targeted rescan instead of a full one.
            _cleanerView.CleanCompleted += OnCleanerCompleted;
            _recentView.OpenRequested += OpenNodeInExplorer;
            _recentView.DeleteRequested += n => DeleteNode(n, false);

            Content = BuildRootLayout();

            // PopulateDrives runs before ApplyThemeToChrome, so the drive-space refresh inside
            // theming already finds a selected drive path.
            PopulateDrives();
            ApplyThemeToChrome();
            // Later theme switches repaint through the same method that did the initial paint.
            ThemeManager.ThemeChanged += ApplyThemeToChrome;

            // The mouse back button and Alt+Left both behave like the Back button, including
            // leaving the cleaner or recent view.
            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.XButton1) { GoUpLevel(); e.Handled = true; }
            };
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Left && (Keyboard.Modifiers & ModifierKeys.Alt) != 0) { GoUpLevel(); e.Handled = true; }
            };

            // Scanning starts on its own once the window has loaded, on the first ready drive, or
            // on C:\ if the combo is empty.
            Loaded += (s, e) => StartScan();
        }

        /// <summary>
        /// The background goes into the root grid first and the bordered dock sits over it; docked
        /// children must be added before the content grid, because the dock's last child fills the
        /// remaining space.
        /// </summary>
        private UIElement BuildRootLayout()
        {
            Grid root = new Grid();
            root.Children.Add(_cosmicBg);

            _outerBorder = new Border
            {
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(8)
            };

            DockPanel mainDock = new DockPanel();
            _outerBorder.Child = mainDock;

            UIElement titleBar = BuildTitleBar();
            DockPanel.SetDock(titleBar, Dock.Top);
            mainDock.Children.Add(titleBar);

            UIElement toolbar = BuildToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            mainDock.Children.Add(toolbar);

            UIElement statusBar = BuildStatusBar();
            DockPanel.SetDock(statusBar, Dock.Bottom);
            mainDock.Children.Add(statusBar);

            // Two columns: the visualization takes all free width, and the inspector keeps a fixed
            // 336 pixels.
            Grid contentGrid = new Grid();
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(336) });

            // --- Визуализация дискового ядра ---
            Grid leftGrid = new Grid { Margin = new Thickness(12, 8, 6, 8) };

            _vizFrame = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.2),
                ClipToBounds = true
            };

            // Later children in this grid draw on top. The four views share one cell with only one
            // visible, the scan overlay covers them, and the breadcrumb bar is added last so it
            // stays above the overlay.
            Grid vizContainer = new Grid();
            vizContainer.Children.Add(_treeView);
            vizContainer.Children.Add(_sunburstView);
            vizContainer.Children.Add(_cleanerView);
            vizContainer.Children.Add(_recentView);

            _scanOverlay = BuildScanOverlay();
            vizContainer.Children.Add(_scanOverlay);

            // --- Compact Breadcrumb Bar ---
            _crumbBar = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12),
                Padding = new Thickness(10, 5, 12, 5),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };

            StackPanel navStack = new StackPanel { Orientation = Orientation.Horizontal };

            // Starts disabled; UpdateBreadcrumb enables it whenever GoUpLevel would have something
            // to do.
            _backBtn = CreateSmallGhostButton("← Назад");
            _backBtn.Click += (s, e) => GoUpLevel();
            _backBtn.IsEnabled = false;
            navStack.Children.Add(_backBtn);

            _breadcrumbTb = new TextBlock
            {
                Text = "Готов к сканированию",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0)
            };
            navStack.Children.Add(_breadcrumbTb);

            _resetViewBtn = CreateSmallGhostButton("◎ По центру");
            // Re-centring applies only to the tree view; SetViewMode hides this button in all
            // other modes.
            _resetViewBtn.Click += (s, e) => _treeView.ResetView();
            navStack.Children.Add(_resetViewBtn);

            _crumbBar.Child = navStack;
            vizContainer.Children.Add(_crumbBar);

            _vizFrame.Child = vizContainer;
            leftGrid.Children.Add(_vizFrame);

            Grid.SetColumn(leftGrid, 0);
            contentGrid.Children.Add(leftGrid);

            // --- Компактный Inspector Panel ---
            UIElement inspector = BuildInspectorPanel();
            Grid.SetColumn(inspector, 1);
            contentGrid.Children.Add(inspector);

            mainDock.Children.Add(contentGrid);

            root.Children.Add(_outerBorder);
            return root;
        }

        /// <summary>
        /// Three columns: brand at the left, a star column that stays empty, and window buttons at
        /// the right.
        /// </summary>
        private UIElement BuildTitleBar()
        {
            _titleBar = new Border
            {
                Height = 42,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 0, 10, 0)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel brandStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _logoDot = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 10, 0)
            };
            brandStack.Children.Add(_logoDot);

            _brandTitleTb = new TextBlock
            {
                Text = "RENNEDEX SCANNER",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 14.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            brandStack.Children.Add(_brandTitleTb);

            _brandTagTb = new TextBlock
            {
                Text = "NEBULA CORE",
                FontSize = 9.5,
                FontFamily = new FontFamily("Segoe UI Semibold")
            };
            _brandTag = new Border
            {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _brandTagTb
            };
            brandStack.Children.Add(_brandTag);

            Grid.SetColumn(brandStack, 0);
            grid.Children.Add(brandStack);

            StackPanel winControls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Without this, the chrome's caption area would treat clicks on these buttons as
            // title-bar drags, and the buttons would never receive them.
            WindowChrome.SetIsHitTestVisibleInChrome(winControls, true);

            Button minBtn = CreateWinButton("—", false);
            minBtn.Click += (s, e) => WindowState = WindowState.Minimized;
            winControls.Children.Add(minBtn);

            Button maxBtn = CreateWinButton("□", false);
            // Toggles between maximized and normal; a minimized window cannot reach this button,
            // so only those two states matter.
            maxBtn.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            winControls.Children.Add(maxBtn);

            Button closeBtn = CreateWinButton("✕", true);
            closeBtn.Click += (s, e) => Close();
            winControls.Children.Add(closeBtn);

            Grid.SetColumn(winControls, 2);
            grid.Children.Add(winControls);

            _titleBar.Child = grid;
            return _titleBar;
        }

        private UIElement BuildToolbar()
        {
            _toolbar = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 9, 14, 9)
            };

            WrapPanel wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _driveCombo = CreateDarkComboBox(200);
            wrap.Children.Add(_driveCombo);

            _browseBtn = CreateToolbarButton("📁 Папка", false);
            _browseBtn.Margin = new Thickness(6, 0, 8, 0);
            _browseBtn.Click += OnBrowseFolderClick;
            wrap.Children.Add(_browseBtn);

            _scanBtn = CreateToolbarButton("⚡ Сканировать", true);
            _scanBtn.Margin = new Thickness(0, 0, 12, 0);
            // One button both starts and stops: a live _scanCts means a scan is running, so the
            // click cancels it; otherwise a new scan starts.
            _scanBtn.Click += (s, e) => { if (_scanCts != null) StopScan(); else StartScan(); };
            wrap.Children.Add(_scanBtn);

            _modeTreeBtn = CreateToolbarButton("✦ Дерево", true);
            _modeTreeBtn.Margin = new Thickness(0, 0, 4, 0);
            _modeTreeBtn.Click += (s, e) => SetViewMode(0);
            wrap.Children.Add(_modeTreeBtn);

            _modeSunburstBtn = CreateToolbarButton("◎ Кольцо", false);
            _modeSunburstBtn.Margin = new Thickness(0, 0, 4, 0);
            _modeSunburstBtn.Click += (s, e) => SetViewMode(1);
            wrap.Children.Add(_modeSunburstBtn);

            _modeCleanerBtn = CreateToolbarButton("🧹 Очистка", false);
            _modeCleanerBtn.Margin = new Thickness(0, 0, 4, 0);
            _modeCleanerBtn.Click += (s, e) => SetViewMode(2);
            wrap.Children.Add(_modeCleanerBtn);

            _modeRecentBtn = CreateToolbarButton("🕒 Последние", false);
            _modeRecentBtn.Margin = new Thickness(0, 0, 12, 0);
            _modeRecentBtn.ToolTip = "Последние добавленные файлы (от 1 МБ за 30 дней) и сравнение с прошлым сканированием";
            _modeRecentBtn.Click += (s, e) => SetViewMode(3);
            wrap.Children.Add(_modeRecentBtn);

            _smartToggleBtn = CreateToolbarButton("🎮 Умная: ВКЛ", true);
            _smartToggleBtn.Margin = new Thickness(0, 0, 8, 0);
            _smartToggleBtn.ToolTip = "Умная группировка Steam, Epic, Oculus VR, игр, профилей и программ";
            _smartToggleBtn.Click += (s, e) =>
            {
                // Flipping the mode rebuilds the active tree from _rawRoot through
                // ApplySmartOrRawView, which does nothing before the first scan; the label shows
                // which mode is now active.
                _isSmartMode = !_isSmartMode;
                _smartToggleBtn.Content = _isSmartMode ? "🎮 Умная: ВКЛ" : "📂 Папки";
                ApplySmartOrRawView();
            };
            wrap.Children.Add(_smartToggleBtn);

            _thresholdLabel = new TextBlock
            {
                Text = "Порог:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 5, 0),
                FontSize = 12
            };
            wrap.Children.Add(_thresholdLabel);

            _thresholdCombo = CreateDarkComboBox(118);
            _thresholdCombo.Margin = new Thickness(0, 0, 10, 0);
            // Tags are byte limits in binary units, e.g. 52428800 = 50 × 1024 × 1024 and
            // 1073741824 = 1024³; the Auto tag of 0 selects automatic limits.
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = "Авто", Tag = 0L });
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = ">= 50 МБ", Tag = 52428800L });
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = ">= 150 МБ", Tag = 157286400L });
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = ">= 500 МБ", Tag = 524288000L });
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = ">= 1 ГБ", Tag = 1073741824L });
            _thresholdCombo.Items.Add(new ComboBoxItem { Content = ">= 5 ГБ", Tag = 5368709120L });
            _thresholdCombo.SelectedIndex = 0;
            // The value is always stored, but the tree is rebuilt only when a scan result exists;
            // before that it just waits for the next build.
            _thresholdCombo.SelectionChanged += (s, e) =>
            {
                ComboBoxItem item = _thresholdCombo.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag is long)
                {
                    _thresholdBytes = (long)item.Tag;
                    if (_rawRoot != null) ApplySmartOrRawView();
                }
            };
            wrap.Children.Add(_thresholdCombo);

            _themeCombo = CreateDarkComboBox(158);
            _themeCombo.Margin = new Thickness(0, 0, 8, 0);
            _themeCombo.ItemTemplate = BuildThemeItemTemplate();
            _themeCombo.Items.Add(new ThemeChoice("Красная тема", AppThemeKind.Crimson, Color.FromRgb(255, 42, 82)));
            _themeCombo.Items.Add(new ThemeChoice("Чёрная тема", AppThemeKind.Black, Color.FromRgb(148, 163, 184)));
            _themeCombo.Items.Add(new ThemeChoice("Синяя тема", AppThemeKind.Blue, Color.FromRgb(45, 175, 255)));
            _themeCombo.Items.Add(new ThemeChoice("Зелёная тема", AppThemeKind.Green, Color.FromRgb(16, 205, 138)));
            // The current theme is preselected before SelectionChanged is attached, so the initial
            // selection does not call SetTheme; if no choice matches the palette kind, the first
            // item is picked instead.
            AppThemeKind current = ThemeManager.Current.Kind;
            for (int i = 0; i < _themeCombo.Items.Count; i++)
            {
                ThemeChoice choice = _themeCombo.Items[i] as ThemeChoice;
                if (choice != null && choice.Kind == current) { _themeCombo.SelectedIndex = i; break; }
            }
            if (_themeCombo.SelectedIndex < 0) _themeCombo.SelectedIndex = 0;
            _themeCombo.SelectionChanged += (s, e) =>
            {
                ThemeChoice choice = _themeCombo.SelectedItem as ThemeChoice;
                if (choice != null) ThemeManager.SetTheme(choice.Kind);
            };
            wrap.Children.Add(_themeCombo);

            _searchWrap = new Border
            {
                Height = 32,
                Width = 170,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid sw = new Grid();
            // Hit testing is off so clicks fall through the hint to the transparent TextBox added
            // after it; ApplyThemeToChrome finds the hint as the grid's first child.
            TextBlock searchHint = new TextBlock
            {
                Text = "🔍 Поиск...",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            _searchBox = new TextBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Each keystroke updates the tree view's filter and rebuilds both inspector lists; a
            // non-empty trimmed query turns the hub list into a recursive name search.
            _searchBox.TextChanged += (s, e) =>
            {
                _searchQuery = _searchBox.Text ?? "";
                searchHint.Visibility = string.IsNullOrEmpty(_searchQuery) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                _treeView.SetSearchQuery(_searchQuery);
                PopulateTopHubs();
                PopulateTopLargeFiles();
            };
            sw.Children.Add(searchHint);
            sw.Children.Add(_searchBox);
            _searchWrap.Child = sw;
            wrap.Children.Add(_searchWrap);

            _toolbar.Child = wrap;
            return _toolbar;
        }

        /// <summary>
        /// Builds the right panel as one scrolling stack: drive space, the selected-object card,
        /// top hubs, recent files and largest files. PopulateTopHubs and PopulateTopLargeFiles fill
        /// the three lists later.
        /// </summary>
        private UIElement BuildInspectorPanel()
        {
            _inspectorPanel = new Border
            {
                Margin = new Thickness(6, 8, 12, 8),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(14, 14, 8, 14)
            };

            ScrollViewer scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };

            StackPanel sp = new StackPanel();

            // 1. ВСЕГДА ВИДИМОЕ МЕСТО НА ДИСКЕ
            _hdrDriveSpace = CreateSectionHeader("МЕСТО НА ДИСКЕ");
            sp.Children.Add(_hdrDriveSpace);

            _driveSpaceCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 9, 10, 10),
                Margin = new Thickness(0, 6, 0, 12)
            };

            StackPanel driveStack = new StackPanel();
            _driveSpaceMainTb = new TextBlock
            {
                Text = "Свободно: —",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 14
            };
            driveStack.Children.Add(_driveSpaceMainTb);

            _driveSpaceSubTb = new TextBlock
            {
                Text = "Занято: —",
                FontSize = 11.5,
                Margin = new Thickness(0, 2, 0, 7)
            };
            driveStack.Children.Add(_driveSpaceSubTb);

            Grid driveGrid = new Grid { Height = 7 };
            _driveSpaceTrack = new Border { CornerRadius = new CornerRadius(3.5) };
            // Width starts at 0; UpdateDriveSpaceCard sets it in proportion to used space, with
            // 282 pixels meaning a full drive.
            _driveSpaceFill = new Border
            {
                CornerRadius = new CornerRadius(3.5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0
            };
            driveGrid.Children.Add(_driveSpaceTrack);
            driveGrid.Children.Add(_driveSpaceFill);
            driveStack.Children.Add(driveGrid);

            _driveSpaceCard.Child = driveStack;
            sp.Children.Add(_driveSpaceCard);

            // 2. ВЫБРАННЫЙ ОБЪЕКТ
            _hdrSelected = CreateSectionHeader("ВЫБРАННЫЙ ОБЪЕКТ");
            sp.Children.Add(_hdrSelected);

            _selCard = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 12)
            };

            StackPanel cardStack = new StackPanel();
            StackPanel nameRow = new StackPanel { Orientation = Orientation.Horizontal };

            _selIcon = new Image
            {
                Width = 36,
                Height = 36,
                Margin = new Thickness(0, 0, 10, 0)
            };
            RenderOptions.SetBitmapScalingMode(_selIcon, BitmapScalingMode.HighQuality);
            nameRow.Children.Add(_selIcon);

            StackPanel textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _selName = new TextBlock
            {
                Text = "Нет выбора",
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 13.5,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _selSize = new TextBlock
            {
                Text = "0 ГБ",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 13
            };
            // Hidden until the selected node carries a delta from the previous snapshot.
            _selDelta = new TextBlock
            {
                Text = "",
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11.5,
                Visibility = System.Windows.Visibility.Collapsed
            };
            textStack.Children.Add(_selName);
            textStack.Children.Add(_selSize);
            textStack.Children.Add(_selDelta);
            nameRow.Children.Add(textStack);
            cardStack.Children.Add(nameRow);

            _selPath = new TextBlock
            {
                Text = "Кликните по любому узлу или сектору",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 8)
            };
            cardStack.Children.Add(_selPath);

            WrapPanel btnWrap = new WrapPanel { Orientation = Orientation.Horizontal };

            _btnOpenExplorer = CreateSmallGhostButton("📂 Открыть");
            _btnOpenExplorer.Margin = new Thickness(0, 0, 5, 5);
            _btnOpenExplorer.Click += (s, e) => { if (_selectedNode != null) OpenNodeInExplorer(_selectedNode); };
            btnWrap.Children.Add(_btnOpenExplorer);

            _btnDrillInto = CreateSmallGhostButton("🔍 Войти");
            _btnDrillInto.Margin = new Thickness(0, 0, 5, 5);
            // Drill-in acts only on nodes with children, matching the enabled state OnNodeSelected
            // gives this button.
            _btnDrillInto.Click += (s, e) =>
            {
                if (_selectedNode != null && _selectedNode.Children.Count > 0) OnNodeDrillDown(_selectedNode);
            };
            btnWrap.Children.Add(_btnDrillInto);

            _btnDelete = CreateSmallGhostButton("🗑 В Корзину");
            _btnDelete.Margin = new Thickness(0, 0, 5, 5);
            _btnDelete.Click += (s, e) => { if (_selectedNode != null) DeleteNode(_selectedNode, false); };
            btnWrap.Children.Add(_btnDelete);

            _btnPermDelete = CreateSmallGhostButton("🔥 Навсегда");
            _btnPermDelete.Margin = new Thickness(0, 0, 0, 5);
            _btnPermDelete.Click += (s, e) => { if (_selectedNode != null) DeleteNode(_selectedNode, true); };
            btnWrap.Children.Add(_btnPermDelete);

            cardStack.Children.Add(btnWrap);
            _selCard.Child = cardStack;
            sp.Children.Add(_selCard);

            _hdrTopHubs = CreateSectionHeader("КУДА УХОДИТ ПАМЯТЬ (ТОП)");
            sp.Children.Add(_hdrTopHubs);

            _topHubsList = new StackPanel { Margin = new Thickness(0, 6, 0, 14) };
            sp.Children.Add(_topHubsList);

            _hdrRecentFiles = CreateSectionHeader("🕒 ПОСЛЕДНИЕ ДОБАВЛЕННЫЕ (≥ 1 МБ)");
            sp.Children.Add(_hdrRecentFiles);

            _recentFilesList = new StackPanel { Margin = new Thickness(0, 6, 0, 14) };
            sp.Children.Add(_recentFilesList);

            _hdrTopFiles = CreateSectionHeader("КРУПНЕЙШИЕ ФАЙЛЫ");
            sp.Children.Add(_hdrTopFiles);

            _topFilesList = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            sp.Children.Add(_topFilesList);

            scroller.Content = sp;
            _inspectorPanel.Child = scroller;
            return _inspectorPanel;
        }

        /// <summary>
        /// The dark translucent layer covers only the visualization cell because it is added to
        /// vizContainer; it stays collapsed until StartScan shows it.
        /// </summary>
        private Border BuildScanOverlay()
        {
            Border overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(195, 8, 4, 9)),
                Visibility = System.Windows.Visibility.Collapsed
            };

            _scanBox = new Border
            {
                Width = 440,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(22)
            };

            StackPanel sp = new StackPanel();

            _scanProgressTitle = new TextBlock
            {
                Text = "Сканирование диска...",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 15,
                Margin = new Thickness(0, 0, 0, 8)
            };
            sp.Children.Add(_scanProgressTitle);

            Grid barGrid = new Grid { Height = 8, Margin = new Thickness(0, 4, 0, 10) };
            barGrid.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromArgb(80, 90, 90, 110)) });
            // The fill starts at 40 pixels; the progress callback later cycles its width as an
            // activity pulse, not as a percentage.
            _scanProgressFill = new Border { CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 40 };
            barGrid.Children.Add(_scanProgressFill);
            sp.Children.Add(barGrid);

            _scanProgressStats = new TextBlock
            {
                Text = "0.0 ГБ • 0 файлов",
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 4)
            };
            sp.Children.Add(_scanProgressStats);

            _scanProgressPath = new TextBlock
            {
                Text = "",
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            sp.Children.Add(_scanProgressPath);

            _scanBox.Child = sp;
            overlay.Child = _scanBox;
            return overlay;
        }

        private UIElement BuildStatusBar()
        {
            _statusBar = new Border
            {
                Height = 28,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 0, 14, 0)
            };

            _statusTb = new TextBlock
            {
                Text = "Готов",
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            _statusBar.Child = _statusTb;

            return _statusBar;
        }

        /// <summary>
        /// Rebuilds every themed brush from ThemeManager.Current and reads the layout fields, so it
        /// must not run before BuildRootLayout. Mode-button styles come from _viewMode and
        /// _isSmartMode, so the highlighted state survives a theme switch. The inspector lists are
        /// rebuilt because their rows take colors when created.
        /// </summary>
        private void ApplyThemeToChrome()
        {
            AppThemePalette p = ThemeManager.Current;
            Background = new SolidColorBrush(p.WindowBg);
            Foreground = new SolidColorBrush(p.TextPrimary);

            _outerBorder.BorderBrush = new SolidColorBrush(p.BorderSubtle);

            _titleBar.Background = new LinearGradientBrush(p.TitleTop, p.TitleBot, 0);
            _titleBar.BorderBrush = new SolidColorBrush(p.BorderSubtle);

            _logoDot.Background = new RadialGradientBrush(p.AccentBright, p.Accent);
            // Light palettes get no glow; dark ones get an unoffset drop shadow in the accent
            // color.
            _logoDot.Effect = p.IsLight ? null : new DropShadowEffect { Color = p.Accent, BlurRadius = 12, ShadowDepth = 0 };

            _brandTitleTb.Foreground = new SolidColorBrush(p.TextPrimary);
            // Alpha 45 over the accent color gives a faint tint behind the brand tag.
            _brandTag.Background = new SolidColorBrush(Color.FromArgb(45, p.Accent.R, p.Accent.G, p.Accent.B));
            _brandTag.BorderBrush = new SolidColorBrush(p.BorderAccent);
            _brandTagTb.Foreground = new SolidColorBrush(p.IsLight ? p.AccentDark : p.AccentBright);

            for (int i = 0; i < _winControlButtons.Count; i++)
            {
                _winControlButtons[i].Foreground = new SolidColorBrush(p.TextPrimary);
            }

            _toolbar.Background = new SolidColorBrush(p.ToolbarBg);
            _toolbar.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            _thresholdLabel.Foreground = new SolidColorBrush(p.TextSecondary);

            _vizFrame.Background = new SolidColorBrush(p.VizBg);
            _vizFrame.BorderBrush = new SolidColorBrush(p.BorderSubtle);

            _crumbBar.Background = new SolidColorBrush(Color.FromArgb(220, p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B));
            _crumbBar.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            _breadcrumbTb.Foreground = new SolidColorBrush(p.TextPrimary);

            _inspectorPanel.Background = new SolidColorBrush(p.PanelBg);
            _inspectorPanel.BorderBrush = new SolidColorBrush(p.BorderSubtle);

            _driveSpaceCard.Background = new SolidColorBrush(p.CardBgTop);
            _driveSpaceCard.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            _driveSpaceTrack.Background = new SolidColorBrush(Color.FromArgb(75, p.TextSecondary.R, p.TextSecondary.G, p.TextSecondary.B));
            _driveSpaceFill.Background = new LinearGradientBrush(p.Accent, p.AccentBright, 0);
            _driveSpaceSubTb.Foreground = new SolidColorBrush(p.TextSecondary);

            _selCard.Background = new SolidColorBrush(p.CardBgTop);
            _selCard.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            _selName.Foreground = new SolidColorBrush(p.TextPrimary);
            _selSize.Foreground = new SolidColorBrush(p.AccentBright);
            _selPath.Foreground = new SolidColorBrush(p.TextSecondary);

            _hdrDriveSpace.Foreground = new SolidColorBrush(p.AccentBright);
            _hdrSelected.Foreground = new SolidColorBrush(p.AccentBright);
            _hdrTopHubs.Foreground = new SolidColorBrush(p.AccentBright);
            _hdrRecentFiles.Foreground = new SolidColorBrush(p.AccentBright);
            _hdrTopFiles.Foreground = new SolidColorBrush(p.AccentBright);

            // Recomputes the drive card from the selected path; the free-space text color is
            // chosen from the percentage, not from the palette.
            UpdateDriveSpaceCard(GetSelectedScanPath());

            _statusBar.Background = new SolidColorBrush(p.TitleBot);
            _statusBar.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            _statusTb.Foreground = new SolidColorBrush(p.TextSecondary);

            // Built from the RGB parts only, so the scan box is fully opaque even if the card
            // color has transparency.
            _scanBox.Background = new SolidColorBrush(Color.FromRgb(p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B));
            _scanBox.BorderBrush = new SolidColorBrush(p.BorderAccent);
            _scanProgressTitle.Foreground = new SolidColorBrush(p.TextPrimary);
            _scanProgressStats.Foreground = new SolidColorBrush(p.AccentBright);
            _scanProgressPath.Foreground = new SolidColorBrush(p.TextSecondary);
            _scanProgressFill.Background = new LinearGradientBrush(p.Accent, p.AccentBright, 0);

            ApplyToolbarButtonStyle(_browseBtn, false);
            ApplyToolbarButtonStyle(_scanBtn, true);
            ApplyToolbarButtonStyle(_smartToggleBtn, _isSmartMode);
            ApplyToolbarButtonStyle(_modeTreeBtn, _viewMode == 0);
            ApplyToolbarButtonStyle(_modeSunburstBtn, _viewMode == 1);
            ApplyToolbarButtonStyle(_modeCleanerBtn, _viewMode == 2);
            ApplyToolbarButtonStyle(_modeRecentBtn, _viewMode == 3);

            StyleSmallButton(_backBtn, false);
            StyleSmallButton(_resetViewBtn, false);
            StyleSmallButton(_btnOpenExplorer, false);
            StyleSmallButton(_btnDrillInto, false);
            StyleSmallButton(_btnDelete, false);
            StyleSmallButton(_btnPermDelete, true);

            // Colors are fixed inside the combo templates rather than bound, so each combo gets a
            // freshly built template.
            RestyleCombo(_driveCombo);
            RestyleCombo(_thresholdCombo);
            RestyleCombo(_themeCombo);

            if (_searchWrap != null && _searchBox != null)
            {
                _searchWrap.Background = new SolidColorBrush(Color.FromRgb(p.CardBgBot.R, p.CardBgBot.G, p.CardBgBot.B));
                _searchWrap.BorderBrush = new SolidColorBrush(p.BorderSubtle);
                _searchBox.Foreground = new SolidColorBrush(p.TextPrimary);
                _searchBox.CaretBrush = new SolidColorBrush(p.AccentBright);
                Grid sw = _searchWrap.Child as Grid;
                // The hint is found by position, relying on BuildToolbar adding it before the
                // TextBox.
                if (sw != null && sw.Children.Count > 0 && sw.Children[0] is TextBlock)
                {
                    ((TextBlock)sw.Children[0]).Foreground = new SolidColorBrush(p.TextSecondary);
                }
            }

            PopulateTopHubs();
            PopulateTopLargeFiles();
        }

        // --- ДИНАМИЧЕСКИЙ БЛОК ФИЗИЧЕСКОГО СВОБОДНОГО МЕСТА НА ДИСКЕ ---
        private void UpdateDriveSpaceCard(string scanPath)
        {
            // Reads the volume holding scanPath and fills the card; any exception leaves the card
            // as it was.
            try
            {
                // Empty paths fall back to C:\, and so does a relative path, whose root comes back
                // empty.
                if (string.IsNullOrEmpty(scanPath)) scanPath = "C:\\";
                string root = Path.GetPathRoot(scanPath);
                if (string.IsNullOrEmpty(root)) root = "C:\\";

                DriveInfo di = new DriveInfo(root);
                // A drive that is not ready or reports zero size leaves the card unchanged, which
                // also prevents the divisions below from dividing by zero.
                if (!di.IsReady || di.TotalSize <= 0) return;

                long free = di.TotalFreeSpace;
                long total = di.TotalSize;
                long used = Math.Max(0, total - free);
                // Example: 500 GB total with 40 GB free gives used 460 GB, fraction 0.92 and
                // freePct 8, so the text turns red (below 10) and the bar is 282 × 0.92 ≈ 259.4
                // pixels. The 0.02 floor keeps a visible sliver on a nearly empty drive, and the
                // percentage text uses the same clamped fraction.
                double fraction = Math.Max(0.02, Math.Min(1.0, (double)used / total));
                double freePct = 100.0 * free / total;

                _driveSpaceMainTb.Text = string.Format("Свободно на {0}: {1}", root.TrimEnd('\\'), SizeFormatter.Format(free));
                _driveSpaceMainTb.Foreground = new SolidColorBrush(freePct < 10 ? Color.FromRgb(255, 95, 115) : Color.FromRgb(72, 222, 148));
                _driveSpaceSubTb.Text = string.Format("Занято {0} из {1} ({2:0.0}%)", SizeFormatter.Format(used), SizeFormatter.Format(total), fraction * 100.0);
                _driveSpaceFill.Width = 282.0 * fraction;
            }
            catch { /* безопасный fallback */ }
        }

        /// <summary>
        /// Lists only ready drives, labelled with their used space; each Tag holds the root
        /// directory path that GetSelectedScanPath returns. Clearing first also drops any folders
        /// added through Browse.
        /// </summary>
        private void PopulateDrives()
        {
            _driveCombo.Items.Clear();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo di in drives)
            {
                if (di.IsReady)
                {
                    long used = Math.Max(0, di.TotalSize - di.TotalFreeSpace);
                    string label = string.IsNullOrEmpty(di.VolumeLabel) ? "Диск" : di.VolumeLabel;
                    string text = string.Format("{0} ({1}) — {2}", di.Name.TrimEnd('\\'), label, SizeFormatter.Format(used));
                    _driveCombo.Items.Add(new ComboBoxItem { Content = text, Tag = di.RootDirectory.FullName });
                }
            }
            // The first ready drive becomes the default scan target; with no ready drives the
            // combo stays empty and scans fall back to C:\.
            if (_driveCombo.Items.Count > 0) _driveCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Each confirmed pick adds a new combo item, even for a folder already listed, selects it
        /// and starts a scan. If a scan is already running, StartScan returns at once, and the
        /// folder is scanned the next time a scan starts.
        /// </summary>
        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Выберите папку для сканирования";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string selected = dialog.SelectedPath;
                ComboBoxItem newItem = new ComboBoxItem { Content = "📁 " + selected, Tag = selected };
                _driveCombo.Items.Add(newItem);
                _driveCombo.SelectedItem = newItem;
                StartScan();
            }
        }

        /// <summary>
        /// Falls back to C:\ when nothing is selected or the Tag is not a string.
        /// </summary>
        private string GetSelectedScanPath()
        {
            ComboBoxItem item = _driveCombo.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag is string) return (string)item.Tag;
            return "C:\\";
        }

        private void StartScan()
        {
            // Guard against overlapping scans; _scanCts stays set until the completion callback
            // clears it.
            if (_scanCts != null) return;

            string targetPath = GetSelectedScanPath();
            _scanCts = new CancellationTokenSource();
            CancellationToken token = _scanCts.Token;

            _scanBtn.Content = "⏹ Стоп";
            _scanOverlay.Visibility = System.Windows.Visibility.Visible;
            _scanProgressTitle.Text = "Быстрое Win32-сканирование: " + targetPath;
            _statusTb.Text = "Идёт сканирование " + targetPath + "...";

            Stopwatch sw = Stopwatch.StartNew();
            // A fresh engine per scan, so its large-file lists always describe the latest full
            // scan.
            _engine = new DiskScannerEngine();

            // Changed only inside the dispatched UI callbacks, so every read and write happens on
            // the UI thread although the closure is created here.
            double pulse = 0;

            Task.Run(() =>
            {
                // Loaded on the worker before SaveSnapshot below, so deltas compare the new tree
                // with what an earlier run stored for this path.
                _prevSnapshot = SnapshotManager.LoadPrevious(targetPath);

                // The engine calls this callback from the worker; each call queues a UI update
                // with BeginInvoke, so the scan never waits on the UI thread.
                DiskNode scanned = _engine.Scan(targetPath, token, (ScanProgressInfo info) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Pulse steps by 30 and wraps at 340, e.g. 330 → 360 % 340 = 20, so the
                        // fill width cycles between about 45 and 375 pixels.
                        pulse = (pulse + 30.0) % 340.0;
                        _scanProgressFill.Width = 45.0 + pulse;
                        _scanProgressStats.Text = string.Format("{0}  •  {1:N0} файлов  •  {2:N0} папок",
                            SizeFormatter.Format(info.TotalBytesScanned),
                            info.FilesScanned,
                            info.FoldersScanned);
                        _scanProgressPath.Text = info.CurrentPath ?? "";
                    }));
                });

                // A null result counts as cancellation: nothing is saved, and the status line says
                // the scan was cancelled.
                if (scanned != null)
                {
                    // Deltas are applied before saving, so the tree shown afterwards carries the
                    // change since the previous run.
                    if (_prevSnapshot != null) SnapshotManager.ApplyDeltas(scanned, _prevSnapshot);
                    SnapshotManager.SaveSnapshot(targetPath, scanned);
                }

                sw.Stop();

                // Completion runs on the UI thread; it fires after both normal finish and
                // cancellation.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Clearing _scanCts here, on the UI thread, re-arms both the scan button and
                    // StartScan's guard.
                    _scanCts = null;
                    _scanBtn.Content = "⚡ Сканировать";
                    _scanOverlay.Visibility = System.Windows.Visibility.Collapsed;

                    if (scanned != null)
                    {
                        // The new raw tree replaces the old one; ApplySmartOrRawView also clears
                        // the back stack and selects the new root.
                        _rawRoot = scanned;
                        ApplySmartOrRawView();
                        PopulateTopLargeFiles();
                        UpdateDriveSpaceCard(targetPath);
                        _recentView.SetData(_engine.RecentLargeFiles, _rawRoot, _prevSnapshot);

                        string deltaInfo = "";
                        // The delta part is added only when a previous snapshot exists and the
                        // root actually has a delta.
                        if (_prevSnapshot != null && scanned.HasDelta)
                        {
                            deltaInfo = string.Format("  •  С прошлого раза ({0:dd.MM HH:mm}): {1}",
                                _prevSnapshot.Timestamp,
                                SizeFormatter.FormatSignedDelta(scanned.DeltaBytes));
                        }

                        _statusTb.Text = string.Format("Готово за {0:0.0} сек • {1} ({2:N0} файлов){3}",
                            sw.Elapsed.TotalSeconds,
                            SizeFormatter.Format(scanned.SizeBytes),
                            scanned.FileCount,
                            deltaInfo);
                    }
                    else
                    {
                        _statusTb.Text = "Сканирование отменено";
                    }
                }));
            });
        }

        /// <summary>
        /// Only requests cancellation; the overlay, button text and _scanCts are reset by
        /// StartScan's completion callback once the engine returns.
        /// </summary>
        private void StopScan()
        {
            if (_scanCts != null)
            {
                _scanCts.Cancel();
                _statusTb.Text = "Остановка сканирования...";
            }
        }

        /// <summary>
        /// Rebuilds the displayed tree from _rawRoot in the current mode and resets navigation to
        /// the new root; does nothing before the first scan.
        /// </summary>
        private void ApplySmartOrRawView()
        {
            if (_rawRoot == null) return;
            _backStack.Clear();

            if (_isSmartMode)
            {
                _smartRoot = DiskScannerEngine.BuildSmartCosmicTree(_rawRoot, _thresholdBytes);
                _activeRoot = _smartRoot;
            }
            else
            {
                // Example: with Auto and a 30 GB root, 30 GB / 300 = 100 MB beats the 50 MB floor;
                // with a 6 GB root, 20 MB loses, so 50 MB applies.
                long limit = _thresholdBytes > 0 ? _thresholdBytes : Math.Max(50L * 1024 * 1024, _rawRoot.SizeBytes / 300);
                _activeRoot = BuildThresholdFilteredRaw(_rawRoot, null, limit);
            }

            SetCurrentViewRoot(_activeRoot);
        }

        // Копия дерева по порогу размера; остаток собирается в группу «Прочее»
        private DiskNode BuildThresholdFilteredRaw(DiskNode src, DiskNode parent, long threshold)
        {
            // Copies the source node's scalar fields so filtering never changes _rawRoot; Parent
            // links point into the copy, and breadcrumbs and GoUpLevel follow them.
            DiskNode node = new DiskNode
            {
                Name = src.Name,
                DisplayName = src.DisplayName,
                FullPath = src.FullPath,
                SizeBytes = src.SizeBytes,
                DeltaBytes = src.DeltaBytes,
                HasDelta = src.HasDelta,
                IsDirectory = src.IsDirectory,
                Category = src.Category,
                Parent = parent,
                FileCount = src.FileCount,
                FolderCount = src.FolderCount
            };

            long containedSum = 0;
            List<DiskNode> tail = new List<DiskNode>();

            for (int i = 0; i < src.Children.Count; i++)
            {
                DiskNode child = src.Children[i];
                // Buckets already in the source are skipped; their bytes end up in this level's
                // remainder instead.
                if (child.IsOtherBucket) continue;

                // At most 14 children are kept, in the source's order among those at or above the
                // threshold; qualifying children after the 14th go to the tail like small ones.
                if (node.Children.Count < 14 && child.SizeBytes >= threshold)
                {
                    node.Children.Add(BuildThresholdFilteredRaw(child, node, threshold));
                    containedSum += child.SizeBytes;
                }
                else if (child.SizeBytes > 0)
                {
                    // Only non-empty leftovers reach the tail, so zero-byte children vanish from
                    // the copy.
                    tail.Add(child);
                }
            }

            // Remainder covers everything in the node not held by kept children: the tail items
            // plus any bytes not represented by child nodes.
            long rest = Math.Max(0, node.SizeBytes - containedSum);
            // A bucket appears only on directories, and only when the remainder reaches max(10 MB,
            // threshold / 4); e.g. a 100 MB threshold needs 25 MB of leftovers, and a 20 MB
            // threshold needs 10 MB.
            if (node.IsDirectory && rest >= Math.Max(10L * 1024 * 1024, threshold / 4))
            {
                // The bucket reuses the folder's FullPath, so a path check cannot tell it from the
                // folder; OnNodeSelected uses IsOtherBucket to block deleting it.
                DiskNode other = new DiskNode
                {
                    Name = "Прочее / мелкие файлы",
                    DisplayName = "Прочее / мелкие файлы",
                    FullPath = node.FullPath,
                    SizeBytes = rest,
                    IsDirectory = true,
                    IsOtherBucket = true,
                    IsVirtualGroup = true,
                    Category = NodeCategory.OtherBucket,
                    Parent = node
                };

                // Largest leftovers first; at most 25 become bucket children, each filtered
                // recursively with a fixed 5 MB threshold instead of the caller's.
                tail.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
                int limit = Math.Min(25, tail.Count);
                for (int i = 0; i < limit; i++)
                {
                    other.Children.Add(BuildThresholdFilteredRaw(tail[i], other, 5L * 1024 * 1024));
                }

                // The name gets a count only when the bucket has listed children; an empty one
                // keeps the plain name.
                if (other.Children.Count > 0) other.DisplayName = string.Format("Прочее / мелкие ({0})", other.Children.Count);
                node.Children.Add(other);
            }

            return node;
        }

        /// <summary>
        /// The only place that changes what both views show; it also selects the new root so the
        /// inspector describes it, then refreshes the breadcrumb and the hub list for that level.
        /// </summary>
        private void SetCurrentViewRoot(DiskNode root)
        {
            _activeRoot = root;
            _treeView.SetRoot(root);
            _sunburstView.SetRoot(root);
            OnNodeSelected(root);
            UpdateBreadcrumb();
            PopulateTopHubs();
        }

        /// <summary>
        /// For modes 0–3 exactly one of the four controls is visible; any other value hides all
        /// four.
        /// </summary>
        private void SetViewMode(int mode)
        {
            if (mode <= 1) _lastMainMode = mode;
            _viewMode = mode;
            _treeView.Visibility = mode == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _sunburstView.Visibility = mode == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _cleanerView.Visibility = mode == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _recentView.Visibility = mode == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Breadcrumb navigation applies only to the tree and ring, so the bar is hidden in
            // modes 2 and 3.
            _crumbBar.Visibility = mode >= 2 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            _resetViewBtn.Visibility = mode == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ApplyToolbarButtonStyle(_modeTreeBtn, mode == 0);
            ApplyToolbarButtonStyle(_modeSunburstBtn, mode == 1);
            ApplyToolbarButtonStyle(_modeCleanerBtn, mode == 2);
            ApplyToolbarButtonStyle(_modeRecentBtn, mode == 3);

            // The cleaner's analysis runs on its first opening only; later visits show its
            // existing state.
            if (mode == 2 && !_cleanerInitialized)
            {
                _cleanerInitialized = true;
                _cleanerView.RunAnalyze();
            }
            // The recent view is refreshed on every visit once a scan has run, picking up
            // incremental changes made since.
            if (mode == 3 && _engine != null)
            {
                _recentView.SetData(_engine.RecentLargeFiles, _rawRoot, _prevSnapshot);
            }

            UpdateBreadcrumb();
        }

        /// <summary>
        /// Stores the selection and fills the card; a null node clears _selectedNode but leaves the
        /// card text as it was.
        /// </summary>
        private void OnNodeSelected(DiskNode node)
        {
            _selectedNode = node;
            if (node == null) return;

            _selIcon.Source = IconHelper.GetNodeIcon(node);
            _selName.Text = node.DisplayName ?? node.Name;
            // The percentage comes from the node's PercentOfParent, so it is relative to the
            // parent in whichever tree the node belongs to.
            _selSize.Text = string.Format("{0} ({1:0.0}% от родителя)", SizeFormatter.Format(node.SizeBytes), node.PercentOfParent);
            _selPath.Text = string.IsNullOrEmpty(node.FullPath) ? "Виртуальная группа" : node.FullPath;

            if (node.HasDelta)
            {
                _selDelta.Visibility = System.Windows.Visibility.Visible;
                _selDelta.Text = "С прошлого скана: " + SizeFormatter.FormatSignedDelta(node.DeltaBytes);
                // Growth, including zero, shows in orange; shrinkage shows in green.
                _selDelta.Foreground = new SolidColorBrush(node.DeltaBytes >= 0
                    ? Color.FromRgb(255, 165, 65)
                    : Color.FromRgb(75, 220, 145));
            }
            else
            {
                _selDelta.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Existence is checked on disk at selection time, so nodes without a path and items
            // removed since the scan disable Open.
            bool pathExists = !string.IsNullOrEmpty(node.FullPath) && (Directory.Exists(node.FullPath) || File.Exists(node.FullPath));
            _btnOpenExplorer.IsEnabled = pathExists;
            _btnOpenExplorer.Opacity = pathExists ? 1.0 : 0.35;

            _btnDrillInto.IsEnabled = node.Children.Count > 0;
            _btnDrillInto.Opacity = node.Children.Count > 0 ? 1.0 : 0.35;

            // Удаление и на папки, и на файлы; только защищённые маркеры удалить нельзя
            bool canDelete = pathExists && !node.IsOtherBucket && !node.IsVirtualGroup && node.Parent != null;
            // Because Parent must be non-null, the scan root itself can never be deleted from the
            // inspector.
            _btnDelete.IsEnabled = canDelete;
            _btnDelete.Opacity = canDelete ? 1.0 : 0.35;
            _btnPermDelete.IsEnabled = canDelete;
            _btnPermDelete.Opacity = canDelete ? 1.0 : 0.35;
        }

        /// <summary>
        /// Leaf nodes are ignored. The current root is pushed only when it differs from the target,
        /// so drilling into the node already shown adds no duplicate back entry.
        /// </summary>
        private void OnNodeDrillDown(DiskNode node)
        {
            if (node == null || node.Children.Count == 0) return;
            if (_activeRoot != null && !ReferenceEquals(_activeRoot, node)) _backStack.Push(_activeRoot);
            SetCurrentViewRoot(node);
        }

        /// <summary>
        /// Back means three things, tried in order: leave cleaner or recent for the last main view;
        /// otherwise pop the drill history; otherwise climb to the tree parent, which covers roots
        /// reached without drilling.
        /// </summary>
        private void GoUpLevel()
        {
            if (_viewMode >= 2)
            {
                SetViewMode(_lastMainMode);
                return;
            }
            if (_backStack.Count > 0)
            {
                DiskNode prev = _backStack.Pop();
                SetCurrentViewRoot(prev);
            }
            else if (_activeRoot != null && _activeRoot.Parent != null)
            {
                SetCurrentViewRoot(_activeRoot.Parent);
            }
        }

        private void UpdateBreadcrumb()
        {
            // Walks Parent links up to the top, then reverses; e.g. "C:" → "Users" → "Docs"
            // renders as "C:  ›  Users  ›  Docs".
            if (_activeRoot == null) return;

            List<string> parts = new List<string>();
            DiskNode cur = _activeRoot;
            while (cur != null)
            {
                parts.Add(cur.DisplayName ?? cur.Name);
                cur = cur.Parent;
            }
            parts.Reverse();
            _breadcrumbTb.Text = string.Join("  ›  ", parts.ToArray());

            // Mirrors the three cases GoUpLevel handles, so the button is enabled exactly when
            // Back would do something.
            bool back = _viewMode >= 2 || _backStack.Count > 0 || _activeRoot.Parent != null;
            _backBtn.IsEnabled = back;
            _backBtn.Opacity = back ? 1.0 : 0.35;
        }

        /// <summary>
        /// Clears first, so the list is empty before any scan. Candidates come from the active
        /// root, are sorted by size descending, and the top 12 are shown with drill-down allowed.
        /// </summary>
        private void PopulateTopHubs()
        {
            _topHubsList.Children.Clear();
            if (_activeRoot == null) return;

            string q = (_searchQuery ?? "").Trim();
            List<DiskNode> list = new List<DiskNode>();
            CollectSearchOrHubs(_activeRoot, q, list);

            list.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            int shown = Math.Min(12, list.Count);
            for (int i = 0; i < shown; i++)
            {
                _topHubsList.Children.Add(CreateInspectorRow(list[i], true));
            }
        }

        /// <summary>
        /// Two modes. With an empty query it lists the root's direct non-bucket children, and for
        /// hub categories also up to their first five children; a skipped bucket still uses one of
        /// those five positions. With a query it searches the whole subtree for case-insensitive
        /// substring matches.
        /// </summary>
        private static void CollectSearchOrHubs(DiskNode root, string q, List<DiskNode> outList)
        {
            if (string.IsNullOrEmpty(q))
            {
                for (int i = 0; i < root.Children.Count; i++)
                {
                    DiskNode child = root.Children[i];
                    if (child.IsOtherBucket) continue;

                    outList.Add(child);
                    if (child.Category == NodeCategory.SteamHub || child.Category == NodeCategory.GameHub)
                    {
                        for (int j = 0; j < child.Children.Count && j < 5; j++)
                        {
                            if (!child.Children[j].IsOtherBucket) outList.Add(child.Children[j]);
                        }
                    }
                }
                return;
            }

            for (int i = 0; i < root.Children.Count; i++)
            {
                DiskNode child = root.Children[i];
                if ((child.DisplayName ?? child.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    outList.Add(child);
                // Descent stops once 40 matches are collected, but the check runs before each
                // descent, so the count can go past 40; the caller shows only 12.
                if (child.Children.Count > 0 && outList.Count < 40) CollectSearchOrHubs(child, q, outList);
            }
        }

        /// <summary>
        /// Fills both file lists from the last engine; before any scan both stay empty. Up to 6
        /// recent files and up to 12 largest files are shown, with a placeholder line for an empty
        /// list; rows are built without drill-down, so a double-click opens Explorer.
        /// </summary>
        private void PopulateTopLargeFiles()
        {
            _topFilesList.Children.Clear();
            _recentFilesList.Children.Clear();
            if (_engine == null) return;

            AppThemePalette p = ThemeManager.Current;

            if (_engine.RecentLargeFiles != null)
            {
                int recentShown = Math.Min(6, _engine.RecentLargeFiles.Count);
                if (recentShown == 0)
                {
                    _recentFilesList.Children.Add(new TextBlock
                    {
                        Text = "Недавних файлов ≥ 1 МБ нет",
                        Foreground = new SolidColorBrush(p.TextSecondary),
                        FontSize = 11.5
                    });
                }
                else
                {
                    for (int i = 0; i < recentShown; i++)
                    {
                        _recentFilesList.Children.Add(CreateInspectorRow(_engine.RecentLargeFiles[i], false));
                    }
                }
            }

            // A null TopLargeFiles leaves the recent list already filled and the largest-files
            // list empty, with no placeholder.
            if (_engine.TopLargeFiles == null) return;

            int shown = Math.Min(12, _engine.TopLargeFiles.Count);
            if (shown == 0)
            {
                _topFilesList.Children.Add(new TextBlock
                {
                    Text = "Файлов крупнее 150 МБ не найдено",
                    Foreground = new SolidColorBrush(p.TextSecondary),
                    FontSize = 11.5
                });
                return;
            }

            for (int i = 0; i < shown; i++)
            {
                _topFilesList.Children.Add(CreateInspectorRow(_engine.TopLargeFiles[i], false));
            }
        }

        /// <summary>
        /// Builds one clickable row with icon, trimmed name and size in a three-column grid. Colors
        /// are read from the palette at creation time, which is why theme changes rebuild the
        /// lists.
        /// </summary>
        private UIElement CreateInspectorRow(DiskNode node, bool allowDrill)
        {
            AppThemePalette p = ThemeManager.Current;

            Border row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(p.CardBgTop),
                BorderBrush = new SolidColorBrush(p.BorderSubtle),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 5),
                Cursor = Cursors.Hand,
                ToolTip = node.FullPath
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Image icon = new Image
            {
                Source = IconHelper.GetNodeIcon(node),
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            TextBlock nameTb = new TextBlock
            {
                Text = node.DisplayName ?? node.Name,
                Foreground = new SolidColorBrush(p.TextPrimary),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 0, 6, 0)
            };
            Grid.SetColumn(nameTb, 1);
            grid.Children.Add(nameTb);

            TextBlock sizeTb = new TextBlock
            {
                Text = SizeFormatter.Format(node.SizeBytes),
                Foreground = new SolidColorBrush(p.AccentBright),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sizeTb, 2);
            grid.Children.Add(sizeTb);

            row.Child = grid;

            var capturedNode = node;
            // Hover handlers reuse the palette captured at creation, so a row keeps its original
            // theme until the list is rebuilt.
            row.MouseEnter += (s_, _) => { row.BorderBrush = new SolidColorBrush(p.BorderAccent); };
            row.MouseLeave += (s_, _) => { row.BorderBrush = new SolidColorBrush(p.BorderSubtle); };
            // The first click of a double-click already selects. On the second click, nodes with
            // children drill in when allowed, and everything else opens in Explorer.
            row.MouseLeftButtonDown += (s, e) =>
            {
                OnNodeSelected(capturedNode);
                if (e.ClickCount == 2)
                {
                    if (allowDrill && capturedNode.Children.Count > 0) OnNodeDrillDown(capturedNode);
                    else OpenNodeInExplorer(capturedNode);
                }
            };

            return row;
        }

        private void OpenNodeInExplorer(DiskNode node)
        {
            // Nodes without a path, such as virtual groups, are ignored.
            if (node == null || string.IsNullOrEmpty(node.FullPath)) return;

            try
            {
                // The /select, switch opens the containing folder with the file highlighted;
                // quoting keeps paths with spaces intact.
                if (File.Exists(node.FullPath))
                {
                    // Открываем папку, подсвечивая сам файл
                    Process.Start("explorer.exe", string.Format("/select,\"{0}\"", node.FullPath));
                }
                else if (Directory.Exists(node.FullPath))
                {
                    // A path that is neither file nor folder any more does nothing.
                    Process.Start("explorer.exe", string.Format("\"{0}\"", node.FullPath));
                }
            }
            catch (Exception ex)
            {
                // Launch failures are shown to the user instead of propagating out of the click
                // handler.
                MessageBox.Show("Не удалось открыть путь: " + ex.Message, "Rennedex Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Confirms with the user, deletes on a worker thread, offers an elevated retry on access
        /// errors, then patches _rawRoot and rebuilds the view on the UI thread.
        /// </summary>
        private void DeleteNode(DiskNode node, bool permanent)
        {
            if (node == null || string.IsNullOrEmpty(node.FullPath)) return;

            string title = permanent ? "Удаление НАВСЕГДА" : "Удаление в Корзину";
            string msg = permanent
                ? string.Format("Удалить БЕЗВОЗВРАТНО (минуя Корзину)?\nВосстановить файл будет невозможно!\n\n{0}\nРазмер: {1}", node.FullPath, SizeFormatter.Format(node.SizeBytes))
                : string.Format("Отправить в Корзину?\n\n{0}\nРазмер: {1}", node.FullPath, SizeFormatter.Format(node.SizeBytes));

            // Permanent deletes use the error icon; any answer but Yes stops before the disk is
            // touched.
            MessageBoxResult res = MessageBox.Show(msg, title, MessageBoxButton.YesNo, permanent ? MessageBoxImage.Error : MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            string targetPath = node.FullPath;
            // The parent folder is computed before deleting; trailing backslashes are trimmed
            // first, so D:\Games\ yields D:\ rather than D:\Games.
            string parentDir = Path.GetDirectoryName(targetPath.TrimEnd('\\'));
            Stopwatch sw = Stopwatch.StartNew();
            _statusTb.Text = "Удаление и быстрое обновление ветки...";

            Task.Run(() =>
            {
                string deleteError = null;
                bool accessDenied = false;
                try
                {
                    if (File.Exists(targetPath))
                    {
                        // A permanent file delete resets attributes first so read-only files can
                        // be removed; the recycle path goes through the Visual Basic file-system
                        // API with only error dialogs shown.
                        if (permanent) { File.SetAttributes(targetPath, FileAttributes.Normal); File.Delete(targetPath); }
                        else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(targetPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    }
                    else if (Directory.Exists(targetPath))
                    {
                        if (permanent) DeleteDirectoryForceAttributes(targetPath);
                        else
                        {
                            // Read-only flags are cleared through the whole folder before it is
                            // sent to the recycle bin.
                            ClearReadOnlyAttributesRecursive(targetPath);
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(targetPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                        }
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    // A typed access exception counts as access denied directly.
                    accessDenied = true;
                    deleteError = uae.Message;
                }
                catch (Exception e)
                {
                    deleteError = e.Message;
                    // Other exceptions count as access denied when their message contains one of
                    // these Russian or English access words, since messages can come in either
                    // language.
                    if (e.Message != null && (e.Message.IndexOf("доступ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        e.Message.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        accessDenied = true;
                    }
                }

                // The path's existence, not the exception, decides: the elevated offer appears
                // only if the path survived and the failure looked like an access problem.
                bool stillExists = File.Exists(targetPath) || Directory.Exists(targetPath);
                if (stillExists && accessDenied)
                {
                    bool askUac = false;
                    // Invoke, not BeginInvoke, blocks this worker until the user answers, so
                    // askUac is set before it is read.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBoxResult r = MessageBox.Show(
                            string.Format("Windows запретила удаление без прав администратора (папка защищена, например Program Files):\n\n{0}\n\nЗапустить удаление через запрос прав администратора (UAC)?", targetPath),
                            "Требуются права администратора",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        askUac = (r == MessageBoxResult.Yes);
                    }));

                    if (askUac)
                    {
                        // An empty result clears the earlier error; the existence check below then
                        // decides success.
                        string uacErr = RunElevatedDelete(targetPath, permanent);
                        if (!string.IsNullOrEmpty(uacErr)) deleteError = uacErr;
                        else deleteError = null;
                    }
                }

                // Rechecked after any elevated attempt, because that attempt reports only whether
                // the process ran.
                stillExists = File.Exists(targetPath) || Directory.Exists(targetPath);

                if (_rawRoot != null && _engine != null)
                {
                    // Removed paths are pruned from the raw tree; after a partial failure the
                    // parent folder is rescanned so the tree matches what is left on disk.
                    if (!stillExists)
                    {
                        _engine.RemoveDeletedPathIncremental(_rawRoot, targetPath);
                    }
                    else if (!string.IsNullOrEmpty(parentDir))
                    {
                        _engine.RescanSubtreeIncremental(_rawRoot, parentDir, CancellationToken.None);
                    }

                    // Deltas are recomputed against the same baseline snapshot, and the new state
                    // is saved under the raw root's path.
                    if (_prevSnapshot != null) SnapshotManager.ApplyDeltas(_rawRoot, _prevSnapshot);
                    SnapshotManager.SaveSnapshot(_rawRoot.FullPath, _rawRoot);
                }

                sw.Stop();

                // The view, file lists, drive card and recent view are rebuilt on the UI thread
                // from the patched raw tree.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplySmartOrRawView();
                    PopulateTopLargeFiles();
                    UpdateDriveSpaceCard(GetSelectedScanPath());
                    if (_engine != null)
                    {
                        _recentView.SetData(_engine.RecentLargeFiles, _rawRoot, _prevSnapshot);
                    }

                    if (stillExists)
                    {
                        // With no captured message, the failure is attributed to files in use or
                        // protected.
                        string detail = string.IsNullOrEmpty(deleteError)
                            ? "Часть файлов занята запущенной программой или защищена."
                            : deleteError;

                        _statusTb.Text = "Не удалось полностью удалить: " + targetPath;
                        MessageBox.Show(
                            string.Format("Не удалось полностью удалить:\n{0}\n\nПричина: {1}\n\nСовет: если игра или её лаунчер/античит (Steam, Epic, Rockstar, BattlEye) запущены в фоне, закройте их и повторите попытку.", targetPath, detail),
                            "Ошибка удаления",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else
                    {
                        _statusTb.Text = string.Format("Удалено и обновлено за {0} мс (без полного пересканирования) • Всего: {1}",
                            sw.ElapsedMilliseconds, _rawRoot != null ? SizeFormatter.Format(_rawRoot.SizeBytes) : "0");
                    }
                }));
            });
        }

        /// <summary>
        /// Best effort: a read-only directory gets its attributes replaced by plain Directory,
        /// which also drops any other flags. Each file is set to Normal with its own failure
        /// ignored, and errors at a whole level are swallowed, so the walk never throws.
        /// </summary>
        private static void ClearReadOnlyAttributesRecursive(string dirPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirPath);
                if ((di.Attributes & FileAttributes.ReadOnly) != 0)
                    di.Attributes = FileAttributes.Directory;

                foreach (string file in Directory.EnumerateFiles(dirPath))
                {
                    try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                }

                foreach (string sub in Directory.EnumerateDirectories(dirPath))
                {
                    ClearReadOnlyAttributesRecursive(sub);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first: clears attributes, deletes this level's files, recurses into subfolders,
        /// then removes the now-empty folder non-recursively. Unlike the clearing pass, any
        /// exception here reaches DeleteNode, which classifies it.
        /// </summary>
        private static void DeleteDirectoryForceAttributes(string dirPath)
        {
            ClearReadOnlyAttributesRecursive(dirPath);

            foreach (string file in Directory.GetFiles(dirPath))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string sub in Directory.GetDirectories(dirPath))
            {
                DeleteDirectoryForceAttributes(sub);
            }

            Directory.Delete(dirPath, false);
        }

        /// <summary>
        /// Runs the delete in an elevated, hidden PowerShell process and waits for it. The runas
        /// verb needs UseShellExecute and triggers the UAC prompt; declining makes Process.Start
        /// throw, and that message is returned. A null return only means the process started and
        /// exited.
        /// </summary>
        private static string RunElevatedDelete(string targetPath, bool permanent)
        {
            try
            {
                // The path travels as Base64 of its UTF-16 bytes and is decoded inside the script,
                // so quotes or other special characters cannot break the single-quoted literal.
                string safePath = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(targetPath));
                string psCmd;
                if (permanent)
                {
                    // Doubled braces become literal braces in string.Format. Permanent mode resets
                    // attributes on everything under the path, then removes it recursively and
                    // forcefully.
                    psCmd = string.Format(
                        "$p=[System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String('{0}')); if(Test-Path -LiteralPath $p){{ Get-ChildItem -LiteralPath $p -Recurse -Force -ErrorAction SilentlyContinue | ForEach-Object {{ try {{ $_.Attributes='Normal' }} catch {{}} }}; Remove-Item -LiteralPath $p -Recurse -Force }}",
                        safePath);
                }
                else
                {
                    // Recycle mode loads the same Visual Basic assembly in PowerShell and picks
                    // DeleteFile or DeleteDirectory depending on whether the path is a leaf or a
                    // container.
                    psCmd = string.Format(
                        "Add-Type -AssemblyName Microsoft.VisualBasic; $p=[System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String('{0}')); if(Test-Path -LiteralPath $p -PathType Leaf){{ [Microsoft.VisualBasic.FileIO.FileSystem]::DeleteFile($p,'OnlyErrorDialogs','SendToRecycleBin') }} elseif(Test-Path -LiteralPath $p -PathType Container){{ [Microsoft.VisualBasic.FileIO.FileSystem]::DeleteDirectory($p,'OnlyErrorDialogs','SendToRecycleBin') }}",
                        safePath);
                }

                // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
                // produces.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(psCmd));

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process p = Process.Start(psi);
                // Blocks the calling worker until the elevated process exits, then disposes the
                // process handle.
                try { if (p != null) p.WaitForExit(); }
                finally { if (p != null) ((IDisposable)p).Dispose(); }

                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Rescans one folder on a worker, then refreshes deltas, snapshot and view the same way
        /// DeleteNode does; it needs a finished scan and a node with a path.
        /// </summary>
        private void RescanSingleFolder(DiskNode node)
        {
            if (node == null || string.IsNullOrEmpty(node.FullPath) || _rawRoot == null || _engine == null) return;

            string path = node.FullPath;
            Stopwatch sw = Stopwatch.StartNew();
            _statusTb.Text = "Быстрое пересканирование папки: " + path;

            Task.Run(() =>
            {
                _engine.RescanSubtreeIncremental(_rawRoot, path, CancellationToken.None);
                if (_prevSnapshot != null) SnapshotManager.ApplyDeltas(_rawRoot, _prevSnapshot);
                SnapshotManager.SaveSnapshot(_rawRoot.FullPath, _rawRoot);
                sw.Stop();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplySmartOrRawView();
                    PopulateTopLargeFiles();
                    UpdateDriveSpaceCard(GetSelectedScanPath());
                    if (_engine != null)
                    {
                        _recentView.SetData(_engine.RecentLargeFiles, _rawRoot, _prevSnapshot);
                    }
                    _statusTb.Text = string.Format("Папка обновлена за {0} мс • Всего: {1}", sw.ElapsedMilliseconds, SizeFormatter.Format(_rawRoot.SizeBytes));
                }));
            });
        }

        /// <summary>
        /// Ignores empty results and calls before any scan. Each touched folder is rescanned in
        /// turn, so the tree reflects the cleaner's removals without a full scan; the status shows
        /// the freed bytes the cleaner reported, not a recomputed figure.
        /// </summary>
        private void OnCleanerCompleted(long freedBytes, List<string> touchedFolders)
        {
            if (_rawRoot == null || _engine == null || touchedFolders == null || touchedFolders.Count == 0) return;
            Stopwatch sw = Stopwatch.StartNew();
            _statusTb.Text = "Точечное обновление дерева после очистки...";

            Task.Run(() =>
            {
                for (int i = 0; i < touchedFolders.Count; i++)
                {
                    _engine.RescanSubtreeIncremental(_rawRoot, touchedFolders[i], CancellationToken.None);
                }

                if (_prevSnapshot != null) SnapshotManager.ApplyDeltas(_rawRoot, _prevSnapshot);
                SnapshotManager.SaveSnapshot(_rawRoot.FullPath, _rawRoot);
                sw.Stop();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplySmartOrRawView();
                    PopulateTopLargeFiles();
                    UpdateDriveSpaceCard(GetSelectedScanPath());
                    if (_engine != null)
                    {
                        _recentView.SetData(_engine.RecentLargeFiles, _rawRoot, _prevSnapshot);
                    }
                    _statusTb.Text = string.Format("Освобождено {0} • Дерево обновлено за {1} мс", SizeFormatter.Format(freedBytes), sw.ElapsedMilliseconds);
                }));
            });
        }

        // ---------- UI helpers ----------

        private TextBlock CreateSectionHeader(string text)
        {
            // Shared look for the inspector's section headings; ApplyThemeToChrome sets their
            // color.
            return new TextBlock { Text = text, FontFamily = new FontFamily("Segoe UI Bold"), FontSize = 11 };
        }

        /// <summary>
        /// Close hovers in a fixed red in every theme; the other buttons take a translucent accent
        /// read from the palette at hover time, so they follow theme changes.
        /// </summary>
        private Button CreateWinButton(string text, bool isClose)
        {
            Button b = new Button
            {
                Content = text,
                Width = 34,
                Height = 26,
                Margin = new Thickness(3, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 12
            };
            b.MouseEnter += (s, e) =>
            {
                AppThemePalette p = ThemeManager.Current;
                b.Background = new SolidColorBrush(isClose ? Color.FromRgb(215, 25, 55) : Color.FromArgb(65, p.Accent.R, p.Accent.G, p.Accent.B));
            };
            b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
            _winControlButtons.Add(b);
            return b;
        }

        private Button CreateToolbarButton(string text, bool accent)
        {
            Button b = new Button
            {
                Content = text,
                Height = 32,
                Padding = new Thickness(11, 0, 11, 0),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1)
            };
            // The template goes on first because it copies Padding, which the initializer above
            // has already set.
            ApplyRoundedButtonTemplate(b, 8);
            ApplyToolbarButtonStyle(b, accent);
            return b;
        }

        /// <summary>
        /// Accent buttons get white text on a vertical accent-to-dark gradient; the others use the
        /// card and subtle border colors. A null button is ignored.
        /// </summary>
        private void ApplyToolbarButtonStyle(Button b, bool accent)
        {
            if (b == null) return;
            AppThemePalette p = ThemeManager.Current;
            if (accent)
            {
                b.Foreground = Brushes.White;
                b.Background = new LinearGradientBrush(p.Accent, p.AccentDark, 90);
                b.BorderBrush = new SolidColorBrush(p.BorderAccent);
            }
            else
            {
                b.Foreground = new SolidColorBrush(p.TextPrimary);
                b.Background = new SolidColorBrush(p.CardBgBot);
                b.BorderBrush = new SolidColorBrush(p.BorderSubtle);
            }
        }

        private Button CreateSmallGhostButton(string text)
        {
            Button b = new Button
            {
                Content = text,
                Height = 26,
                Padding = new Thickness(9, 0, 9, 0),
                BorderThickness = new Thickness(1),
                FontSize = 11.5,
                Cursor = Cursors.Hand
            };
            ApplyRoundedButtonTemplate(b, 6);
            StyleSmallButton(b, false);
            return b;
        }

        /// <summary>
        /// The danger red is darker on light palettes for contrast; the danger border uses a fixed
        /// translucent red in every theme.
        /// </summary>
        private void StyleSmallButton(Button b, bool danger)
        {
            if (b == null) return;
            AppThemePalette p = ThemeManager.Current;
            Color danger2 = p.IsLight ? Color.FromRgb(190, 20, 50) : Color.FromRgb(255, 115, 138);
            b.Foreground = danger ? (Brush)new SolidColorBrush(danger2) : new SolidColorBrush(p.TextPrimary);
            b.Background = new SolidColorBrush(p.CardBgBot);
            b.BorderBrush = new SolidColorBrush(danger ? Color.FromArgb(180, 225, 45, 78) : p.BorderSubtle);
        }

        /// <summary>
        /// Replaces the button template with a rounded Border whose background, border brush and
        /// thickness are bound to the button, so later restyling shows. Padding is copied once as a
        /// fixed value and must be set before this call.
        /// </summary>
        private void ApplyRoundedButtonTemplate(Button b, double radius)
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.PaddingProperty, b.Padding);
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            b.Template = t;
        }

        private ComboBox CreateDarkComboBox(double width)
        {
            ComboBox cb = new ComboBox
            {
                Width = width,
                Height = 32,
                BorderThickness = new Thickness(1),
                FontSize = 12,
                Padding = new Thickness(8, 0, 24, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            RestyleCombo(cb);
            return cb;
        }

        /// <summary>
        /// Builds a fresh template on every call with palette colors fixed inside it, which is why
        /// ApplyThemeToChrome calls it again on each theme change.
        /// </summary>
        private void RestyleCombo(ComboBox cb)
        {
            if (cb == null) return;
            AppThemePalette p = ThemeManager.Current;

            cb.Foreground = new SolidColorBrush(p.TextPrimary);
            cb.Background = new SolidColorBrush(Color.FromRgb(p.CardBgBot.R, p.CardBgBot.G, p.CardBgBot.B));
            cb.BorderBrush = new SolidColorBrush(p.BorderSubtle);

            ControlTemplate ct = new ControlTemplate(typeof(ComboBox));
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));

            // The toggle fills the whole combo and is bound two-way to IsDropDownOpen, opening on
            // press; it is not focusable, so focus stays on the combo.
            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent), Mode = System.Windows.Data.BindingMode.TwoWay });

            ControlTemplate togT = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory bor = new FrameworkElementFactory(typeof(Border));
            bor.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            bor.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(p.CardBgBot.R, p.CardBgBot.G, p.CardBgBot.B)));
            bor.SetValue(Border.BorderBrushProperty, new SolidColorBrush(p.BorderSubtle));
            bor.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "▾");
            arrow.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(p.AccentBright));
            arrow.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            bor.AppendChild(arrow);
            togT.VisualTree = bor;
            toggle.SetValue(Control.TemplateProperty, togT);
            grid.AppendChild(toggle);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            // Shows the selection through SelectionBoxItem and its template, so the theme combo
            // shows its dot and name; hit testing is off so clicks reach the toggle underneath.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("SelectionBoxItem") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            content.SetBinding(ContentPresenter.ContentTemplateProperty, new System.Windows.Data.Binding("SelectionBoxItemTemplate") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            content.SetValue(MarginProperty, new Thickness(10, 0, 24, 0));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(content);

            // The popup opens below the combo and follows IsDropDownOpen; transparency lets its
            // rounded corners show.
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup));
            popup.SetValue(Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

            FrameworkElementFactory popBorder = new FrameworkElementFactory(typeof(Border));
            // Minimum popup width is the combo's width at template build time.
            popBorder.SetValue(Border.MinWidthProperty, cb.Width);
            popBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            popBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B)));
            popBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(p.BorderAccent));
            popBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popBorder.SetValue(MarginProperty, new Thickness(0, 3, 0, 0));
            popBorder.SetValue(Border.PaddingProperty, new Thickness(2));

            FrameworkElementFactory scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            scroller.SetValue(MaxHeightProperty, 260.0);
            // ItemsPresenter is where the combo's items appear; the scroll viewer caps the list at
            // 260 pixels.
            scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            popBorder.AppendChild(scroller);
            popup.AppendChild(popBorder);
            grid.AppendChild(popup);

            ct.VisualTree = grid;
            cb.Template = ct;

            // Items use the card color, and highlighted items switch to the accent color with
            // white text.
            Style itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(p.CardBgTop.R, p.CardBgTop.G, p.CardBgTop.B))));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(p.TextPrimary)));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            Trigger ht = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            ht.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(p.Accent)));
            ht.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(ht);
            cb.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// DataTemplate for ThemeChoice: a 10-pixel ellipse filled from DotBrush next to the Name
        /// text; the combo's selection box reuses it through SelectionBoxItemTemplate.
        /// </summary>
        private static DataTemplate BuildThemeItemTemplate()
        {
            DataTemplate dt = new DataTemplate(typeof(ThemeChoice));
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            dot.SetValue(WidthProperty, 10.0);
            dot.SetValue(HeightProperty, 10.0);
            dot.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            dot.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            dot.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("DotBrush"));

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));

            panel.AppendChild(dot);
            panel.AppendChild(text);
            dt.VisualTree = panel;
            return dt;
        }
    }
}
