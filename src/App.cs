/*
 * Runs the tray-hosted process: it keeps a single instance, loads the repository, and keeps one
 * OrbWindow per resolved display, rebuilding them after display changes through a 300 ms debounce
 * timer. Every entry point (orb clicks, tray double-click, quick-menu commands, drops, startup
 * arguments) passes through gates built from IsDataTransferInProgress, _modalDepth and the set of
 * visible windows, so nothing opens during a transfer, modal dialog or editor. The full launcher,
 * mini launcher and quick menu exclude each other: opening one closes the rest.
 * RefreshSurfaceState then tells every orb whether any surface is open and arms or stops a
 * 30-second idle timer that clears the icon and search caches. Dialogs run inside
 * WithModalOperation, which raises _modalDepth and, on exit, replays any display refresh that was
 * deferred meanwhile.
 */
using Microsoft.Win32;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace AppSphere;

public partial class App : Application
{
    /// <summary>
    /// Orbs from the last rebuild, in target order; _orbs[0] also becomes MainWindow. Methods
    /// snapshot it with ToArray where orb callbacks could run during the loop.
    /// </summary>
    private readonly List<OrbWindow> _orbs = [];
    /// <summary>
    /// Created in OnStartup and held for the process lifetime; disposed only in OnExit.
    /// </summary>
    private Mutex? _singleInstance;
    private Forms.NotifyIcon? _tray;
    private TrayMenu? _trayMenu;
    /// <summary>
    /// Window the open quick menu is anchored to. Its Deactivated handler is attached in
    /// ShowQuickMenuFor and detached in OnQuickMenuClosed.
    /// </summary>
    private Window? _menuOwner;
    private OrbWindow? _orb;
    private MiniLauncherWindow? _miniLauncher;
    /// <summary>
    /// Orb that opened the current mini launcher, so a second request from that same orb closes the
    /// panel instead of reopening it.
    /// </summary>
    private OrbWindow? _miniSource;
    public static App CurrentApp => (App)Current;
    public AppRepository? Repository => _repository;
    public OrbWindow? Orb => _orb;
    public IReadOnlyList<OrbWindow> Orbs => _orbs;
    public bool IsDataTransferInProgress { get; private set; }
    public bool IsQuickMenuOpen => _trayMenu?.IsOpen == true;
    /// <summary>
    /// Stricter than IsOrbInteractionAllowed: any visible window other than the orbs and the mini
    /// launcher blocks a drop, including an open full launcher, and an active orb must exist.
    /// </summary>
    public bool CanAcceptOrbDrop => !IsDataTransferInProgress
        && _orb != null
        && _modalDepth == 0
        && !HasDisabledSurface
        && !Windows.Cast<Window>().Any(
            w => w.IsVisible && w is not OrbWindow && w != _miniLauncher);
    private bool _checkingForUpdates;
    private AppRepository? _repository;
    private DispatcherTimer? _displayRefreshTimer;
    private DispatcherTimer? _idleResourceTimer;
    /// <summary>
    /// Set whenever a rebuild is wanted and cleared only after a rebuild finishes, so a deferred
    /// rebuild is not lost while the gates are closed.
    /// </summary>
    private bool _displayRefreshPending;
    /// <summary>
    /// Stops RebuildOrbs from re-entering itself while it closes and shows orb windows.
    /// </summary>
    private bool _rebuildingOrbs;
    private bool _shuttingDown;
    /// <summary>
    /// Nesting count of WithModalOperation calls; while above zero, orbs are suspended and idle
    /// cache release stays off.
    /// </summary>
    private int _modalDepth;
    /// <summary>
    /// Any other visible WPF window, such as settings or update dialogs, counts here and blocks orb
    /// interaction.
    /// </summary>
    private bool HasEditorWindow => Windows.Cast<Window>().Any(
        w => w.IsVisible
              && w is not OrbWindow
              && w is not LauncherWindow
              && w is not MiniLauncherWindow);

    /// <summary>
    /// True when a visible launcher or mini launcher is one that NativeMethods.CanInteract rejects.
    /// </summary>
    private bool HasDisabledSurface => Windows.Cast<Window>().Any(
        w => w.IsVisible
              && (w is LauncherWindow or MiniLauncherWindow)
              && !NativeMethods.CanInteract(w));

    public bool IsOrbInteractionAllowed =>
        !IsDataTransferInProgress && _modalDepth == 0 && !HasEditorWindow && !HasDisabledSurface;
    private bool CanUseLayoutHistory => IsOrbInteractionAllowed;

