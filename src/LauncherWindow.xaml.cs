/*
 * Runs a full-screen launcher over one monitor: it renders the repository's pages, folders and
 * apps as cells, pages through them with sliding transitions, searches them, and lets the user
 * rearrange them by drag and drop or a context menu. Edits change the repository's data objects in
 * place, then usually call NormalizePositions and Save and rebuild the view through Refresh.
 * Refresh recomputes layout metrics, the visible cells, page dots, caption and undo/redo state.
 * Page and folder animations capture a generation counter, so completion callbacks from superseded
 * animations do nothing. Drag state is shared between the mouse handlers that start a drag and the
 * drag-over and drop handlers on cells, grids, page arrows and the folder exit zone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using WinDragDrop = System.Windows.DragDrop;
using WinDragDropEffects = System.Windows.DragDropEffects;

namespace AppSphere;

public partial class LauncherWindow
{
    /// <summary>
    /// Data format key under which the dragged LauncherCell travels in the DataObject. GetDragCell
    /// only recognises drags that carry this format, so every drop handler ignores drags from other
    /// sources.
    /// </summary>
    private const string DragFormat = "AppSphere.LauncherCell";

    private readonly AppRepository _repository;
    private readonly LauncherItemService _service;
    private readonly System.Windows.Forms.Screen _screen;
    /// <summary>
    /// Dwell timer for combining two apps into a folder. ArmFolderHover starts it, and its tick
    /// sets _folderDropArmed, so a combine needs 650 ms of hovering over the middle of a cell.
    /// </summary>
    private readonly DispatcherTimer _folderHoverTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(650)
    };
    /// <summary>
    /// Index into the repository's pages, or into 35-cell pages of search results while a query is
    /// typed. Refresh clamps it into range every time it runs.
    /// </summary>
    private int _pageIndex;
    private Point _dragStart;
    /// <summary>
    /// Cell under the last left-button press, which is the drag candidate. It is cleared on mouse
    /// up unless a drag actually started, and again when DoDragDrop returns.
    /// </summary>
    private LauncherCell? _dragCell;
    private LauncherFolder? _openFolder;
    private bool _pageAnimating;
    private bool _dragInProgress;
    /// <summary>
    /// Clicks arriving before this moment are swallowed by SuppressClick, so releasing a drag does
    /// not also launch or open the cell.
    /// </summary>
    private DateTime _suppressClickUntil;
    /// <summary>
    /// Identity and button of the cell currently being dwelt on for a combine. _folderDropArmed
    /// turns true only after the timer fires for that same target.
    /// </summary>
    private Guid? _folderHoverTargetId;
    private Button? _folderHoverButton;
    private bool _folderDropArmed;
    /// <summary>
    /// Page requested while a slide is still running. The incoming animation's completion replays
    /// it, and NavigatePage counts from it, so quick repeated presses add up.
    /// </summary>
    private int? _queuedPageIndex;
    /// <summary>
    /// Generation counter for page slides. CancelPageTransition increments it, and an AnimatePage
    /// completion handler acts only if the value it captured still matches.
    /// </summary>
    private int _transitionId;
    /// <summary>
    /// Generation counter for the folder overlay. Opening, closing or disposing bumps it, so a
    /// stale close animation cannot hide a folder that was reopened.
    /// </summary>
    private int _folderTransitionId;
    /// <summary>
    /// Wheel gesture state: the accumulated delta, its sign, whether the gesture already turned a
    /// page, and the times of the last event and of the last page turn.
    /// </summary>
    private int _wheelDelta;
    private int _wheelDirection;
    private bool _wheelGestureConsumed;
    private DateTime _lastWheelInput;
    private DateTime _lastWheelNavigation;
    /// <summary>
    /// FolderTargetBrush is rebuilt by UpdateDropPalette on theme changes. DropTargetBrush is
    /// looked up from the theme on each read.
    /// </summary>
    private Brush FolderTargetBrush { get; set; } = Brushes.Transparent;
    private Brush DropTargetBrush => ThemeManager.Brush("Theme.Hover");
    private bool _isClosing;
    private int _searchSelectionIndex;
    /// <summary>
    /// Set while a posted repository-change rebuild is running, so a nested run of that rebuild
    /// returns at once.
    /// </summary>
    private bool _historyRefreshPending;
    /// <summary>
    /// Throttles auto-scroll during a drag to at most one 24-unit step every 45 ms.
    /// </summary>
    private DateTime _lastDragScroll = DateTime.MinValue;
    /// <summary>
    /// Placeholder metrics for a 1280x800 area with default settings, used until ApplyLayoutMetrics
    /// runs with the real size.
    /// </summary>
    private LauncherLayoutMetrics _layout = LauncherLayoutMetrics.Create(1280, 800, new AppSettings());
    /// <summary>
    /// Page caption produced by Refresh. UpdateScrollCaption appends a scroll hint to it when the
    /// current page overflows.
    /// </summary>
    private string _pageCaption = "";

    /// <summary>
    /// Subscribes to the hover timer, theme changes and repository layout changes. Closed removes
    /// the theme and repository subscriptions, so a closed window stops reacting to them.
    /// </summary>
    public LauncherWindow(AppRepository repository, System.Windows.Forms.Screen screen)
    {
        InitializeComponent();
        _repository = repository;
        _service = new LauncherItemService(repository);
        _screen = screen;
        _folderHoverTimer.Tick += OnFolderHoverTimer;
        // Builds the initial folder-highlight brush before any theme change has happened.
        UpdateDropPalette(null, EventArgs.Empty);
        ThemeManager.Changed += UpdateDropPalette;
        _repository.LayoutChanged += OnRepositoryLayoutChanged;
        Loaded += OnLoaded;
        // On resize, a running slide is cancelled because its travel distance came from the old
        // width. Metrics are then recomputed and the open folder panel is re-fitted to its child
        // count.
        SizeChanged += (_, _) =>
        {
            if (_repository is null) return;
            CancelPageTransition();
            ApplyLayoutMetrics();
            if (_openFolder is not null)
            {
                FitFolderPanel(_repository.Data.Items.Count(x => x.FolderId == _openFolder.Id));
            }
        };
        Closed += (_, _) =>
        {
            _folderHoverTimer.Stop();
            ThemeManager.Changed -= UpdateDropPalette;
            _repository.LayoutChanged -= OnRepositoryLayoutChanged;
            CancelPageTransition();
            // Invalidates any pending folder-close completion, so it will not touch controls after
            // the window has closed.
            _folderTransitionId++;
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Screen.Bounds are in device pixels, and TransformFromDevice converts them to WPF units.
        // At 150% scaling M11 is about 0.667, so a 1920-pixel-wide screen gives Width 1280. The
        // factor falls back to 1 when no presentation source exists.
        var source = PresentationSource.FromVisual(this);
        var scaleX = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
        var scaleY = source?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
        Left = _screen.Bounds.Left * scaleX;
        Top = _screen.Bounds.Top * scaleY;
        Width = _screen.Bounds.Width * scaleX;
        Height = _screen.Bounds.Height * scaleY;
        NativeMethods.EnableBlur(this);
        // Fills the grid before the fade-in starts, so the first visible frame already shows
        // cells.
        Refresh();
        BeginAnimation(OpacityProperty, Motion(0.0, 1.0, 220));
        if (!ThemeManager.ReduceMotion)
        {
            SceneScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, Motion(0.97, 1.0, 240));
            SceneScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, Motion(0.97, 1.0, 240));
        }
        // Focus starts in the search box, so typing immediately filters the launcher.
        SearchBox.Focus();
    }

    /// <summary>
    /// Shared ease-out animation factory. With ReduceMotion every duration becomes 90 ms whatever
    /// is requested, so callers that rely on Completed still receive it.
    /// </summary>
    private static DoubleAnimation Motion(double from, double to, int milliseconds) => new(from, to, TimeSpan.FromMilliseconds(ThemeManager.ReduceMotion ? 90 : milliseconds))
    {
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    };

    /// <summary>
    /// Item cells take their icon from LauncherIconCache, keyed by the item's icon path.
    /// </summary>
    private LauncherCell CreateItemCell(LauncherItem item) => new()
    {
        Item = item,
        IconSource = LauncherIconCache.Get(item.IconPath)
    };

    /// <summary>
    /// Builds a folder cell with a preview of its children, ordered by Position. The preview uses 2
    /// columns for up to four children (a 2x2 box) and 3 otherwise. For example, 5 children give 3
    /// columns in two rows. Blank names show a bullet instead of an initial.
    /// </summary>
    private LauncherCell CreateFolderCell(LauncherFolder folder)
    {
        var children = _repository.Data.Items
            .Where(x => x.FolderId == folder.Id)
            .OrderBy(x => x.Position)
            .ToList();
        // Folder covers preview up to nine apps in a three-by-three box.
        var minis = children
            .Take(9)
            .Select(x => new LauncherMiniIcon
            {
                IconSource = LauncherIconCache.Get(x.IconPath),
                Initial = string.IsNullOrWhiteSpace(x.Name) ? "•" : x.Name.Substring(0, 1).ToUpperInvariant()
            })
            .ToList();
        return new LauncherCell
        {
            Folder = folder,
            FolderPreviewItems = minis,
            FolderPreviewColumns = children.Count <= 4 ? 2 : 3,
            FolderItemCount = children.Count
        };
    }

    /// <summary>
    /// Returns the top-level cells of one page: apps that are in no folder plus that page's
    /// folders, merged and ordered by Position. The list is new, so callers may reorder it and
    /// write the order back with ApplyTopPositions.
    /// </summary>
    private List<LauncherCell> TopCells(int pageIndex)
    {
        // With no pages there is nothing to show. Otherwise the index is clamped, so an
        // out-of-range or -1 index falls back to the nearest valid page.
        if (_repository.Data.Pages.Count == 0) return [];
        var page = _repository.Data.Pages[Compatibility.Clamp(pageIndex, 0, _repository.Data.Pages.Count - 1)];
        var items = _repository.Data.Items.Where(x => x.PageId == page.Id && x.FolderId is null).Select(CreateItemCell);
        var folders = _repository.Data.Folders.Where(x => x.PageId == page.Id).Select(CreateFolderCell);
        return items.Concat(folders).OrderBy(x => x.Position).ToList();
    }

    /// <summary>
    /// Rebuilds the main grid from the repository. With a query it shows 35 search results per
    /// page: 71 results give ceil(71/35) = 3 pages, and page index 2 holds only the 71st result.
    /// Without a query it shows repository pages, and always at least one page, even an empty one.
    /// </summary>
    private void Refresh()
    {
        ApplyLayoutMetrics();
        var query = SearchBox.Text.Trim();
        List<LauncherCell> cells;
        int pageCount;
        if (query.Length > 0)
        {
            var results = SearchCells(query);
            pageCount = Math.Max(1, (int)Math.Ceiling(results.Count / 35d));
            _pageIndex = Compatibility.Clamp(_pageIndex, 0, pageCount - 1);
            cells = results.Skip(_pageIndex * 35).Take(35).ToList();
            _pageCaption = $"搜索 {results.Count} 项 · {_pageIndex + 1}/{pageCount} · ↑↓ / Enter";
        }
        else
        {
            pageCount = Math.Max(1, _repository.Data.Pages.Count);
            _pageIndex = Compatibility.Clamp(_pageIndex, 0, pageCount - 1);
            cells = TopCells(_pageIndex);
            _pageCaption = $"第 {_pageIndex + 1} 页 · 共 {pageCount} 页";
        }

        // ItemsSource must be assigned before UpdateSearchSelection, which reads the selection
        // from LauncherItems.Items.
        LauncherItems.ItemsSource = cells;
        UpdateSearchSelection();
        EmptyState.Visibility = cells.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePageNavigation(pageCount);
        UpdateScrollCaption();
        UpdateHistoryActions();
        // The folder is refreshed last, so a folder removed by the change closes instead of
        // showing stale children.
        if (_openFolder is not null) RefreshFolder();
    }

    /// <summary>
    /// Computes layout metrics from the window size, falling back to the Backdrop size and then to
    /// 1280x800 before the first layout pass. It publishes the metrics as window resources under
    /// Launcher.* keys.
    /// </summary>
    private void ApplyLayoutMetrics()
    {
        double width = ActualWidth > 0
            ? ActualWidth
            : Backdrop.ActualWidth > 0 ? Backdrop.ActualWidth : 1280;
        double height = ActualHeight > 0
            ? ActualHeight
            : Backdrop.ActualHeight > 0 ? Backdrop.ActualHeight : 800;
        _layout = LauncherLayoutMetrics.Create(width, height, _repository.Data.Settings);
        Resources["Launcher.IconSize"] = _layout.IconSize;
        Resources["Launcher.CardHeight"] = _layout.CardHeight;
        Resources["Launcher.LabelSize"] = _layout.LabelSize;
        Resources["Launcher.LabelLineHeight"] = _layout.LabelLineHeight;
        Resources["Launcher.LabelHeight"] = _layout.LabelHeight;
        Resources["Launcher.TileMargin"] = new Thickness(_layout.Spacing / 2);
        Resources["Launcher.LabelMargin"] = new Thickness(0, _layout.IconLabelGap, 0, 0);
        ContentRegion.Width = _layout.ContentWidth;
        LeftRail.Width = RightRail.Width = new GridLength(_layout.RailWidth);
        PreviousButton.Width = NextButton.Width = Math.Min(36, _layout.RailWidth);
        // Both item grids get the same column count (passed through Tag) and the same width, so
        // the outgoing page lines up with the incoming one during a slide.
        LauncherItems.Tag = OutgoingItems.Tag = _layout.Columns;
        LauncherItems.Width = OutgoingItems.Width = _layout.GridWidth;
        HeaderRow.Height = new GridLength(_layout.HeaderHeight);
        FooterRow.Height = new GridLength(_layout.FooterHeight);
        // Below 600 units wide the header goes compact: the brand and undo text are hidden and the
        // labels are shortened.
        BrandName.Visibility = width < 600 ? Visibility.Collapsed : Visibility.Visible;
        HeaderSearch.Margin = new Thickness(width < 600 ? 0 : 116, 0, 48, 0);
        SearchPlaceholder.Text = width < 480 ? "搜索应用" : "名称、拼音、首字母或别名";
        UndoText.Visibility = width < 600 ? Visibility.Collapsed : Visibility.Visible;
        AddButton.Content = width < 600 ? "＋ 添加" : "＋ 添加应用";
        // In portrait (height greater than width) the grid is anchored to the top with 24 units of
        // top padding. In landscape it is centred with 8 units.
        var verticalAlignment = height > width ? VerticalAlignment.Top : VerticalAlignment.Center;
        LauncherItems.VerticalAlignment = OutgoingItems.VerticalAlignment = verticalAlignment;
        PageScroller.VerticalContentAlignment = OutgoingScroller.VerticalContentAlignment = verticalAlignment;
        PageScroller.Padding = OutgoingScroller.Padding =
            new Thickness(0, height > width ? 24 : 8, 0, 8);
    }
    private void UpdateScrollCaption()
    {
        // A scrollable height above 0.5 counts as overflow, so layout rounding does not produce a
        // false hint.
        PageLabel.Text = _pageCaption + (PageScroller.ScrollableHeight > 0.5 ? " · 滚动查看更多" : "");
        PageLabel.ToolTip = PageScroller.ScrollableHeight > 0.5
            ? _pageCaption + "。滚轮滚动当前页；通过两侧箭头或页码圆点翻页。"
            : _pageCaption;
    }

    private void OnPageScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) => UpdateScrollCaption();

    /// <summary>
    /// Closes the launcher only when the left button is pressed on empty space of the page
    /// scroller. The walk climbs from the clicked element to PageScroller and bails out on any
    /// Button or ScrollBar it passes. Non-visual elements such as text runs are climbed through the
    /// logical tree.
    /// </summary>
    private void OnPageSpaceClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragInProgress || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        DependencyObject? original = e.OriginalSource as DependencyObject;
        while (original is not null && original != PageScroller)
        {
            if (original is Button or System.Windows.Controls.Primitives.ScrollBar) return;
            original = original is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(original)
                : System.Windows.LogicalTreeHelper.GetParent(original);
        }
        if (original == PageScroller)
        {
            e.Handled = true;
            CloseAnimated();
        }
    }

    private void OnPageScrollDragOver(object sender, System.Windows.DragEventArgs e)
        => AutoScrollDuringDrag(PageScroller, e);

    private void OnFolderScrollDragOver(object sender, System.Windows.DragEventArgs e)
        => AutoScrollDuringDrag(FolderScroller, e);

    /// <summary>
    /// Scrolls a viewer while a launcher drag hovers near its top or bottom edge. It does nothing
    /// while searching or when the viewer cannot scroll. For a 600-high viewer the zone is 60, so y
    /// = 30 scrolls up 24 and y = 580 scrolls down 24. For a 120-high viewer the zone is 40.
    /// </summary>
    private void AutoScrollDuringDrag(System.Windows.Controls.ScrollViewer viewer,
        System.Windows.DragEventArgs e)
    {
        if (GetDragCell(e) is null || SearchBox.Text.Length > 0 || viewer.ScrollableHeight <= 0) return;
        var now = DateTime.UtcNow;
        if ((now - _lastDragScroll).TotalMilliseconds < 45) return;
        double y = e.GetPosition(viewer).Y;
        // Dwelling near the top or bottom edge of the viewer scrolls it,
        // both in the paged view and in a tall folder.
        double zone = Math.Min(60, viewer.ActualHeight / 3);
        int delta = y < zone ? -24 : (y > viewer.ActualHeight - zone ? 24 : 0);
        if (delta == 0) return;
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset + delta);
        _lastDragScroll = now;
    }

    /// <summary>
    /// Enables the undo and redo buttons from the repository's history and puts the pending step's
    /// description in the tooltip.
    /// </summary>
    private void UpdateHistoryActions()
    {
        UndoButton.IsEnabled = _repository.CanUndo;
        RedoButton.IsEnabled = _repository.CanRedo;
        UndoButton.ToolTip = _repository.CanUndo
            ? "撤销：" + _repository.UndoDescription + "  ·  Ctrl+Z"
            : "暂无可撤销的操作（保留本次运行最近 30 步）";
        RedoButton.ToolTip = _repository.CanRedo
            ? "重做：" + _repository.RedoDescription + "  ·  Ctrl+Shift+Z / Ctrl+Y"
            : "暂无可重做的操作";
    }

    /// <summary>
    /// Rebuilds the view after the repository reports a layout change. The work is posted at
    /// Background priority, so it runs after the current input is handled. It is skipped while
    /// closing, before load, or during a run already in progress.
    /// </summary>
    private void OnRepositoryLayoutChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isClosing || !IsLoaded || _historyRefreshPending) return;
            _historyRefreshPending = true;
            try
            {
                CancelPageTransition();
                if (_openFolder is not null)
                {
                    // The open folder is looked up again by Id from current data. If it no longer
                    // exists, the overlay closes without animation.
                    _openFolder = _repository.Data.Folders.FirstOrDefault(x => x.Id == _openFolder.Id);
                }
                if (_openFolder is null && FolderOverlay.Visibility == Visibility.Visible)
                {
                    CloseFolder(animate: false);
                }
                Refresh();
            }
            finally { _historyRefreshPending = false; }
        }), DispatcherPriority.Background);
    }

    private void OnUndoClick(object sender, RoutedEventArgs e) => ApplyHistory(false);
    private void OnRedoClick(object sender, RoutedEventArgs e) => ApplyHistory(true);

    /// <summary>
    /// Undoes or redoes one step, but not while closing or dragging. A false return means there was
    /// nothing to apply. On success it clears transient UI state and the search cache before
    /// refreshing, because the restored data may differ everywhere. A thrown error is shown in a
    /// warning box instead of propagating.
    /// </summary>
    private void ApplyHistory(bool redo)
    {
        if (_isClosing || _dragInProgress) return;
        try
        {
            if (!(redo ? _repository.Redo() : _repository.Undo())) return;
            CancelPageTransition();
            CloseFolder(animate: false);
            _dragCell = null;
            ResetFolderHover();
            AppSearchService.ClearCache();
            Refresh();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, (redo ? "重做" : "撤销") + "未完成，原有记录已保留。\n" + ex.Message,
                "AppSphere", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Collects matching apps from AppSearchService.Search and folders whose match score is
    /// non-negative. It then orders all of them by score, lowest first. OrderBy is stable, so equal
    /// scores keep apps ahead of folders. Folders are scored without aliases.
    /// </summary>
    private List<LauncherCell> SearchCells(string query)
    {
        var scored = new List<LauncherCell>(AppSearchService.Search(_repository.Data.Items, query).Select(CreateItemCell));
        scored.AddRange(_repository.Data.Folders
            .Select(folder => new { folder, score = AppSearchService.GetMatchScore(folder.Id, folder.Name, null, query) })
            .Where(x => x.score >= 0)
            .OrderBy(x => x.score)
            .Select(x => CreateFolderCell(x.folder)));
        return scored
            .OrderBy(cell => AppSearchService.GetMatchScore(cell.Item?.Id ?? cell.Folder!.Id, cell.Name, cell.Item?.SearchAliases, query))
            .ToList();
    }

    /// <summary>
    /// Highlights one search result, but only while the query is non-empty. The index is clamped to
    /// the visible cells, or 0 when there are none. BringIntoView is posted at Loaded priority, so
    /// the item containers exist by the time it runs.
    /// </summary>
    private void UpdateSearchSelection()
    {
        var cells = LauncherItems.Items.OfType<LauncherCell>().ToList();
        _searchSelectionIndex = Compatibility.Clamp(_searchSelectionIndex, 0, Math.Max(0, cells.Count - 1));
        for (int i = 0; i < cells.Count; i++) cells[i].IsSearchSelected = SearchBox.Text.Trim().Length > 0 && i == _searchSelectionIndex;
        if (SearchBox.Text.Trim().Length > 0)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosing) return;
                if (LauncherItems.ItemContainerGenerator.ContainerFromIndex(_searchSelectionIndex) is FrameworkElement f) f.BringIntoView();
            }), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Moves the search highlight by one. Stepping past the last cell of a page turns to the next
    /// result page with the first cell selected. Stepping before the first cell turns back with
    /// index 34, the last slot of a full 35-cell page. Otherwise the index is clamped at the ends.
    /// </summary>
    private void MoveSearchSelection(int direction)
    {
        if (_pageAnimating) CancelPageTransition();
        int count = LauncherItems.Items.Count;
        if (count == 0) return;
        int next = _searchSelectionIndex + direction;
        if (next >= count && _pageIndex + 1 < CurrentPageCount())
        {
            _searchSelectionIndex = 0;
            NavigatePage(+1);
            return;
        }
        if (next < 0 && _pageIndex > 0)
        {
            _searchSelectionIndex = 34;
            NavigatePage(-1);
            return;
        }
        _searchSelectionIndex = Compatibility.Clamp(next, 0, count - 1);
        UpdateSearchSelection();
    }

    /// <summary>
    /// Recreates the page dots on every refresh. The current page's dot is 18 wide at 0.9 opacity,
    /// the others 6 wide at 0.28. Each button's Tag holds its page index for OnPageDotClick.
    /// </summary>
    private void UpdatePageNavigation(int pageCount)
    {
        PreviousButton.IsEnabled = _pageIndex > 0;
        NextButton.IsEnabled = _pageIndex < pageCount - 1;
        PageDots.Children.Clear();
        for (int i = 0; i < pageCount; i++)
        {
            var dot = new System.Windows.Controls.Border
            {
                Width = i == _pageIndex ? 18 : 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Opacity = i == _pageIndex ? 0.9 : 0.28
            };
            dot.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
                "Theme.LauncherText");
            var button = new Button
            {
                Content = dot,
                Tag = i,
                Height = 22,
                MinWidth = 24,
                Padding = new Thickness(5, 0, 5, 0),
                Style = (Style)FindResource("GlassButton"),
                ToolTip = $"第 {i + 1} 页"
            };
            System.Windows.Automation.AutomationProperties.SetName(button, $"第 {i + 1} 页");
            button.Click += OnPageDotClick;
            PageDots.Children.Add(button);
        }
    }

    /// <summary>
    /// Reloads the open folder's title, subtitle and children from the repository, ordered by
    /// Position, and sizes the panel. It closes the overlay when the folder has been deleted.
    /// </summary>
    private void RefreshFolder()
    {
        if (_openFolder is null) return;
        if (!_repository.Data.Folders.Any(x => x.Id == _openFolder.Id)) { CloseFolder(animate: false); return; }
        var children = _repository.Data.Items
            .Where(x => x.FolderId == _openFolder.Id)
            .OrderBy(x => x.Position)
            .ToList();
        FolderTitle.Text = _openFolder.Name;
        FolderSubtitle.Text = $"{children.Count} 个应用  ·  拖动图标可调整顺序";
        FolderItems.ItemsSource = children.Select(CreateItemCell).ToList();
        FitFolderPanel(children.Count);
    }

    /// <summary>
    /// Sizes the folder panel for a child count. With a 1280-wide window and a cell width of 120:
    /// maxWidth is 820, at most floor(750/120) = 6 columns fit, and 7 items are capped at 5
    /// columns. The width is then max(520, 670) = 670 and the rows ceil(7/5) = 2. The height is 162
    /// plus the rows times the cell height, capped at 640 and at the window height minus 48.
    /// </summary>
    private void FitFolderPanel(int itemCount)
    {
        double availableWidth = ActualWidth > 0 ? ActualWidth : Backdrop.ActualWidth;
        double availableHeight = ActualHeight > 0 ? ActualHeight : Backdrop.ActualHeight;
        double maxWidth = Math.Max(200, Math.Min(820, availableWidth - 48));
        double maxHeight = Math.Max(180, availableHeight - 48);
        int columns = Math.Min(Math.Min(5, Math.Max(1, itemCount)),
            Math.Max(1, (int)Math.Floor((maxWidth - 70) / _layout.CellWidth)));
        double width = Math.Min(maxWidth, Math.Max(520, columns * _layout.CellWidth + 70));
        int rows = Math.Max(1, (int)Math.Ceiling(itemCount / (double)columns));
        FolderPanel.Margin = new Thickness(24);
        FolderPanel.Width = width;
        FolderPanel.Height = Math.Min(maxHeight, Math.Min(640, 162 + rows * _layout.CellHeight));
        FolderItems.Tag = columns;
        FolderItems.Width = Math.Min(columns * _layout.CellWidth, Math.Max(1, width - 70));
        FolderRenameButton.Content = width < 480 ? "改名" : "重命名";
        FolderHeading.Margin = new Thickness(0, 0, width < 480 ? 110 : 176, 0);
    }

    /// <summary>
    /// Rebuilds the folder highlight as a clone of the theme accent at 24% opacity. Cloning keeps
    /// the opacity change off the theme's own brush.
    /// </summary>
    private void UpdateDropPalette(object? sender, EventArgs e)
    {
        // Frozen: the same brush is shared by every folder highlight.
        var accent = ThemeManager.Brush("Theme.Accent").Clone();
        accent.Opacity = 0.24;
        accent.Freeze();
        FolderTargetBrush = accent;
    }

    /// <summary>
    /// Changes made before load are ignored. A new query restarts at the first page, the first
    /// selection and the top of the scroller.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        CancelPageTransition();
        _pageIndex = 0;
        _searchSelectionIndex = 0;
        PageScroller.ScrollToTop();
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearSearchButton.Visibility = SearchBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// Clearing the box raises OnSearchChanged, which restores the full page view.
    /// </summary>
    private void OnClearSearch(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void OnPreviousPage(object sender, RoutedEventArgs e) => NavigatePage(-1);
    private void OnNextPage(object sender, RoutedEventArgs e) => NavigatePage(1);

    /// <summary>
    /// Handles the wheel. If the page overflows, the wheel scrolls it. Otherwise events are summed
    /// into a gesture, and a new gesture starts after a 180 ms pause or a change of direction. Once
    /// the sum reaches 60 in either direction, one page turns and the rest of that gesture is
    /// ignored. A touchpad sending +30 three times quickly turns back one page on the second event
    /// and ignores the third.
    /// </summary>
    private void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (_openFolder is not null || _isClosing || e.Delta == 0) return;
        e.Handled = true;
        if (PageScroller.ScrollableHeight > 0.5)
        {
            // When the current page overflows, the wheel scrolls it instead of switching pages.
            PageScroller.ScrollToVerticalOffset(PageScroller.VerticalOffset - e.Delta);
            return;
        }

        var now = DateTime.UtcNow;
        int direction = Math.Sign(e.Delta);
        if ((now - _lastWheelInput).TotalMilliseconds > 180 || _wheelDirection != direction)
        {
            _wheelDelta = 0;
            _wheelGestureConsumed = false;
        }
        _wheelDirection = direction;
        _lastWheelInput = now;
        if (_wheelGestureConsumed) return;
        _wheelDelta += e.Delta;
        // A conventional wheel mouse reports 120 per notch; one notch is one
        // page. Once this gesture changes the page, further events from the
        // same physical notch (or its momentum) are ignored.
        if (Math.Abs(_wheelDelta) < 60 || (now - _lastWheelNavigation).TotalMilliseconds < 180) return;
        // A negative wheel delta (scrolling down) goes to the next page.
        int delta = _wheelDelta < 0 ? 1 : -1;
        _wheelDelta = 0;
        _wheelGestureConsumed = true;
        _lastWheelNavigation = now;
        NavigatePage(delta);
    }

    /// <summary>
    /// Counts pages with the same rule as Refresh: repository pages with no query, 35 results per
    /// page with one, and at least 1 either way.
    /// </summary>
    private int CurrentPageCount()
    {
        string query = SearchBox.Text.Trim();
        if (query.Length == 0) return Math.Max(1, _repository.Data.Pages.Count);
        int count = SearchCells(query).Count;
        return Math.Max(1, (int)Math.Ceiling(count / 35d));
    }

    /// <summary>
    /// Counts from a queued target if there is one, so two quick presses during a slide move two
    /// pages.
    /// </summary>
    private void NavigatePage(int direction)
    {
        if (direction == 0) return;
        RequestPage((_queuedPageIndex ?? _pageIndex) + direction);
    }

    private void OnPageDotClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is int page) RequestPage(page);
    }

    /// <summary>
    /// Rejects page requests while closing, while a folder is open, or out of range. During a slide
    /// it only records the latest target.
    /// </summary>
    private void RequestPage(int target)
    {
        if (_isClosing || _openFolder is not null || target < 0 || target >= CurrentPageCount()) return;
        if (_pageAnimating)
        {
            _queuedPageIndex = target;
            return;
        }
        if (target == _pageIndex) return;
        AnimatePage(target);
    }

    /// <summary>
    /// Slides from the current page to the target. The old cells move to OutgoingItems, and Refresh
    /// fills LauncherItems with the new page. The incoming page starts one viewport width plus 24
    /// away on the side of travel and moves to 0, while the outgoing page moves the same distance
    /// the other way and fades. With ReduceMotion the distance is 0 and the incoming page fades in
    /// from transparent.
    /// </summary>
    private void AnimatePage(int target)
    {
        int direction = Math.Sign(target - _pageIndex);
        var oldCells = LauncherItems.ItemsSource;
        double oldScroll = PageScroller.VerticalOffset;
        // Clears any earlier slide first. That also advances _transitionId, so the id captured
        // next belongs to this slide alone.
        CancelPageTransition();
        _pageAnimating = true;
        int transitionId = _transitionId;
        OutgoingItems.ItemsSource = oldCells;
        OutgoingItems.Visibility = Visibility.Visible;
        OutgoingScroller.Visibility = Visibility.Visible;
        _pageIndex = target;
        Refresh();
        PageScroller.ScrollToTop();
        // Clicks are blocked on the incoming page until the slide ends or is cancelled.
        LauncherItems.IsHitTestVisible = false;

        double distance = ThemeManager.ReduceMotion
            ? 0 : Math.Max(1, PageViewport.ActualWidth + 24) * direction;
        PageTranslate.X = distance;
        LauncherItems.Opacity = ThemeManager.ReduceMotion ? 0 : 0.55;
        // Forces a layout pass, so the outgoing scroller has its content extent before the old
        // offset is restored.
        PageViewport.UpdateLayout();

        // Keep the outgoing page at its old vertical reading position.
        OutgoingScroller.ScrollToVerticalOffset(oldScroll);

        var incoming = Motion(LauncherItems.Opacity, 1, 260);
        incoming.Completed += (_, _) =>
        {
            if (transitionId != _transitionId || _isClosing) return;
            // The queued target is read before CancelPageTransition clears it, then replayed if it
            // differs from the page just reached.
            int queued = _queuedPageIndex ?? int.MinValue;
            CancelPageTransition();
            if (queued != int.MinValue && queued != _pageIndex) RequestPage(queued);
        };
        PageTranslate.BeginAnimation(TranslateTransform.XProperty,
            Motion(distance, 0, 260));
        OutgoingTranslate.BeginAnimation(TranslateTransform.XProperty,
            Motion(0, -distance, 260));
        OutgoingItems.BeginAnimation(OpacityProperty, Motion(1, 0, 260));
        LauncherItems.BeginAnimation(OpacityProperty, incoming);
    }

    /// <summary>
    /// Stops any slide and snaps both grids to their resting state. Passing null to BeginAnimation
    /// removes the animation, so the local values set below take effect. It also invalidates the
    /// running slide's completion handler and drops any queued page.
    /// </summary>
    private void CancelPageTransition()
    {
        _transitionId++;
        _pageAnimating = false;
        _queuedPageIndex = null;
        PageTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        OutgoingTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        LauncherItems.BeginAnimation(OpacityProperty, null);
        OutgoingItems.BeginAnimation(OpacityProperty, null);
        // Reset to the final geometry so an interrupted transition leaves no offset behind.
        PageTranslate.X = OutgoingTranslate.X = 0;
        LauncherItems.Opacity = OutgoingItems.Opacity = 1;
        LauncherItems.IsHitTestVisible = true;
        OutgoingItems.Visibility = Visibility.Collapsed;
        OutgoingScroller.Visibility = Visibility.Collapsed;
        OutgoingItems.ItemsSource = null;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => CloseAnimated();

    /// <summary>
    /// Keyboard precedence: undo/redo, Escape, Left/Right paging, Enter, then Up/Down. Ctrl+Z,
    /// Ctrl+Y and Ctrl+Shift+Z act on launcher history only when focus is not in a text box, so
    /// they still edit text in the search box.
    /// </summary>
    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_isClosing)
        {
            e.Handled = true;
            return;
        }
        // Keys consumed by an input method or a dead key belong to the search box.
        if (e.Key is System.Windows.Input.Key.ImeProcessed or System.Windows.Input.Key.DeadCharProcessed) return;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        bool undo = e.Key == System.Windows.Input.Key.Z && modifiers == System.Windows.Input.ModifierKeys.Control;
        bool redo = (e.Key == System.Windows.Input.Key.Y && modifiers == System.Windows.Input.ModifierKeys.Control)
                    || (e.Key == System.Windows.Input.Key.Z && modifiers == (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift));
        if ((undo || redo)
            && System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase
            && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            ApplyHistory(redo);
            e.Handled = true;
            return;
        }
        // Escape unwinds one level at a time: close the folder, else clear the query, else close
        // the launcher.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            if (_openFolder is not null) CloseFolder();
            else if (SearchBox.Text.Length > 0) SearchBox.Clear();
            else CloseAnimated();
            return;
        }
        // Arrow keys turn pages only without a query, so in the search box they still move the
        // caret.
        if ((e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
            && SearchBox.Text.Length == 0 && _openFolder is null)
        {
            NavigatePage(e.Key == System.Windows.Input.Key.Left ? -1 : 1);
            e.Handled = true;
            return;
        }
        // Enter opens the highlighted folder or launches the highlighted app. The launcher closes
        // only when Launch reports success.
        if (e.Key == System.Windows.Input.Key.Enter && SearchBox.Text.Trim().Length > 0 && _openFolder is null)
        {
            if (_pageAnimating) CancelPageTransition();
            var selected = LauncherItems.Items.OfType<LauncherCell>().ElementAtOrDefault(_searchSelectionIndex);
            if (selected?.Folder is { } folder) OpenFolder(folder);
            else if (selected?.Item is { } item && _service.Launch(item, this)) CloseAnimated();
            e.Handled = true;
            return;
        }
        if (e.Key is System.Windows.Input.Key.Down or System.Windows.Input.Key.Up)
        {
            if (SearchBox.Text.Trim().Length > 0 && _openFolder is null)
            {
                MoveSearchSelection(e.Key == System.Windows.Input.Key.Down ? 1 : -1);
                e.Handled = true;
            }
        }
    }

    private void OnBackdropMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a press on the Backdrop itself closes the launcher, not a press on anything inside
        // it.
        if (ReferenceEquals(e.OriginalSource, Backdrop)) CloseAnimated();
    }

    /// <summary>
    /// Closes the launcher once: a second call is ignored. Hit testing is turned off so nothing
    /// reacts during the 180 ms fade, and Close runs when the fade completes.
    /// </summary>
    private void CloseAnimated()
    {
        if (_isClosing) return;
        _isClosing = true;
        CancelPageTransition();
        IsHitTestVisible = false;
        var anim = Motion(Opacity, 0, 180);
        anim.Completed += (_, _) => Close();
        if (!ThemeManager.ReduceMotion)
        {
            SceneScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                Motion(SceneScale.ScaleX, 0.98, 180));
            SceneScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                Motion(SceneScale.ScaleY, 0.98, 180));
        }
        BeginAnimation(OpacityProperty, anim);
    }

    public void RequestClose() => CloseAnimated();

    /// <summary>
    /// Returns true and marks the click handled while a drag is running or before
    /// _suppressClickUntil.
    /// </summary>
    private bool SuppressClick(RoutedEventArgs e)
    {
        if (!_dragInProgress && DateTime.UtcNow >= _suppressClickUntil) return false;
        e.Handled = true;
        return true;
    }

    private void OnCellClick(object sender, RoutedEventArgs e)
    {
        if (SuppressClick(e) || (sender as Button)?.Tag is not LauncherCell cell) return;
        if (cell.Folder is not null) OpenFolder(cell.Folder);
        else if (cell.Item is not null && _service.Launch(cell.Item, this)) CloseAnimated();
    }

    private void OnFolderItemClick(object sender, RoutedEventArgs e)
    {
        // A completed drag must open nothing, while a fresh click afterwards still should.
        if (SuppressClick(e)) return;
        if ((sender as Button)?.Tag is LauncherCell { Item: { } item } && _service.Launch(item, this)) CloseAnimated();
    }

    /// <summary>
    /// Opens a folder overlay. RefreshFolder can null _openFolder when the folder no longer exists,
    /// and then nothing is shown. Any half-finished scale or opacity animation is removed, and
    /// _folderTransitionId is bumped, so a pending close cannot hide the overlay just opened.
    /// </summary>
    private void OpenFolder(LauncherFolder folder)
    {
        CancelPageTransition();
        _folderTransitionId++;
        _openFolder = folder;
        RefreshFolder();
        if (_openFolder is null) return;
        LauncherScene.IsHitTestVisible = false;
        FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        FolderScale.ScaleX = FolderScale.ScaleY = 1;
        FolderOverlay.BeginAnimation(OpacityProperty, null);
        FolderOverlay.Opacity = 0;
        FolderOverlay.Visibility = Visibility.Visible;
        FolderOverlay.BeginAnimation(OpacityProperty, Motion(0, 1, 210));
        if (!ThemeManager.ReduceMotion)
        {
            FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                Motion(0.94, 1, 230));
            FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                Motion(0.94, 1, 230));
        }
    }

    /// <summary>
    /// Hides the folder overlay. Without animation it hides at once. Otherwise it fades out, and
    /// the completion unhides the scene and refocuses search only if no newer open or close has
    /// happened since.
    /// </summary>
    private void CloseFolder(bool animate = true)
    {
        _openFolder = null;
        int transitionId = ++_folderTransitionId;
        if (!animate)
        {
            FolderOverlay.BeginAnimation(OpacityProperty, null);
            FolderOverlay.Visibility = Visibility.Collapsed;
            LauncherScene.IsHitTestVisible = true;
            return;
        }
        var anim = Motion(FolderOverlay.Opacity, 0, 180);
        anim.Completed += (_, _) =>
        {
            if (transitionId != _folderTransitionId) return;
            FolderOverlay.Visibility = Visibility.Collapsed;
            FolderOverlay.Opacity = 1;
            LauncherScene.IsHitTestVisible = true;
            SearchBox.Focus();
        };
        if (!ThemeManager.ReduceMotion)
        {
            FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                Motion(FolderScale.ScaleX, 0.97, 180));
            FolderScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                Motion(FolderScale.ScaleY, 0.97, 180));
        }
        FolderOverlay.BeginAnimation(OpacityProperty, anim);
    }

    private void OnCloseFolder(object sender, RoutedEventArgs e) => CloseFolder();

    private void OnFolderBackdropClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, FolderOverlay)) CloseFolder();
    }

    /// <summary>
    /// Marks presses inside the panel handled, so they do not bubble on to the outer handlers.
    /// </summary>
    private void OnFolderPanelMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;

    private void OnRenameOpenFolder(object sender, RoutedEventArgs e)
    {
        if (_openFolder is not null) Rename(CreateFolderCell(_openFolder));
    }

    /// <summary>
    /// Records the press point and the pressed cell. A drag starts later in OnCellMouseMove, once
    /// the pointer moves far enough.
    /// </summary>
    private void OnCellMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        _dragStart = e.GetPosition(this);
        _dragCell = (sender as Button)?.Tag as LauncherCell;
    }

    private void OnCellMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_dragInProgress) _dragCell = null;
    }

    /// <summary>
    /// Starts a drag once the pointer moves past the system drag distance on either axis with the
    /// left button held. No drag starts while searching or during a slide. DoDragDrop does not
    /// return until the drop or cancel. Clicks are suppressed 450 ms ahead, and again for 300 ms
    /// after the drag ends.
    /// </summary>
    private void OnCellMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _dragCell is null
            || SearchBox.Text.Length > 0 || _pageAnimating) return;
        var p = e.GetPosition(this);
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var source = _dragCell;
        _dragInProgress = true;
        _suppressClickUntil = DateTime.UtcNow.AddMilliseconds(450);
        DragHint.Text = "拖到图标两侧移动 · 在图标中央停留后可组合";
        DragHint.Visibility = Visibility.Visible;
        try
        {
            WinDragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DragFormat, source), WinDragDropEffects.Move);
        }
        finally
        {
            _dragInProgress = false;
            _dragCell = null;
            _suppressClickUntil = DateTime.UtcNow.AddMilliseconds(300);
            EndDragFeedback();
        }
    }

    /// <summary>
    /// Returns the dragged cell only for drags carrying this window's format.
    /// </summary>
    private static LauncherCell? GetDragCell(System.Windows.DragEventArgs e)
        => e.Data.GetDataPresent(DragFormat) ? e.Data.GetData(DragFormat) as LauncherCell : null;

    /// <summary>
    /// Compares cells by item or folder Id, so cells rebuilt by Refresh still match the dragged
    /// one.
    /// </summary>
    private static bool SameCell(LauncherCell a, LauncherCell b)
        => (a.Item is not null && b.Item?.Id == a.Item.Id)
           || (a.Folder is not null && b.Folder?.Id == a.Folder.Id);
    private static Guid? CellId(LauncherCell cell) => cell.Item?.Id ?? cell.Folder?.Id;

    private void OnCellDragEnter(object sender, System.Windows.DragEventArgs e)
    {
        if (GetDragCell(e) is null) return;
        // Highlights a cell as a drop target only for this window's own drags.
        if (sender is Button b) b.Background = DropTargetBrush;
    }

    private void OnCellDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        if (sender is Button b) b.ClearValue(Button.BackgroundProperty);
        // Leaving the armed target cancels the pending combine.
        if (ReferenceEquals(sender, _folderHoverButton)) ResetFolderHover();
    }

    /// <summary>
    /// Picks the drop action from the horizontal position: fraction is x divided by the button
    /// width. An app over a folder goes into it. Two top-level apps combine when the pointer dwells
    /// in the middle band from 0.32 to 0.68. Otherwise the left half drops before the target and
    /// the right half after it. On a 100-wide cell, x = 20 reorders before and x = 50 arms a
    /// combine.
    /// </summary>
    private void OnCellDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source is null || (sender as Button)?.Tag is not LauncherCell target
            || SameCell(source, target) || SearchBox.Text.Length > 0)
        {
            e.Effects = WinDragDropEffects.None;
            e.Handled = true;
            return;
        }
        var button = (Button)sender;
        double fraction = e.GetPosition(button).X / Math.Max(1, button.ActualWidth);
        if (target.Folder is not null && source.Item is not null)
        {
            ResetFolderHover(clearButton: false);
            button.Background = FolderTargetBrush;
            DragHint.Text = $"释放后放入“{target.Name}”";
        }
        else if (CanCreateFolder(source, target) && fraction > 0.32 && fraction < 0.68)
        {
            // Near the cell edges a drop reorders; over the middle of a cell it
            // combines into a folder only after a short dwell.
            ArmFolderHover(target, button);
            DragHint.Text = _folderDropArmed
                ? $"释放后与“{target.Name}”组合"
                : $"在“{target.Name}”上稍停可组合";
            button.Background = _folderDropArmed ? FolderTargetBrush : DropTargetBrush;
        }
        else
        {
            ResetFolderHover(clearButton: false);
            button.Background = DropTargetBrush;
            DragHint.Text = fraction > 0.5 ? $"释放后移到“{target.Name}”后面" : $"释放后移到“{target.Name}”前面";
        }
        e.Effects = WinDragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// A folder can be created only from two apps that are both outside any folder.
    /// </summary>
    private static bool CanCreateFolder(LauncherCell source, LauncherCell target)
        => source.Item is not null && target.Item is not null && source.Item.FolderId is null && target.Item.FolderId is null;

    /// <summary>
    /// Repeated drag-over events on the same target and button do not restart the dwell timer.
    /// Moving to another target resets it.
    /// </summary>
    private void ArmFolderHover(LauncherCell target, Button button)
    {
        if (_folderHoverTargetId == CellId(target) && ReferenceEquals(_folderHoverButton, button)) return;
        ResetFolderHover(clearButton: false);
        _folderHoverTargetId = CellId(target);
        _folderHoverButton = button;
        _folderHoverTimer.Start();
    }

    /// <summary>
    /// When the dwell elapses, the combine is armed only if a drag is still active and a target is
    /// still recorded.
    /// </summary>
    private void OnFolderHoverTimer(object? sender, EventArgs e)
    {
        _folderHoverTimer.Stop();
        if (!_dragInProgress || _folderHoverButton is null || _folderHoverTargetId is null) return;
        _folderDropArmed = true;
        _folderHoverButton.Background = FolderTargetBrush;
        if ((_folderHoverButton.Tag as LauncherCell) is { } target)
            DragHint.Text = $"释放后与“{target.Name}”组合";
    }

    /// <summary>
    /// clearButton false keeps the current highlight, for callers that repaint the button
    /// themselves right after.
    /// </summary>
    private void ResetFolderHover(bool clearButton = true)
    {
        _folderHoverTimer.Stop();
        if (clearButton && _folderHoverButton is not null) _folderHoverButton.ClearValue(Button.BackgroundProperty);
        _folderHoverTargetId = null;
        _folderHoverButton = null;
        _folderDropArmed = false;
    }

    /// <summary>
    /// Clears every drop highlight and hint once DoDragDrop returns, whether the drag was dropped
    /// or cancelled.
    /// </summary>
    private void EndDragFeedback()
    {
        ResetFolderHover();
        PreviousButton.ClearValue(Button.BackgroundProperty);
        NextButton.ClearValue(Button.BackgroundProperty);
        FolderExitDropZone.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
        DragHint.Visibility = Visibility.Collapsed;
        // Re-read the model so an open folder shows its committed state after the drag.
        if (_openFolder is not null) RefreshFolder();
    }

    /// <summary>
    /// Applies a drop on a cell in priority order: into a folder, then combine (only if armed for
    /// this exact target), then reorder. The source's original folder is cleaned up afterwards,
    /// because the item may have left it. A newly created folder is opened after Refresh.
    /// </summary>
    private void OnCellDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source is null || (sender as Button)?.Tag is not LauncherCell target || SameCell(source, target)) return;
        e.Handled = true;
        var button = (Button)sender;
        double fraction = e.GetPosition(button).X / Math.Max(1, button.ActualWidth);
        var sourceFolderId = source.Item?.FolderId;
        LauncherFolder? newFolder = null;
        if (target.Folder is not null && source.Item is not null)
        {
            MoveItemToFolderEnd(source.Item, target.Folder);
        }
        else if (CanCreateFolder(source, target) && _folderDropArmed && _folderHoverTargetId == CellId(target))
        {
            newFolder = CreateFolder(source.Item!, target.Item!);
        }
        else
        {
            ReorderTopLevel(source, target, fraction > 0.5);
        }
        CleanupEmptyFolder(sourceFolderId);
        _repository.NormalizePositions();
        _repository.Save();
        ResetFolderHover();
        Refresh();
        if (newFolder is not null) OpenFolder(newFolder);
    }

    /// <summary>
    /// The new folder takes the target app's page and slot. Inside it the target comes first (0)
    /// and the dragged app second (1).
    /// </summary>
    private LauncherFolder CreateFolder(LauncherItem source, LauncherItem target)
    {
        var folder = new LauncherFolder { Name = "新文件夹", PageId = target.PageId, Position = target.Position };
        _repository.Data.Folders.Add(folder);
        target.FolderId = folder.Id;
        target.Position = 0;
        source.FolderId = folder.Id;
        source.PageId = folder.PageId;
        source.Position = 1;
        return folder;
    }

    /// <summary>
    /// Puts the item after the folder's other children. A folder with 3 other children gives
    /// position 3, and NormalizePositions later tidies the numbering.
    /// </summary>
    private void MoveItemToFolderEnd(LauncherItem item, LauncherFolder folder)
    {
        item.FolderId = folder.Id;
        item.PageId = folder.PageId;
        item.Position = _repository.Data.Items.Count(x => x.FolderId == folder.Id && x.Id != item.Id);
    }

    /// <summary>
    /// Moves the source onto the target's page; a folder's children follow it. It then rebuilds
    /// that page's cells, removes the source and reinserts it beside the target. With [A, B, C],
    /// dropping A after C gives [B, C] with C at index 1, an insert at 2, and [B, C, A]. Positions
    /// are rewritten as 0 to n-1.
    /// </summary>
    private void ReorderTopLevel(LauncherCell source, LauncherCell target, bool after)
    {
        var pageId = target.Item?.PageId ?? target.Folder!.PageId;
        if (source.Item is not null)
        {
            source.Item.FolderId = null;
            source.Item.PageId = pageId;
        }
        if (source.Folder is not null)
        {
            source.Folder.PageId = pageId;
            foreach (var child in _repository.Data.Items.Where(x => x.FolderId == source.Folder.Id)) child.PageId = pageId;
        }
        int pageIndex = _repository.Data.Pages.FindIndex(x => x.Id == pageId);
        var cells = TopCells(pageIndex);
        cells.RemoveAll(x => SameCell(x, source));
        int indexOfTarget = cells.FindIndex(x => SameCell(x, target));
        if (after) indexOfTarget++;
        cells.Insert(Compatibility.Clamp(indexOfTarget, 0, cells.Count), source);
        ApplyTopPositions(cells);
    }

    /// <summary>
    /// Writes list order back as Position on each cell's item or folder.
    /// </summary>
    private static void ApplyTopPositions(IReadOnlyList<LauncherCell> cells)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            if (cells[i].Item is not null) cells[i].Item!.Position = i;
            if (cells[i].Folder is not null) cells[i].Folder!.Position = i;
        }
    }

    private void OnGridDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Refuses drags while searching, because the visible order then is search rank, not
        // layout.
        if (GetDragCell(e) is null || SearchBox.Text.Length > 0) { e.Effects = WinDragDropEffects.None; return; }
        ResetFolderHover(clearButton: false);
        DragHint.Text = "释放后移到本页末尾"; e.Effects = WinDragDropEffects.Move; e.Handled = true;
    }

    private void OnGridDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source is null || SearchBox.Text.Length > 0) return;
        e.Handled = true;
        // A drop on empty grid space appends the source to the end of the current page.
        MoveToPage(source, _pageIndex);
    }

    /// <summary>
    /// Allows only app-to-app reordering inside the open folder, before or after by half width. The
    /// hint appears in the subtitle, which RefreshFolder restores after the drag.
    /// </summary>
    private void OnFolderItemDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source?.Item is not { } sourceItem || _openFolder is null || (sender as Button)?.Tag is not LauncherCell { Item: { } target } || sourceItem.Id == target.Id)
        {
            e.Effects = WinDragDropEffects.None; e.Handled = true; return;
        }
        var button = (Button)sender;
        bool after = e.GetPosition(button).X > button.ActualWidth / 2;
        button.Background = DropTargetBrush;
        FolderSubtitle.Text = after ? $"释放后移到“{target.Name}”后面" : $"释放后移到“{target.Name}”前面";
        e.Effects = WinDragDropEffects.Move; e.Handled = true;
    }

    /// <summary>
    /// Inserts the dragged app next to the target inside the open folder. The app may come from the
    /// top level or another folder. Its siblings, excluding itself, are ordered by Position. It is
    /// inserted before or after the target and the group is renumbered from 0.
    /// </summary>
    private void OnFolderItemDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (_openFolder is null || source?.Item is not { } sourceItem || (sender as Button)?.Tag is not LauncherCell { Item: { } target } || sourceItem.Id == target.Id) return;
        e.Handled = true;
        var oldFolderId = sourceItem.FolderId;
        sourceItem.FolderId = _openFolder.Id;
        sourceItem.PageId = _openFolder.PageId;
        var siblings = _repository.Data.Items.Where(x => x.FolderId == _openFolder.Id && x.Id != sourceItem.Id).OrderBy(x => x.Position).ToList();
        int index = siblings.FindIndex(x => x.Id == target.Id);
        if (e.GetPosition((Button)sender).X > ((Button)sender).ActualWidth / 2) index++;
        siblings.Insert(Compatibility.Clamp(index, 0, siblings.Count), sourceItem);
        for (int i = 0; i < siblings.Count; i++) siblings[i].Position = i;
        CleanupEmptyFolder(oldFolderId);
        _repository.NormalizePositions();
        _repository.Save();
        Refresh();
    }

    private void OnFolderGridDragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (_openFolder is null || GetDragCell(e)?.Item is null) { e.Effects = WinDragDropEffects.None; return; }
        FolderSubtitle.Text = "释放后放到文件夹末尾"; e.Effects = WinDragDropEffects.Move; e.Handled = true;
    }

    /// <summary>
    /// A drop on empty space in the folder grid appends the app to the open folder's end.
    /// </summary>
    private void OnFolderGridDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (_openFolder is null || source?.Item is null) return;
        e.Handled = true;
        var oldFolderId = source.Item.FolderId;
        MoveItemToFolderEnd(source.Item, _openFolder);
        CleanupEmptyFolder(oldFolderId);
        _repository.NormalizePositions();
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// The exit zone reacts only to apps that currently sit in a folder.
    /// </summary>
    private void OnFolderExitDragEnter(object sender, System.Windows.DragEventArgs e)
    {
        if (GetDragCell(e)?.Item?.FolderId is null) return;
        FolderExitDropZone.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
            "Theme.Hover");
    }

    private void OnFolderExitDragLeave(object sender, System.Windows.DragEventArgs e)
        => FolderExitDropZone.ClearValue(System.Windows.Controls.Border.BackgroundProperty);

    private void OnFolderExitDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var item = GetDragCell(e)?.Item;
        if (item?.FolderId is null) { e.Effects = WinDragDropEffects.None; return; }
        e.Effects = WinDragDropEffects.Move;
        e.Handled = true;
    }

    private void OnFolderExitDrop(object sender, System.Windows.DragEventArgs e)
    {
        var item = GetDragCell(e)?.Item;
        if (item?.FolderId is null) return;
        e.Handled = true;
        MoveItemOutOfFolder(item);
    }

    /// <summary>
    /// Moves an app out of its folder to the end of the folder's page. The position equals the
    /// top-level count taken while the app is still inside the folder, so it lands last. Falls back
    /// to the app's own page when the folder is gone, and to the first page when the page cannot be
    /// found.
    /// </summary>
    private void MoveItemOutOfFolder(LauncherItem item)
    {
        var oldFolderId = item.FolderId;
        var oldFolder = oldFolderId is null
            ? null : _repository.Data.Folders.FirstOrDefault(x => x.Id == oldFolderId.Value);
        var pageId = oldFolder?.PageId ?? item.PageId;
        int pageIndex = _repository.Data.Pages.FindIndex(x => x.Id == pageId);
        item.FolderId = null;
        item.PageId = pageId;
        item.Position = TopCells(Math.Max(0, pageIndex)).Count;
        CleanupEmptyFolder(oldFolderId);
        _repository.NormalizePositions();
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// Removes a folder once no item refers to it any more, closing its overlay if it is open. A
    /// null id or a missing folder does nothing.
    /// </summary>
    private void CleanupEmptyFolder(Guid? folderId)
    {
        if (folderId is null || _repository.Data.Items.Any(x => x.FolderId == folderId)) return;
        var folder = _repository.Data.Folders.FirstOrDefault(x => x.Id == folderId.Value);
        if (folder is null) return;
        _repository.Data.Folders.Remove(folder);
        if (_openFolder?.Id == folder.Id) CloseFolder(animate: false);
    }

    /// <summary>
    /// Appends a cell to the end of another page and switches the view there. Out-of-range indexes
    /// are ignored. The end position is counted before the move, so a cell already on that page
    /// ends up last after NormalizePositions. An app is also taken out of any folder, and a
    /// folder's children follow it to the page.
    /// </summary>
    private void MoveToPage(LauncherCell source, int newIndex)
    {
        if (newIndex < 0 || newIndex >= _repository.Data.Pages.Count) return;
        var oldFolderId = source.Item?.FolderId;
        var page = _repository.Data.Pages[newIndex];
        int position = TopCells(newIndex).Count;
        if (source.Item is not null)
        {
            source.Item.PageId = page.Id;
            source.Item.FolderId = null;
            source.Item.Position = position;
        }
        if (source.Folder is not null)
        {
            source.Folder.PageId = page.Id;
            source.Folder.Position = position;
            foreach (var item in _repository.Data.Items.Where(x => x.FolderId == source.Folder.Id)) item.PageId = page.Id;
        }
        CleanupEmptyFolder(oldFolderId);
        _repository.NormalizePositions();
        _repository.Save();
        _pageIndex = newIndex;
        Refresh();
    }

    private void OnPageTargetDragEnter(object sender, System.Windows.DragEventArgs e)
    {
        if (GetDragCell(e) is null || sender is not Button { IsEnabled: true } b) return;
        b.Background = DropTargetBrush;
    }

    private void OnPageTargetDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        if (sender is Button b) b.ClearValue(Button.BackgroundProperty);
    }

    private void OnPageTargetDragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (GetDragCell(e) is null || sender is not Button { IsEnabled: true } b) { e.Effects = WinDragDropEffects.None; return; }
        DragHint.Text = b == PreviousButton ? "释放后移到上一页" : "释放后移到下一页";
        e.Effects = WinDragDropEffects.Move; e.Handled = true;
    }

    private void OnPreviousDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source is null) return;
        e.Handled = true;
        MoveToPage(source, _pageIndex - 1);
    }

    private void OnNextDrop(object sender, System.Windows.DragEventArgs e)
    {
        var source = GetDragCell(e);
        if (source is null) return;
        e.Handled = true;
        MoveToPage(source, _pageIndex + 1);
    }

    /// <summary>
    /// Builds a fresh context menu for each right-click, with handlers closing over that cell.
    /// Alias and retarget entries appear only for apps, the latter not for ShellLocation items.
    /// "Move out of folder" appears only for apps inside a folder.
    /// </summary>
    private void OnCellRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as Button)?.Tag is not LauncherCell cell) return;
        e.Handled = true;
        var menu = new ContextMenu();
        var rename = new MenuItem
        {
            Header = "重命名"
        };
        rename.Click += (_, _) => Rename(cell);
        menu.Items.Add(rename);
        if (cell.Item is not null)
        {
            var aliases = new MenuItem { Header = "搜索别名…" };
            aliases.Click += (_, _) => EditSearchAliases(cell.Item);
            menu.Items.Add(aliases);
        }
        var move = new MenuItem
        {
            Header = "移动到"
        };
        var moveEarlier = new MenuItem { Header = "向前一格" };
        moveEarlier.Click += (_, _) => MoveRelative(cell, -1);
        var moveLater = new MenuItem { Header = "向后一格" };
        moveLater.Click += (_, _) => MoveRelative(cell, 1);
        move.Items.Add(moveEarlier);
        move.Items.Add(moveLater);
        if (cell.Item?.FolderId is not null)
        {
            move.Items.Add(new Separator());
            var remove = new MenuItem { Header = "移出文件夹" };
            remove.Click += (_, _) => MoveItemOutOfFolder(cell.Item!);
            move.Items.Add(remove);
        }
        move.Items.Add(new Separator());
        for (int i = 0; i < _repository.Data.Pages.Count; i++)
        {
            // Each page entry needs its own copy of the loop index. Otherwise every handler would
            // see the final value of i.
            int pageIndex = i;
            var item = new MenuItem { Header = $"第 {i + 1} 页" };
            item.Click += (_, _) => MoveToPage(cell, pageIndex);
            move.Items.Add(item);
        }
        menu.Items.Add(move);
        if (cell.Item is not null && cell.Item.Kind != LauncherItemKind.ShellLocation)
        {
            var changeTarget = new MenuItem { Header = "重新指定目标…" };
            changeTarget.Click += (_, _) => ChangeTarget(cell.Item);
            menu.Items.Add(changeTarget);
        }
        menu.Items.Add(new Separator());
        var removeFromLauncher = new MenuItem { Header = "从启动台移除" };
        removeFromLauncher.Click += (_, _) => Remove(cell);
        menu.Items.Add(removeFromLauncher);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Moves a cell one slot earlier or later, either among its folder's siblings or among its
    /// page's top-level cells. A move past either end is clamped to where it already is and returns
    /// without saving. Moving the second of [A, B, C] later gives [A, C, B].
    /// </summary>
    private void MoveRelative(LauncherCell cell, int delta)
    {
        if (delta == 0) return;
        if (cell.Item?.FolderId is { } folderId)
        {
            var siblings = _repository.Data.Items
                .Where(x => x.FolderId == folderId).OrderBy(x => x.Position).ToList();
            int from = siblings.FindIndex(x => x.Id == cell.Item.Id);
            int to = Compatibility.Clamp(from + delta, 0, siblings.Count - 1);
            if (from == to) return;
            siblings.RemoveAt(from); siblings.Insert(to, cell.Item);
            for (int i = 0; i < siblings.Count; i++) siblings[i].Position = i;
        }
        else
        {
            Guid? pageId = cell.Item?.PageId ?? cell.Folder?.PageId;
            int pageIndex = _repository.Data.Pages.FindIndex(x => x.Id == pageId);
            var cells = TopCells(Math.Max(0, pageIndex));
            int from = cells.FindIndex(x => SameCell(x, cell));
            int to = Compatibility.Clamp(from + delta, 0, cells.Count - 1);
            if (from == to) return;
            cells.RemoveAt(from); cells.Insert(to, cell); ApplyTopPositions(cells);
        }
        _repository.NormalizePositions();
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// A cancelled or blank answer leaves the name unchanged.
    /// </summary>
    private void Rename(LauncherCell cell)
    {
        var text = PromptWindow.Ask(this, "重命名", "名称", cell.Name, null, 80)?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        if (cell.Item is not null) cell.Item.Name = text;
        else if (cell.Folder is not null) cell.Folder.Name = text;
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// Retargets an app. Folder items pick a directory, which updates the target, source and
    /// working directory, extracts a new icon and invalidates its cached image. Other items pick a
    /// file, and the service builds a replacement at the same page, position and folder with the
    /// same name. The replacement keeps a copy of the aliases and replaces the old item.
    /// </summary>
    private void ChangeTarget(LauncherItem item)
    {
        if (item.Kind == LauncherItemKind.Folder)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "重新指定“" + item.Name + "”的文件夹",
                SelectedPath = Directory.Exists(item.Target) ? item.Target : "",
                ShowNewFolderButton = true
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            item.Target = dialog.SelectedPath;
            item.SourcePath = dialog.SelectedPath;
            item.WorkingDirectory = dialog.SelectedPath;
            item.IconPath = ShellIconExtractor.Extract(
                dialog.SelectedPath, Guid.NewGuid(), _repository.StorageIconDirectory);
            LauncherIconCache.Invalidate(item.IconPath);
            _repository.Save();
            Refresh();
            return;
        }
        var dlg = new OpenFileDialog
        {
            Filter = "可执行文件|*.exe;*.lnk;*.url|所有文件|*.*",
            Title = "重新指定“" + item.Name + "”的目标"
        };
        if (dlg.ShowDialog(this) != true) return;
        var replacement = _service.CreateFromFile(dlg.FileName, item.PageId, item.Position, item.FolderId, item.Name);
        if (replacement is null)
        {
            MessageBox.Show(this, "所选文件无法作为启动目标。", "AppSphere", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        replacement.SearchAliases = item.SearchAliases?.ToList() ?? [];
        _repository.Data.Items.Remove(item);
        _repository.Data.Items.Add(replacement);
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// Edits an app's search aliases. Input splits on ASCII or full-width commas and semicolons and
    /// on line breaks, then is trimmed and de-duplicated ignoring case. A null answer is a cancel,
    /// while an empty one clears the aliases. More than 8 aliases, or any longer than 48
    /// characters, rejects the whole input. If Save throws, the previous aliases are put back.
    /// </summary>
    private void EditSearchAliases(LauncherItem item)
    {
        var text = PromptWindow.Ask(this, "搜索别名", "别名（用逗号或分号分隔）",
            string.Join("; ", item.SearchAliases ?? []),
            "例如 ps; 修图。留空可清除，不会改变应用名称。", 512);
        if (text is null) return;
        var aliases = text.Split([',', '，', ';', '；', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (aliases.Count > 8 || aliases.Any(x => x.Length > 48))
        {
            MessageBox.Show(this, "最多设置 8 个别名，每个不超过 48 个字符。",
                "搜索别名", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var previous = item.SearchAliases ?? [];
        item.SearchAliases = aliases;
        try { _repository.Save(); }
        catch (Exception ex)
        {
            item.SearchAliases = previous;
            MessageBox.Show(this, "别名保存失败：" + ex.Message, "AppSphere",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        Refresh();
    }

    /// <summary>
    /// After confirmation, removes an app or a whole folder, including its children, from the
    /// launcher. Icons leave the cache, and a folder emptied by removing its last app is deleted
    /// too.
    /// </summary>
    private void Remove(LauncherCell cell)
    {
        if (MessageBox.Show(this, "从 AppSphere 移除“" + cell.Name + "”？\n这不会卸载应用。",
            "AppSphere", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (cell.Item is not null)
        {
            _repository.Data.Items.Remove(cell.Item);
            LauncherIconCache.Invalidate(cell.Item.IconPath);
            CleanupEmptyFolder(cell.Item.FolderId);
        }
        if (cell.Folder is not null)
        {
            foreach (var child in _repository.Data.Items.Where(x => x.FolderId == cell.Folder.Id).ToList())
            {
                _repository.Data.Items.Remove(child);
                LauncherIconCache.Invalidate(child.IconPath);
            }
            _repository.Data.Folders.Remove(cell.Folder);
            if (_openFolder?.Id == cell.Folder.Id) CloseFolder(animate: false);
        }
        _repository.Save();
        Refresh();
    }

    /// <summary>
    /// Any running slide is cancelled first, then the grid is refreshed after the applications are
    /// added.
    /// </summary>
    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        CancelPageTransition();
        App.CurrentApp.AddApplications();
        Refresh();
    }
}
