/*
 * Builds a WPF panel for finding and removing cleanable data. It shows a top bar with a summary
 * line and two buttons, and below it a scrolling list of cards, one per item returned by
 * SafeCleaner.Analyze. Analysis and cleaning both run on the thread pool, and their results come
 * back through the Dispatcher. Only the UI thread replaces the shared _items list. Checkboxes
 * write straight into each item's IsChecked, which UpdateSummary and RunClean both read. Theme
 * changes restyle the bar and buttons and rebuild every card.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace CosmosScanner
{
    public class CleanerControl : Grid
    {
        private readonly StackPanel _listPanel;
        private readonly TextBlock _summaryTb;
        private readonly Button _cleanBtn;
        private readonly Button _refreshBtn;
        /// <summary>
        /// Raised on the UI thread with the byte count that ExecuteClean returned and the list it
        /// filled through its out parameter.
        /// </summary>
        public event Action<long, List<string>> CleanCompleted;

        /// <summary>
        /// The whole list is replaced after each analysis rather than edited in place, so cards
        /// must be rebuilt from it through RenderItems.
        /// </summary>
        private List<CleanTargetItem> _items = new List<CleanTargetItem>();

        public CleanerControl()
        {
            Margin = new Thickness(18, 52, 18, 18);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Верхняя панель
            var topBar = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftTop = new StackPanel();
            leftTop.Children.Add(new TextBlock
            {
                Name = "CleanTitle",
                Text = "🧹 Космическая уборка — безопасное освобождение места",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 15
            });

            _summaryTb = new TextBlock
            {
                Text = "Нажмите «Проверить мусор», чтобы найти кэши шейдеров, временные файлы и кэш программ.",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            };
            leftTop.Children.Add(_summaryTb);
            Grid.SetColumn(leftTop, 0);
            topGrid.Children.Add(leftTop);

            var rightTop = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _refreshBtn = new Button
            {
                Content = "🔍 Проверить мусор",
                Height = 34,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                FontFamily = new FontFamily("Segoe UI Semibold")
            };
            _refreshBtn.Click += (s, e) => RunAnalyze();
            rightTop.Children.Add(_refreshBtn);

            _cleanBtn = new Button
            {
                Content = "🚀 Очистить выбранное",
                Height = 34,
                Padding = new Thickness(16, 0, 16, 0),
                Cursor = Cursors.Hand,
                IsEnabled = false,
                FontFamily = new FontFamily("Segoe UI Bold")
            };
            _cleanBtn.Click += (s, e) => RunClean();
            rightTop.Children.Add(_cleanBtn);

            Grid.SetColumn(rightTop, 1);
            topGrid.Children.Add(rightTop);
            topBar.Child = topGrid;
            Grid.SetRow(topBar, 0);
            Children.Add(topBar);

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0)
            };
            _listPanel = new StackPanel();
            scroller.Content = _listPanel;
            Grid.SetRow(scroller, 1);
            Children.Add(scroller);

            // The handler is subscribed on Loaded and removed on Unloaded so the static
            // ThemeManager event does not keep an unloaded control alive. Calling ApplyTheme on
            // load picks up any theme change made while the control was detached.
            Loaded += (s, e) => { ThemeManager.ThemeChanged += ApplyTheme; ApplyTheme(); };
            Unloaded += (s, e) => ThemeManager.ThemeChanged -= ApplyTheme;
            // Styles the control once at construction so it already has colors before it is first
            // loaded.
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            var t = ThemeManager.Current;
            // The casts below depend on the constructor's child order: the Border first, its Grid,
            // then leftTop as the grid's first child with the title as its first child. Reordering
            // those Add calls would make these casts throw.
            if (Children.Count > 0 && Children[0] is Border bar)
            {
                bar.Background = new SolidColorBrush(t.CardBgTop);
                bar.BorderBrush = new SolidColorBrush(t.BorderSubtle);
                bar.BorderThickness = new Thickness(1.2);

                var grid = (Grid)bar.Child;
                var leftPanel = (StackPanel)grid.Children[0];
                var title = (TextBlock)leftPanel.Children[0];
                title.Foreground = new SolidColorBrush(t.TextPrimary);
                _summaryTb.Foreground = new SolidColorBrush(t.AccentBright);
            }
            
            // Existing cards hold brushes built from the old theme's colors, so they are rebuilt
            // rather than recolored.
            StylePill(_refreshBtn, false);
            StylePill(_cleanBtn, true);
            RenderItems();
        }

        private void StylePill(Button b, bool accent)
        {
            var t = ThemeManager.Current;
            b.Foreground = accent ? Brushes.White : new SolidColorBrush(t.TextPrimary);
            // The cast to Brush gives both branches of the conditional a common type, since one is
            // a gradient brush and the other a solid one.
            b.Background = accent ? new LinearGradientBrush(t.Accent, t.AccentDark, 90) : (Brush)new SolidColorBrush(t.CardBgBot);
            b.BorderBrush = new SolidColorBrush(accent ? t.BorderAccent : t.BorderSubtle);
            b.BorderThickness = new Thickness(1);
        }

        public void RunAnalyze()
        {
            _refreshBtn.IsEnabled = false;
            // The clean button stays disabled until UpdateSummary re-evaluates the new selection.
            _cleanBtn.IsEnabled = false;
            _summaryTb.Text = "Сканирую кэши шейдеров, Temp, мессенджеры и Корзину...";
            
            // Analyze runs off the UI thread. Every touch of WPF elements and of _items is
            // marshalled back through BeginInvoke, because those objects belong to the Dispatcher
            // thread.
            Task.Run(() => {
                var found = SafeCleaner.Analyze();
                
                this.Dispatcher.BeginInvoke(new Action(() => {
                    _items = found;
                    _refreshBtn.IsEnabled = true;
                    RenderItems();
                    UpdateSummary();
                }));
            });
        }

        private void RenderItems()
        {
            // Clearing first makes each call a full rebuild rather than an append.
            _listPanel.Children.Clear();
            var t = ThemeManager.Current;

            // With no items, a placeholder message is shown instead of cards. The clean button's
            // state is left to UpdateSummary.
            if (_items.Count == 0)
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = "Крупного мусора (> 5 МБ) не найдено или анализ ещё не запускался.",
                    Foreground = new SolidColorBrush(t.TextSecondary),
                    FontSize = 13,
                    Margin = new Thickness(6, 12, 0, 0)
                });
                return;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                var card = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(t.CardBgTop),
                    BorderBrush = new SolidColorBrush(t.BorderSubtle),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // This is a fixed-width column sized to hold the 26 px icon plus spacing, so
                // titles line up across cards.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var cb = new CheckBox
                {
                    IsChecked = item.IsChecked,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    Cursor = Cursors.Hand
                };
                // IsChecked is set in the initializer before these handlers are attached, so
                // building a card does not itself fire UpdateSummary. Only user clicks reach the
                // handlers, and they update the same item object held in _items.
                var captured = item;
                cb.Checked += (s, e) => { captured.IsChecked = true; UpdateSummary(); };
                cb.Unchecked += (s, e) => { captured.IsChecked = false; UpdateSummary(); };
                Grid.SetColumn(cb, 0);
                rowGrid.Children.Add(cb);

                var iconImg = new Image
                {
                    Source = item.Icon,
                    Width = 26,
                    Height = 26,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Smooths the icon when its source is scaled down or up to 26×26.
                RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
                Grid.SetColumn(iconImg, 1);
                rowGrid.Children.Add(iconImg);

                var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
                textPanel.Children.Add(new TextBlock { Text = item.Title, Foreground = new SolidColorBrush(t.TextPrimary), FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 13 });
                textPanel.Children.Add(new TextBlock { Text = item.Description, Foreground = new SolidColorBrush(t.TextSecondary), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(textPanel, 2);
                rowGrid.Children.Add(textPanel);

                // The size column is Auto, so the widest formatted size sets that column's width
                // within each card only.
                var sizeTb = new TextBlock
                {
                    Text = SizeFormatter.Format(item.SizeBytes),
                    Foreground = new SolidColorBrush(t.AccentBright),
                    FontFamily = new FontFamily("Segoe UI Bold"),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(sizeTb, 3);
                rowGrid.Children.Add(sizeTb);

                card.Child = rowGrid;
                _listPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Sums only the checked items. For example, items of 10 MB checked, 3 MB unchecked and 0
        /// bytes checked give count 2 and a total of 10 MB, which enables the button.
        /// </summary>
        private void UpdateSummary()
        {
            long totalSize = 0;
            int count = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].IsChecked)
                {
                    totalSize += _items[i].SizeBytes;
                    count++;
                }
            }
            // If the only checked items have a size of 0, count is above zero but totalSize is 0,
            // so the button stays disabled.
            _cleanBtn.IsEnabled = count > 0 && totalSize > 0;
            _summaryTb.Text = $"Выбрано категорий: {count}  •  Можно освободить: {SizeFormatter.Format(totalSize)}";
        }

        private void RunClean()
        {
            // This repeats UpdateSummary's sum, but only to show the estimate in the confirmation
            // prompt.
            long totalChecked = 0;
            for (int i = 0; i < _items.Count; i++) { if (_items[i].IsChecked) totalChecked += _items[i].SizeBytes; }

            var result = MessageBox.Show(
                $"Безопасно очистить выбранные кэши и временные файлы (~{SizeFormatter.Format(totalChecked)})?",
                "Rennedex Scanner — Очистка", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            // Any answer other than Yes returns before any control or item is changed.
            if (result != MessageBoxResult.Yes) return;

            _cleanBtn.IsEnabled = false;
            _refreshBtn.IsEnabled = false;
            // Disabling the list stops checkbox clicks from changing IsChecked while the
            // background task reads the items.
            _listPanel.IsEnabled = false;
            _summaryTb.Text = "Выполняется очистка...";

            // The background task works from this local reference rather than the _items field,
            // which only the UI thread reassigns. It still holds the same item objects whose
            // IsChecked values the user set.
            var snapshotItems = _items;
            Task.Run(() => {
                List<string> touched;
                // freed is the figure reported back, not the earlier estimate, so the two can
                // differ.
                long freed = SafeCleaner.ExecuteClean(snapshotItems, out touched);
                
                // The list is re-analyzed after cleaning so it shows what remains instead of the
                // pre-clean sizes.
                var updated = SafeCleaner.Analyze();
                
                this.Dispatcher.BeginInvoke(new Action(() => {
                    _items = updated;
                    _refreshBtn.IsEnabled = true;
                    _listPanel.IsEnabled = true;
                    RenderItems();
                    UpdateSummary();
                    // MessageBox.Show is modal, so CleanCompleted is raised only after the user
                    // closes this dialog.
                    MessageBox.Show($"Очистка завершена!\nРеально освобождено: {SizeFormatter.Format(freed)}", "Rennedex Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
                    CleanCompleted?.Invoke(freed, touched);
                }));
            });
        }
    }
}