    /// <summary>
    /// While active, the tray strip is disabled and the open surfaces are closed so they cannot be
    /// used mid-transfer. Turning it off replays any display rebuild that RebuildOrbs deferred
    /// during the transfer.
    /// </summary>
    public void SetDataTransferInProgress(bool active)
    {
        IsDataTransferInProgress = active;
        if (_tray?.ContextMenuStrip != null)
            _tray.ContextMenuStrip.Enabled = !active;
        if (active)
        {
            CloseMiniLauncher();
            CloseQuickMenu();
        }
        RefreshOrbInteraction();
        if (!active && _displayRefreshPending)
            ScheduleDisplayRefresh();
    }

    private void RefreshOrbInteraction()
    {
        // The first flag suspends orbs for both transfers and modal dialogs; the second tells them
        // the suspension is specifically a transfer.
        foreach (var orb in _orbs.ToArray())
            orb.SetInteractionSuspended(IsDataTransferInProgress || _modalDepth > 0, IsDataTransferInProgress);
    }

    public void MarkOrbActive(OrbWindow source)
    {
        // Orbs already dropped by a rebuild, or hidden, are ignored, so this path never makes a
        // stale window active.
        if (_orbs.Contains(source) && source.IsVisible)
            _orb = source;
    }

    /// <summary>
    /// Chooses the visible orb on the monitor under the cursor, matched by device name without
    /// regard to case. With no orb there, it falls back to _orb, or to the first orb if _orb is
    /// null or stale. The result is null only when no orbs exist. Example: cursor on a monitor that
    /// has no orb, with _orb on another one, returns _orb.
    /// </summary>
    private OrbWindow? OrbAtPointer()
    {
        var display = Forms.Screen.FromPoint(Forms.Cursor.Position).DeviceName;
        var target = _orbs.FirstOrDefault(
            x => x.IsVisible && string.Equals(x.CurrentDisplayId, display, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            if (_orb is null || !_orbs.Contains(_orb))
                return _orbs.FirstOrDefault();
            target = _orb;
        }
        return target;
    }

    public void ToggleLauncherAtPointer()
    {
        var target = OrbAtPointer();
        if (target != null) RequestLauncher(target, true);
    }

    public void OpenLauncherAtPointer()
    {
        var target = OrbAtPointer();
        if (target != null) RequestLauncher(target);
    }

    public void RevealActiveOrb()
    {
        // Skipped while any gate is closed, so an orb is not revealed under a dialog or during a
        // transfer.
        if (!IsOrbInteractionAllowed) return;
        var target = OrbAtPointer();
        if (target is null) return;
        MarkOrbActive(target);
        target.RevealForActivation();
    }

    /// <summary>
    /// At most one full launcher stays open. Every other orb's launcher is closed. With toggle set
    /// and the source already open, the source closes too and nothing reopens; otherwise the source
    /// opens. Example: a tray double-click calls the non-toggle form, so a launcher that is already
    /// open stays open.
    /// </summary>
    public void RequestLauncher(OrbWindow source, bool toggle = false)
    {
        if (!IsOrbInteractionAllowed || !_orbs.Contains(source) || !NativeMethods.CanInteract(source)) return;
        MarkOrbActive(source);
        CloseMiniLauncher();
        CloseQuickMenu();
        var wasOpen = source.IsLauncherOpen;
        foreach (var orb in _orbs)
            if (orb != source || (toggle && wasOpen)) orb.CloseLauncher();
        if (!(toggle && wasOpen)) source.OpenLauncherCore();
        RefreshSurfaceState();
    }

    /// <summary>
    /// A surface counts as open if the quick menu, the mini launcher or any full launcher is
    /// showing. Every orb receives the same flag, and the idle timer runs only when nothing is
    /// open.
    /// </summary>
    public void RefreshSurfaceState()
    {
        var active = IsQuickMenuOpen || _miniLauncher != null || _orbs.Any(x => x.IsLauncherOpen);
        foreach (var orb in _orbs.ToArray())
            orb.SetSurfaceOpen(active);
        UpdateIdleResourceRelease(active);
    }

    /// <summary>
    /// Shutdown, an open surface or a modal dialog stops the countdown. Otherwise the timer is
    /// created once, the handler is detached and reattached so it is attached exactly once, and an
    /// already running timer is left alone so repeated calls do not restart the 30 seconds.
    /// </summary>
    private void UpdateIdleResourceRelease(bool surfaceOpen)
    {
        if (_shuttingDown || surfaceOpen || _modalDepth > 0)
        {
            _idleResourceTimer?.Stop();
            return;
        }
        _idleResourceTimer ??= new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _idleResourceTimer.Tick -= OnIdleResourceRelease;
        _idleResourceTimer.Tick += OnIdleResourceRelease;
        if (!_idleResourceTimer.IsEnabled) _idleResourceTimer.Start();
    }

    private void OnIdleResourceRelease(object? sender, EventArgs e)
    {
        // One-shot: the timer stops first. State is checked again because windows may have opened
        // without passing through RefreshSurfaceState; any visible non-orb window cancels the
        // release.
        _idleResourceTimer?.Stop();
        if (_shuttingDown || _modalDepth > 0 || IsQuickMenuOpen || _miniLauncher != null
            || _orbs.Any(x => x.IsLauncherOpen)
            || Windows.Cast<Window>().Any(w => w.IsVisible && w is not OrbWindow))
            return;
        LauncherIconCache.Clear();
        AppSearchService.ClearCache();
    }

    public void SetOrbPositionLocked(bool locked)
    {
        // Ignored while interaction is blocked. The setting is written, every orb reapplies it,
        // and the change is saved once.
        if (_repository is null || !IsOrbInteractionAllowed) return;
        _repository.Data.Settings.OrbPositionLocked = locked;
        foreach (var orb in _orbs)
            orb.ApplyLockState();
        _repository.Save();
    }

    public void ScheduleDisplayRefresh()
    {
        // Calls from other threads are marshalled to the dispatcher. Each call restarts the 300 ms
        // timer, so a burst of display events yields one rebuild. Before OnStartup creates the
        // timer, only the pending flag is set.
        if (_shuttingDown || Dispatcher.HasShutdownStarted) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ScheduleDisplayRefresh);
            return;
        }
        _displayRefreshPending = true;
        _displayRefreshTimer?.Stop();
        _displayRefreshTimer?.Start();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents may raise this off the UI thread; ScheduleDisplayRefresh handles the
        // marshalling.
        ScheduleDisplayRefresh();
    }

    private void RebuildOrbs()
    {
        if (_repository is null || _rebuildingOrbs || _shuttingDown) return;
        // When blocked, the flag stays set and the timer restarts, so the rebuild is retried every
        // 300 ms until the gates open. SetDataTransferInProgress and WithModalOperation also
        // replay it.
        if (!IsOrbInteractionAllowed)
        {
            // 文件传输期间绝不关闭或重建正在等待并操作的 HUD。
            _displayRefreshPending = true;
            _displayRefreshTimer?.Start();
            return;
        }
        _rebuildingOrbs = true;
        try
        {
            var settings = _repository.Data.Settings;
            // Targets come from the current screens, the primary screen and the display settings.
            var targets = DisplayService.ResolveDisplayIds(
                Forms.Screen.AllScreens.Select(x => x.DeviceName),
                Forms.Screen.PrimaryScreen?.DeviceName,
                settings.UseSelectedDisplays,
                settings.SelectedDisplayIds,
                settings.OrbMonitor);
            // With no targets, the existing orbs are kept and the pending flag stays set, so the
            // next refresh tries again.
            if (targets.Count == 0) return;
            // Captured before teardown so the active role can follow the same monitor into the new
            // set of orbs.
            var activeId = _orb?.CurrentDisplayId;
            CloseMiniLauncher();
            CloseQuickMenu();
            foreach (var orb in _orbs.ToArray()) orb.ReallyClose();
            _orbs.Clear();
            _orb = null;
            var manualSelection = DisplayService.IsManualSelection(
                settings.UseSelectedDisplays, settings.SelectedDisplayIds);
            foreach (var target in targets)
            {
                // A target ID is passed only in manual selection mode, otherwise null; the last
                // argument is true only for the first orb created.
                var orb = new OrbWindow(_repository, manualSelection ? target : null, _orbs.Count == 0);
                _orbs.Add(orb);
                // Keeps _orb non-null while the remaining orbs are created and shown.
                _orb ??= orb;
                orb.Show();
            }
            // Example: if the active orb was on monitor B and B is still a target, B's new orb
            // becomes active; if B is gone, the first orb does.
            _orb = _orbs.FirstOrDefault(
                x => string.Equals(x.CurrentDisplayId, activeId, StringComparison.OrdinalIgnoreCase))
                ?? _orbs[0];
            MainWindow = _orbs[0];
            _displayRefreshPending = false;
            RefreshOrbInteraction();
            RefreshSurfaceState();
        }
        finally { _rebuildingOrbs = false; }
    }

    /// <summary>
    /// Closes transient surfaces, raises the modal depth and halts the idle timer before the
    /// operation. The finally block always undoes this, even when the operation throws. Nested
    /// calls keep orbs suspended until the outermost one ends.
    /// </summary>
    private T WithModalOperation<T>(Func<T> operation)
    {
        CloseMiniLauncher();
        CloseQuickMenu();
        _modalDepth++;
        _idleResourceTimer?.Stop();
        RefreshOrbInteraction();
        try { return operation(); }
        finally
        {
            _modalDepth--;
            RefreshOrbInteraction();
            RefreshSurfaceState();
            if (_displayRefreshPending) ScheduleDisplayRefresh();
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // A second process signals the running one and exits: the open-launcher request if
        // "--open-launcher" is among its arguments, otherwise the show request.
        _singleInstance = new Mutex(true, "Local\\AppSphere.SingleInstance", out var created);
        if (!created)
        {
            if (e.Args.Any(arg => string.Equals(
                    arg, "--open-launcher", StringComparison.OrdinalIgnoreCase)))
                NativeMethods.BroadcastOpenLauncherRequest();
            else NativeMethods.BroadcastShowRequest();
            Shutdown();
            return;
        }
        base.OnStartup(e);
        try
        {
            _repository = new AppRepository(null);
            _repository.LoadOrCreate();
            // The theme is applied before any orb or tray window is created.
            ThemeManager.Apply(_repository.Data.Settings.ThemeId, _repository.Data.Settings.ReduceMotion);
            // Runs once on first start. It is marked complete even if nothing is imported, so it
            // never runs automatically again.
            if (!_repository.Data.ImportCompleted)
            {
                var importResult = new MyDockFinderImporter(_repository).Import(false);
                _repository.Data.ImportCompleted = true;
                _repository.Data.LastImportMessage = importResult.Message;
                _repository.Save();
            }
            // Runs while the stored cache version is below 3, then records 3, so it happens once
            // per data file.
            if (_repository.Data.IconCacheVersion < 3)
            {
                IconCacheMaintenance.RefreshAll(_repository);
                _repository.Data.IconCacheVersion = 3;
                _repository.Save();
            }
            // Undo and redo start this session from an empty history, after the startup writes
            // above.
            _repository.ClearHistory();
            // Created before the first RebuildOrbs because a deferred rebuild restarts this timer.
            // The tick is one-shot and rebuilds only if a refresh is still pending.
            _displayRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _displayRefreshTimer.Tick += (_, _) =>
            {
                _displayRefreshTimer.Stop();
                if (_displayRefreshPending) RebuildOrbs();
            };
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            RebuildOrbs();
            CreateTray();
            _ = Task.Run(AppSearchService.WarmUp);
            Dispatcher.BeginInvoke(
                () => UpdateInstaller.AcknowledgeStartup(e.Args),
                DispatcherPriority.Background);
            _repository.LayoutChanged += OnAppLayoutChanged;
            // "--open-backup" implies the settings window. Only one of settings, launcher or mini
            // launcher is acted on, in that order of priority. Each is queued so it runs after
            // startup finishes.
            var openBackupOnLoad = e.Args.Any(
                arg => string.Equals(
                    arg, "--open-backup", StringComparison.OrdinalIgnoreCase));
            var openSettingsOnLoad = openBackupOnLoad || e.Args.Any(
                arg => string.Equals(
                    arg, "--open-settings", StringComparison.OrdinalIgnoreCase));
            if (openSettingsOnLoad)
                Dispatcher.BeginInvoke(
                    () => OpenSettingsCore(openBackupOnLoad));
            else if (e.Args.Any(
                    arg => string.Equals(
                        arg, "--open-launcher", StringComparison.OrdinalIgnoreCase)))
                Dispatcher.BeginInvoke(OpenLauncherAtPointer);
            else if (e.Args.Any(
                    arg => string.Equals(
                        arg, "--open-mini", StringComparison.OrdinalIgnoreCase)))
                Dispatcher.BeginInvoke(ShowMiniLauncher);
            if (e.Args.Any(arg => string.Equals(arg, "--post-update", StringComparison.OrdinalIgnoreCase)))
                Dispatcher.BeginInvoke(() => _tray?.ShowBalloonTip(3500,
                    "AppSphere 已更新",
                    $"V{Compatibility.FormatVersion(typeof(App).Assembly.GetName().Version)} 已就绪，启动台数据保持不变。",
                    Forms.ToolTipIcon.Info));

            // Not awaited; CheckForUpdates catches its own failures.
            if (_repository.Data.Settings.CheckUpdatesOnStartup)
                _ = CheckForUpdatesAfterStartupAsync();
        }
        catch (Exception ex)
        {
            // Any failure while loading or building the UI ends the process after this message.
            MessageBox.Show($"AppSphere 启动失败：\n{ex.Message}", "AppSphere",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// The tray icon's Windows Forms strip is never shown: Opening is always cancelled and the WPF
    /// quick menu opens instead. The strip's Enabled flag still lets SetDataTransferInProgress
    /// block right-clicks during a transfer.
    /// </summary>
    private void CreateTray()
    {
        _tray = new Forms.NotifyIcon
        {
            Text = "AppSphere 应用球",
            Visible = true,
            Icon = AppIconFactory.CreateIcon()
        };
        _trayMenu = new TrayMenu();
        // Commands are queued with BeginInvoke so they run after the menu's own event has
        // returned.
        _trayMenu.CommandRequested += (_, e) => Dispatcher.BeginInvoke(() => ExecuteTrayCommand(e));
        _trayMenu.Closed += OnQuickMenuClosed;
        var trayStrip = new Forms.ContextMenuStrip();
        trayStrip.Items.Add("AppSphere");
        trayStrip.Opening += (_, e) =>
        {
            e.Cancel = true;
            Dispatcher.BeginInvoke(ShowQuickMenu);
        };
        _tray.ContextMenuStrip = trayStrip;
        // Double-click goes straight to the launcher under the pointer unless a transfer is
        // running.
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(() =>
        {
            if (IsDataTransferInProgress) return;
            CloseQuickMenu();
            OpenLauncherAtPointer();
        });
    }

    public void ShowQuickMenu()
    {
        ShowQuickMenuFor(OrbAtPointer());
    }

    /// <summary>
    /// Requires an active orb. Other surfaces and drop feedback are closed first. Closing the old
    /// menu fires OnQuickMenuClosed, which detaches the previous owner before a new one is chosen.
    /// Menu items are refreshed with the autostart state and a flag saying interaction is blocked.
    /// </summary>
    private void ShowQuickMenuFor(OrbWindow? source)
    {
        if (IsDataTransferInProgress || _trayMenu is null) return;
        if (_orb is null) return;
        if (source is not null) MarkOrbActive(source);
        CloseMiniLauncher();
        CloseQuickMenu();
        foreach (var orb in _orbs)
            orb.CloseDropFeedback();
        _trayMenu.Refresh(_repository!.Data.Settings, StartupManager.IsEnabled(),
            !IsOrbInteractionAllowed);
        _trayMenu.RefreshHistory(_repository!, CanUseLayoutHistory);
        // Anchors to the last visible, interactive non-orb window in Application.Windows, falling
        // back to the active orb.
        _menuOwner = Windows.Cast<Window>().LastOrDefault(
            w => w.IsVisible
                 && NativeMethods.CanInteract(w)
                 && w is not OrbWindow)
            ?? _orb;
        _trayMenu.PlacementTarget = _menuOwner;
        // Deactivation of the owner closes the menu. PreparePopupMenu here is paired with
        // CompletePopupMenu in OnQuickMenuClosed.
        _menuOwner.Deactivated += OnMenuOwnerDeactivated;
        NativeMethods.PreparePopupMenu(_menuOwner);
        _trayMenu.IsOpen = true;
        RefreshSurfaceState();
    }

    private void OnMenuOwnerDeactivated(object? sender, EventArgs e)
    {
        CloseQuickMenu();
    }

    /// <summary>
    /// Reverses the setup from ShowQuickMenuFor, then refreshes surface state so the idle timer can
    /// start again.
    /// </summary>
    private void OnQuickMenuClosed(object? sender, RoutedEventArgs e)
    {
        if (_menuOwner is not null)
        {
            _menuOwner.Deactivated -= OnMenuOwnerDeactivated;
            NativeMethods.CompletePopupMenu(_menuOwner);
            _menuOwner = null;
        }
        if (_trayMenu is not null) _trayMenu.PlacementTarget = null;
        RefreshSurfaceState();
    }

    public void CloseQuickMenu()
    {
        if (_trayMenu is not null) _trayMenu.IsOpen = false;
    }

    public void ShowMiniLauncher()
    {
        var target = OrbAtPointer();
        if (target != null) ShowMiniLauncher(target);
    }

    /// <summary>
    /// Same gates as RequestLauncher. A repeat request from the orb that opened the panel only
    /// closes it. Otherwise every full launcher closes first, so only one surface is open.
    /// </summary>
    public void ShowMiniLauncher(OrbWindow source)
    {
        if (!IsOrbInteractionAllowed || !_orbs.Contains(source) || !NativeMethods.CanInteract(source)) return;
        MarkOrbActive(source);
        if (_miniLauncher != null && _miniSource == source) { CloseMiniLauncher(); return; }
        CloseMiniLauncher();
        foreach (var orb in _orbs) orb.CloseLauncher();
        CloseQuickMenu();
        foreach (var orb in _orbs)
            orb.CloseDropFeedback();
        var panel = new MiniLauncherWindow(_repository!);
        _miniLauncher = panel;
        _miniSource = source;
        panel.Closed += (_, _) =>
        {
            // The reference is cleared only if it still points at this panel, so a late Closed
            // from an old panel cannot drop a newer one.
            if (_miniLauncher == panel) { _miniLauncher = null; _miniSource = null; }
            RefreshSurfaceState();
        };
        // Both requests capture the originating orb and are queued so they run after the panel's
        // event returns.
        panel.FullLauncherRequested += (_, _) => Dispatcher.BeginInvoke(() => RequestLauncher(source));
        panel.ManagementRequested += (_, _) => Dispatcher.BeginInvoke(() => ShowQuickMenuFor(source));
        RefreshSurfaceState();
        panel.ShowNear(source);
    }

    public void CloseMiniLauncher() => _miniLauncher?.Close();

    /// <summary>
    /// The layout event may arrive off the UI thread. The work is marshalled, clears drop feedback
    /// and refreshes undo state only when the quick menu is showing.
    /// </summary>
    private void OnAppLayoutChanged(object? sender, EventArgs e)
    {
        void Update()
        {
            foreach (var orb in _orbs) orb.CloseDropFeedback();
            if (IsQuickMenuOpen)
                _trayMenu?.RefreshHistory(_repository!, CanUseLayoutHistory);
        }
        if (Dispatcher.CheckAccess()) Update();
        else Dispatcher.BeginInvoke(Update);
    }

    public Task ImportDroppedAsync(DropPayload payload) =>
        _orb is null ? Task.CompletedTask : ImportDroppedAsync(payload, _orb);

    /// <summary>
    /// The transfer flag is held for the whole import. Preparation races a 30-second delay. On
    /// timeout it keeps running in the background: a later success is discarded on the UI thread
    /// and a fault is read so it is observed. The TimeoutException then reaches the catch block.
    /// There prepared is still null, so nothing is discarded twice.
    /// </summary>
    public async Task ImportDroppedAsync(DropPayload payload, OrbWindow source)
    {
        if (!CanAcceptOrbDrop || !_orbs.Contains(source) || !NativeMethods.CanInteract(source)) return;
        MarkOrbActive(source);
        var service = new DropImportService(_repository!);
        PreparedDrop? prepared = null;
        SetDataTransferInProgress(true);
        source.ShowDropFeedback("正在读取项目…", false, true);
        try
        {
            var preparing = service.PrepareAsync(payload);
            var completed = await Task.WhenAny(preparing, Task.Delay(TimeSpan.FromSeconds(30)));
            if (completed != preparing)
            {
                _ = preparing.ContinueWith(task =>
                {
                    if (task.Status == TaskStatus.RanToCompletion && !Dispatcher.HasShutdownStarted)
                        Dispatcher.BeginInvoke(() => service.Discard(task.Result));
                    else if (task.IsFaulted) _ = task.Exception;
                }, TaskScheduler.Default);
                throw new TimeoutException("读取超时，本次未添加。请尝试较少的项目或本地文件。");
            }
            prepared = await preparing;
            var result = service.Commit(prepared);
            // The flag clears before the feedback so the orb shows the result in its normal,
            // unsuspended state.
            SetDataTransferInProgress(false);
            source.ShowDropFeedback(result.Message, result.Added > 0, false);
        }
        catch (Exception ex)
        {
            if (prepared is not null) service.Discard(prepared);
            SetDataTransferInProgress(false);
            source.ShowDropFeedback("添加未完成：" + ex.Message, false, false);
        }
        finally
        {
            // Covers the case where showing the feedback itself threw after the flag was set.
            if (IsDataTransferInProgress) SetDataTransferInProgress(false);
        }
    }

    public void UndoLastLayoutChange(bool redo = false)
    {
        if (!CanUseLayoutHistory) return;
        try
        {
            // A false result means there was nothing to undo or redo, and nothing is shown. On
            // success the search cache is cleared because item names or positions changed.
            if (redo ? _repository!.Redo() : _repository!.Undo())
            {
                AppSearchService.ClearCache();
                _orb?.ShowDropFeedback(redo ? "已重做操作" : "已撤销操作", false, false);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("操作未完成：\n" + ex.Message, "AppSphere",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExecuteTrayCommand(TrayMenuCommandEventArgs e)
    {
        // Checked again because this runs queued after the menu click, and state may have changed
        // in between.
        if (!IsOrbInteractionAllowed) return;
        CloseQuickMenu();
        try
        {
            switch (e.Command)
            {
                case TrayMenuCommand.OpenLauncher: if (_orb is not null) RequestLauncher(_orb); break;
                case TrayMenuCommand.AddApplications: AddApplications(); break;
                case TrayMenuCommand.Settings: OpenSettings(); break;
                case TrayMenuCommand.Backup: OpenSettingsCore(true); break;
                case TrayMenuCommand.CheckUpdates: CheckForUpdates(true); break;
                case TrayMenuCommand.Reimport: Reimport(); break;
                case TrayMenuCommand.Undo: UndoLastLayoutChange(); break;
                case TrayMenuCommand.Redo: UndoLastLayoutChange(true); break;
                case TrayMenuCommand.LockPosition: SetOrbPositionLocked(e.IsChecked); break;
                case TrayMenuCommand.Startup: StartupManager.SetEnabled(e.IsChecked); break;
                case TrayMenuCommand.Exit: ExitApplication(); break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("操作未完成：\n" + ex.Message, "AppSphere",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Selected files are appended to the last page. Positions are normalised and the data saved
    /// once for the whole batch. The count includes only files AddFile accepted.
    /// </summary>
    public void AddApplications()
    {
        if (!IsOrbInteractionAllowed) return;
        var dialog = new OpenFileDialog
        {
            Filter = "可启动文件|*.exe;*.lnk;*.url|所有文件|*.*",
            Multiselect = true,
            Title = "添加应用到 AppSphere"
        };
        if (WithModalOperation(() => dialog.ShowDialog(_orb) == true) != true) return;
        var service = new LauncherItemService(_repository!);
        int added = 0;
        foreach (var path in dialog.FileNames)
            if (service.AddFile(path, _repository!.Data.Pages.Count - 1)) added++;
        _repository!.NormalizePositions();
        _repository.Save();
        WithModalOperation(() => MessageBox.Show(_orb, $"已添加 {added} 个应用。", "AppSphere",
            MessageBoxButton.OK, MessageBoxImage.Information));
    }

    private void Reimport()
    {
        if (!IsOrbInteractionAllowed) return;
        // Runs the importer with true, then reports its message; the icon is informational only
        // when something was added.
        var result = new MyDockFinderImporter(_repository!).Import(true);
        WithModalOperation(() => MessageBox.Show(_orb, result.Message, "AppSphere",
            MessageBoxButton.OK, result.Added > 0 ? MessageBoxImage.Information : MessageBoxImage.None));
    }

    private void OpenSettings()
    {
        OpenSettingsCore(false);
    }

    /// <summary>
    /// An open settings window is reused even though it makes HasEditorWindow true, so only a
    /// transfer blocks this path. A new window needs all gates open. After OK, restored data
    /// reapplies the theme and clears the caches, and the orbs are always rebuilt from the saved
    /// settings.
    /// </summary>
    private void OpenSettingsCore(bool showBackup)
    {
        if (IsDataTransferInProgress) return;
        var existing = Windows.OfType<SettingsWindow>().FirstOrDefault(w => w.IsVisible);
        if (existing is not null)
        {
            if (showBackup) existing.ShowBackupSection();
            existing.Activate();
            return;
        }
        if (!IsOrbInteractionAllowed) return;
        var window = new SettingsWindow(_repository!) { Owner = _orb };
        if (showBackup) window.Loaded += (_, _) => window.ShowBackupSection();
        if (WithModalOperation(window.ShowDialog) == true)
        {
            if (window.DataRestored)
            {
                ThemeManager.Apply(_repository!.Data.Settings.ThemeId,
                    _repository.Data.Settings.ReduceMotion);
                LauncherIconCache.Clear();
                AppSearchService.ClearCache();
            }
            RebuildOrbs();
        }
    }

    /// <summary>
    /// Waits three seconds, then runs a silent check on the UI thread.
    /// </summary>
    private async Task CheckForUpdatesAfterStartupAsync()
    {
        await Task.Delay(3000);
        await Dispatcher.InvokeAsync(() => CheckForUpdates(false));
    }

    /// <summary>
    /// Only one check runs at a time; a user request during a check gets a "please wait" message.
    /// Gates are checked again after the network await. The check time is saved even when nothing
    /// is shown. An automatic check stays silent behind a dialog or editor, and only user-initiated
    /// checks report errors.
    /// </summary>
    public async void CheckForUpdates(bool userInitiated, Window? owner = null)
    {
        if (IsDataTransferInProgress || _shuttingDown || HasDisabledSurface) return;
        if (_checkingForUpdates)
        {
            if (userInitiated)
                WithModalOperation(() => ShowUpdateCheckInProgressMessage(owner));
            return;
        }
        _checkingForUpdates = true;
        try
        {
            var result = await UpdateService.CheckAsync();
            if (IsDataTransferInProgress || _shuttingDown || HasDisabledSurface) return;
            _repository!.Data.Settings.LastUpdateCheckUtc = DateTime.UtcNow;
            _repository.Save();
            if (!userInitiated && (_modalDepth > 0 || HasEditorWindow)) return;
            if (userInitiated && owner is not null &&
                (!owner.IsVisible || !NativeMethods.CanInteract(owner))) return;
            if (!result.IsUpdateAvailable)
            {
                if (userInitiated) WithModalOperation(() => ShowLatestMessage(result, owner));
                return;
            }
            WithModalOperation(() =>
            {
                var window = new UpdateWindow(result) { Owner = ResolveUpdateOwner(owner) };
                return window.ShowDialog();
            });
        }
        catch (Exception ex)
        {
            if (userInitiated && !_shuttingDown && !IsDataTransferInProgress && !HasDisabledSurface)
                WithModalOperation(() => ShowUpdateFailureMessage(ex, owner));
        }
        finally
        {
            _checkingForUpdates = false;
        }
    }

    /// <summary>
    /// Falls back from the given owner, to the last interactive non-orb, non-mini window, to the
    /// active orb. Returns null when none of them is visible and interactive.
    /// </summary>
    private Window? ResolveUpdateOwner(Window? owner)
    {
        if (owner is not null && owner is not MiniLauncherWindow
            && owner.IsVisible && NativeMethods.CanInteract(owner))
            return owner;
        var fallback = Windows.Cast<Window>().LastOrDefault(
            w => w.IsVisible
                 && w is not OrbWindow
                 && w is not MiniLauncherWindow
                 && NativeMethods.CanInteract(w));
        if (fallback is not null) return fallback;
        return _orb?.IsVisible == true && NativeMethods.CanInteract(_orb) ? _orb : null;
    }

    private MessageBoxResult ShowUpdateCheckInProgressMessage(Window? owner)
    {
        return MessageBox.Show(ResolveUpdateOwner(owner), "正在检查更新，请稍候。",
            "AppSphere OTA", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private MessageBoxResult ShowLatestMessage(UpdateCheckResult result, Window? owner) =>
        MessageBox.Show(ResolveUpdateOwner(owner),
            "当前已是最新版本 V" +
            Compatibility.FormatVersion(result.CurrentVersion) + "。",
            "AppSphere OTA", MessageBoxButton.OK, MessageBoxImage.Information);

    private MessageBoxResult ShowUpdateFailureMessage(Exception ex, Window? owner) =>
        MessageBox.Show(ResolveUpdateOwner(owner),
            "暂时无法检查更新：\n" + ex.Message,
            "AppSphere OTA", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Refused during a transfer. _shuttingDown is set before windows close, so their Closed
    /// handlers reaching RefreshSurfaceState cannot rearm the idle timer.
    /// </summary>
    public void ExitApplication()
    {
        if (IsDataTransferInProgress) return;
        _repository?.Save();
        _shuttingDown = true;
        _displayRefreshTimer?.Stop();
        _idleResourceTimer?.Stop();
        CloseMiniLauncher();
        CloseQuickMenu();
        _tray?.ContextMenuStrip?.Dispose();
        _tray?.Dispose();
        _tray = null;
        foreach (var orb in _orbs.ToArray()) orb.ReallyClose();
        _orbs.Clear();
        Shutdown();
    }

    /// <summary>
    /// Repeats the cleanup for shutdowns that bypass ExitApplication, such as a startup failure or
    /// a second instance. The static SystemEvents handler is detached and the single-instance mutex
    /// released.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _shuttingDown = true;
        _displayRefreshTimer?.Stop();
        _idleResourceTimer?.Stop();
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        CloseMiniLauncher();
        CloseQuickMenu();
        _tray?.ContextMenuStrip?.Dispose();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
