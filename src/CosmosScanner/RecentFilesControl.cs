/*
 * Shows two lists in a WPF grid: folders whose size changed since a previous snapshot, and
 * recently added files supplied by the caller. SetData stores the file list and snapshot, walks
 * the raw directory tree for changed folders, and keeps the 15 with the largest absolute change.
 * It then refreshes the header text and rebuilds every row. Rows take their colours from
 * ThemeManager.Current when they are built, so a theme change rebuilds the list. The control only
 * raises OpenRequested and DeleteRequested and does no file operations itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace CosmosScanner
{
    /// <summary>
    /// Built entirely in code: row 0 holds the header card and row 1 holds a scrolling list that is
    /// cleared and refilled on each render.
    /// </summary>
    public class RecentFilesControl : Grid
    {
        private readonly StackPanel _listPanel;
        private readonly TextBlock _summaryTb;
        private readonly TextBlock _titleTb;
        private readonly Border _header;
        /// <summary>
        /// Null means no earlier snapshot exists; UpdateSummary switches its wording on this, and
        /// SetData skips the delta search entirely.
        /// </summary>
        private SnapshotData _prevSnap;

        /// <summary>
        /// Raised both by clicking a folder delta row and by a file row's open button, so a
        /// subscriber can receive either a directory node or a file node.
        /// </summary>
        public event Action<DiskNode> OpenRequested;
        /// <summary>
        /// Raised only from the delete button on file rows; folder delta rows never raise it.
        /// </summary>
        public event Action<DiskNode> DeleteRequested;

        /// <summary>
        /// Both lists start empty rather than null because the constructor's ApplyTheme call
        /// renders the list before SetData has ever run.
        /// </summary>
        private List<DiskNode> _recentFiles = new List<DiskNode>();
        private List<DiskNode> _deltaNodes = new List<DiskNode>();

        public RecentFilesControl()
        {
            this.Margin = new Thickness(18, 52, 18, 18);
            this.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            this.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Background, border brush and thickness are left unset here; ApplyTheme fills them so
            // they follow the current palette.
            _header = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var stack = new StackPanel();
            _titleTb = new TextBlock
            {
                Text = "🕒 Последние добавленные файлы и изменения",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 15
            };
            stack.Children.Add(_titleTb);
            _summaryTb = new TextBlock
            {
                Text = "Показывает последние добавленные файлы от 1 МБ за 30 дней и изменения с прошлого сканирования.",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(_summaryTb);
            _header.Child = stack;
            Grid.SetRow(_header, 0);
            this.Children.Add(_header);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0)
            };
            // Must exist before the ApplyTheme call at the end of the constructor, which clears
            // and refills this panel.
            _listPanel = new StackPanel();
            scroll.Content = _listPanel;
            Grid.SetRow(scroll, 1);
            this.Children.Add(scroll);

            // ThemeChanged is a static event, so subscribing on Loaded and unsubscribing on
            // Unloaded stops it from holding an unloaded control. The extra ApplyTheme call picks
            // up any theme change made while the control was out of the tree.
            Loaded += (s, e) => { ThemeManager.ThemeChanged += ApplyTheme; ApplyTheme(); };
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= ApplyTheme;
            // Runs before Loaded so the header and the empty list already have colours on first
            // layout.
            ApplyTheme();
        }

        /// <summary>
        /// A null file list becomes empty, and the list is shown in the order given with no sorting
        /// here. The delta search runs only when both the tree root and a previous snapshot are
        /// present; otherwise the delta section stays empty.
        /// </summary>
        public void SetData(List<DiskNode> recentFiles, DiskNode rawRoot, SnapshotData prevSnap)
        {
            _recentFiles = recentFiles ?? new List<DiskNode>();
            _prevSnap = prevSnap;

            _deltaNodes = new List<DiskNode>();
            if (rawRoot != null && prevSnap != null)
            {
                CollectDeltaNodes(rawRoot, 0, _deltaNodes);
                // Sorting by absolute change lets shrinking and growing folders compete equally.
                // For example, a folder at −500 MB ranks above one at +200 MB.
                _deltaNodes.Sort((a, b) => Math.Abs(b.DeltaBytes).CompareTo(Math.Abs(a.DeltaBytes)));
                // Caps the list at 15 entries; the summary's folder count is taken after this cap,
                // so it never exceeds 15.
                if (_deltaNodes.Count > 15)
                {
                    _deltaNodes.RemoveRange(15, _deltaNodes.Count - 15);
                }
            }

            UpdateSummary();
            RenderList();
        }

        /// <summary>
        /// Pre-order walk of directories only. The root at depth 0 is never added, folders at
        /// depths 1 to 3 with HasDelta are added, and nothing below depth 3 is visited. Because the
        /// walk is pre-order, a parent and one of its subfolders can both be listed, with the
        /// parent first until the caller sorts.
        /// </summary>
        private static void CollectDeltaNodes(DiskNode node, int depth, List<DiskNode> list)
        {
            // An "other" bucket node is skipped together with its whole subtree.
            if (node == null || node.IsOtherBucket)
            {
                return;
            }

            if (depth > 0 && depth <= 3 && node.HasDelta)
            {
                list.Add(node);
            }

            // Stopping here means depth-3 folders are checked for a delta, but their children are
            // not.
            if (depth >= 3)
            {
                return;
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                var c = node.Children[i];
                // File children are skipped, so only directories can appear in the delta list.
                if (!c.IsDirectory)
                {
                    continue;
                }
                CollectDeltaNodes(c, depth + 1, list);
            }
        }

        /// <summary>
        /// Creates fresh brushes from the current palette, then rebuilds the list, because rows fix
        /// their brushes at creation and would otherwise keep the old theme.
        /// </summary>
        private void ApplyTheme()
        {
            var pal = ThemeManager.Current;
            _header.Background = new SolidColorBrush(pal.CardBgTop);
            _header.BorderBrush = new SolidColorBrush(pal.BorderSubtle);
            _header.BorderThickness = new Thickness(1.2);
            _titleTb.Foreground = new SolidColorBrush(pal.TextPrimary);
            _summaryTb.Foreground = new SolidColorBrush(pal.AccentBright);
            RenderList();
        }

        /// <summary>
        /// Combines the recent-file count with either the snapshot date and changed-folder count or
        /// a note that the current state has been saved for the next comparison.
        /// </summary>
        private void UpdateSummary()
        {
            string snapText = _prevSnap == null
                ? "Снимок текущего состояния сохранён — при следующем скане здесь появится сравнение папок."
                : string.Format("Сравнение со снимком от {0:dd.MM.yyyy HH:mm} • Изменившихся папок: {1}", _prevSnap.Timestamp, _deltaNodes.Count);
            _summaryTb.Text = string.Format("Последних добавленных файлов (≥ 1 МБ за 30 дней): {0}  •  {1}", _recentFiles.Count, snapText);
        }

        /// <summary>
        /// The delta section and its heading appear only when there are delta nodes. The
        /// recent-files heading is always shown, with a 14-unit top margin to separate it from a
        /// preceding delta section and 2 otherwise.
        /// </summary>
        private void RenderList()
        {
            _listPanel.Children.Clear();
            var pal = ThemeManager.Current;

            if (_deltaNodes.Count > 0)
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = "📈 ЧТО ВЫРОСЛО / УМЕНЬШИЛОСЬ С ПРОШЛОГО СКАНА",
                    Foreground = new SolidColorBrush(pal.AccentBright),
                    FontFamily = new FontFamily("Segoe UI Bold"),
                    FontSize = 11.5,
                    Margin = new Thickness(2, 2, 0, 8)
                });
                for (int i = 0; i < _deltaNodes.Count; i++)
                {
                    _listPanel.Children.Add(CreateDeltaRow(_deltaNodes[i]));
                }
            }

            _listPanel.Children.Add(new TextBlock
            {
                Text = "🕒 ПОСЛЕДНИЕ ДОБАВЛЕННЫЕ ФАЙЛЫ ОТ 1 МБ (САМЫЕ СВЕЖИЕ СВЕРХУ)",
                Foreground = new SolidColorBrush(pal.AccentBright),
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 11.5,
                Margin = new Thickness(2, _deltaNodes.Count > 0 ? 14 : 2, 0, 8)
            });

            // With no recent files, a single explanatory line replaces the rows and rendering
            // ends.
            if (_recentFiles.Count == 0)
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = "Файлов (≥ 1 МБ), добавленных за последние 30 дней, не найдено.",
                    Foreground = new SolidColorBrush(pal.TextSecondary),
                    FontSize = 12.5
                });
                return;
            }

            for (int i = 0; i < _recentFiles.Count; i++)
            {
                _listPanel.Children.Add(CreateFileRow(_recentFiles[i]));
            }
        }

        /// <summary>
        /// The whole bordered row is the click target, hence the hand cursor. It raises
        /// OpenRequested with the folder node, and there is no delete action for folders.
        /// </summary>
        private UIElement CreateDeltaRow(DiskNode node)
        {
            var pal = ThemeManager.Current;

            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(pal.CardBgTop),
                BorderBrush = new SolidColorBrush(pal.BorderSubtle),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconImg = new Image
            {
                Source = IconHelper.GetNodeIcon(node),
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
            Grid.SetColumn(iconImg, 0);
            g.Children.Add(iconImg);

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) };
            textPanel.Children.Add(new TextBlock
            {
                Text = node.DisplayName ?? node.Name,
                Foreground = new SolidColorBrush(pal.TextPrimary),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12.5
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = node.FullPath,
                Foreground = new SolidColorBrush(pal.TextSecondary),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(textPanel, 1);
            g.Children.Add(textPanel);

            // Zero counts as growth and gets the orange colour; only a negative delta is shown in
            // green.
            Color deltaColor = node.DeltaBytes >= 0
                ? Color.FromRgb(235, 130, 35)
                : Color.FromRgb(45, 185, 115);

            var rightPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            rightPanel.Children.Add(new TextBlock
            {
                Text = SizeFormatter.FormatSignedDelta(node.DeltaBytes),
                Foreground = new SolidColorBrush(deltaColor),
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            rightPanel.Children.Add(new TextBlock
            {
                Text = "Всего: " + SizeFormatter.Format(node.SizeBytes),
                Foreground = new SolidColorBrush(pal.TextSecondary),
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetColumn(rightPanel, 2);
            g.Children.Add(rightPanel);

            row.Child = g;

            var capturedNode = node;
            row.MouseLeftButtonDown += (s, e) =>
            {
                if (OpenRequested != null)
                {
                    OpenRequested(capturedNode);
                }
            };

            return row;
        }

        /// <summary>
        /// Four columns: icon, name over a "date • path" line, size, and two action buttons. Unlike
        /// delta rows, the row itself has no click handler; only the buttons raise events.
        /// </summary>
        private UIElement CreateFileRow(DiskNode file)
        {
            var pal = ThemeManager.Current;

            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(pal.CardBgTop),
                BorderBrush = new SolidColorBrush(pal.BorderSubtle),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconImg = new Image
            {
                Source = IconHelper.GetNodeIcon(file),
                Width = 24,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
            Grid.SetColumn(iconImg, 0);
            g.Children.Add(iconImg);

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
            textPanel.Children.Add(new TextBlock
            {
                Text = file.Name,
                Foreground = new SolidColorBrush(pal.TextPrimary),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = string.Format("{0}  •  {1}", FormatDate(file.LastModified), file.FullPath),
                Foreground = new SolidColorBrush(pal.TextSecondary),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(textPanel, 1);
            g.Children.Add(textPanel);

            var sizeText = new TextBlock
            {
                Text = SizeFormatter.Format(file.SizeBytes),
                Foreground = new SolidColorBrush(pal.AccentBright),
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(sizeText, 2);
            g.Children.Add(sizeText);

            var actionStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each lambda captures this row's file node, so each button reports the file it was
            // built for.
            var capturedFile = file;

            var openBtn = MakeActionBtn("📂", "Открыть в Проводнике", false);
            openBtn.Margin = new Thickness(0, 0, 5, 0);
            openBtn.Click += (s, e) =>
            {
                if (OpenRequested != null)
                {
                    OpenRequested(capturedFile);
                }
            };
            actionStack.Children.Add(openBtn);

            var deleteBtn = MakeActionBtn("🗑", "Удалить в Корзину", true);
            deleteBtn.Click += (s, e) =>
            {
                if (DeleteRequested != null)
                {
                    DeleteRequested(capturedFile);
                }
            };
            actionStack.Children.Add(deleteBtn);

            Grid.SetColumn(actionStack, 3);
            g.Children.Add(actionStack);

            row.Child = g;
            return row;
        }

        /// <summary>
        /// Builds a fixed 30×26 button. With danger set, the foreground is a red tone chosen by
        /// whether the palette is light or dark. Colours are read once, so a theme change relies on
        /// RenderList rebuilding the buttons.
        /// </summary>
        private static Button MakeActionBtn(string text, string tip, bool danger)
        {
            var pal = ThemeManager.Current;
            return new Button
            {
                Content = text,
                ToolTip = tip,
                Width = 30,
                Height = 26,
                Cursor = Cursors.Hand,
                Foreground = danger
                    ? new SolidColorBrush(pal.IsLight ? Color.FromRgb(190, 20, 50) : Color.FromRgb(255, 110, 135))
                    : new SolidColorBrush(pal.TextPrimary),
                Background = new SolidColorBrush(pal.CardBgBot),
                BorderBrush = new SolidColorBrush(pal.BorderSubtle),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Returns a short label for a timestamp. DateTime.MinValue is treated as unknown and shown
        /// as a generic "recent" word. Today and yesterday are matched on the date part only; for
        /// example, yesterday at 14:05 gives the yesterday label plus "14:05". Any other date,
        /// including a future one, gets the full dd.MM.yyyy HH:mm form.
        /// </summary>
        public static string FormatDate(DateTime dt)
        {
            if (dt == DateTime.MinValue)
            {
                return "Недавно";
            }

            DateTime today = DateTime.Today;
            if (dt.Date == today)
            {
                return "Сегодня " + dt.ToString("HH:mm");
            }
            if (dt.Date == today.AddDays(-1))
            {
                return "Вчера " + dt.ToString("HH:mm");
            }
            return dt.ToString("dd.MM.yyyy HH:mm");
        }
    }
}
