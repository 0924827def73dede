/*
 * The floating orb: one borderless, topmost window per target display, built in code like
 * PromptWindow. It is placed in device pixels on its screen's working area from the position
 * stored per display (DisplayService), moves by dragging unless locked, docks to the left or right
 * edge on release and saves its place. Clicks and drops go through App (launcher, mini launcher,
 * import with OrbDropFeedback); it owns the LauncherWindow of its screen. The primary orb also
 * holds the global hotkey and hears the second-start broadcasts and display changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using DeviceRect = System.Drawing.Rectangle;
using Forms = System.Windows.Forms;

namespace AppSphere;

public sealed class OrbWindow : Window
{
    private const int DragThreshold = 4;
    private readonly AppRepository _repository;
    // Set only in manual display selection; such an orb stays on its display.
    private readonly string? _displayId;
    private readonly bool _primary;
    private readonly OrbDropFeedback _feedback = new();
    private readonly DispatcherTimer _topmostTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly Ellipse _ring;
    private Forms.Screen _screen;
    private LauncherWindow? _launcher;
    private System.Drawing.Point? _press;
    private DeviceRect _pressBounds;
    private bool _dragging, _locked, _suspended, _surfaceOpen, _reallyClosing;
    // DPI the orb was last sized for; a WM_DPICHANGED carrying another value is a display change.
    private int _dpi;

    public OrbWindow(AppRepository repository, string? displayId, bool primary)
    {
        _repository = repository;
        _displayId = displayId;
        _primary = primary;
        var settings = repository.Data.Settings;
        _screen = Forms.Screen.AllScreens.FirstOrDefault(s => string.Equals(
                      s.DeviceName, displayId ?? settings.OrbMonitor, StringComparison.OrdinalIgnoreCase))
                  ?? Forms.Screen.PrimaryScreen ?? Forms.Screen.AllScreens[0];
        _locked = settings.OrbPositionLocked;
        Title = "AppSphere 应用球";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowDrop = true;
        Cursor = Cursors.Hand;
        UseLayoutRounding = true;

        // Drawn like the tray icon (AppIconFactory) on its 32-unit grid.
        var canvas = new Canvas { Width = 32, Height = 32 };
        AddEllipse(canvas, 2, 2, 28, 28).Fill = new LinearGradientBrush(
            Color.FromRgb(255, 95, 184), Color.FromRgb(91, 82, 220), new Point(0, 0), new Point(1, 1));
        AddEllipse(canvas, 8, 6, 10, 6).Fill = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255));
        _ring = AddEllipse(canvas, 2, 2, 28, 28);
        _ring.Stroke = Brushes.White;
        _ring.StrokeThickness = 1.5;
        _ring.Visibility = Visibility.Hidden;
        Content = new Viewbox
        {
            Child = canvas,
            RenderTransform = _scale,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };

        SourceInitialized += (_, _) =>
        {
            if (_primary)
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                HwndSource.FromHwnd(hwnd).AddHook(WndProc);
                RegisterHotkey(hwnd);
            }
            var position = settings.DisplayPositions.TryGetValue(CurrentDisplayId, out var saved) ? saved
                : new OrbDisplayPosition
                {
                    LeftRatio = settings.OrbLeftRatio,
                    TopRatio = settings.OrbTopRatio,
                    DockEdge = settings.DockEdge
                };
            var size = ApplyOrbSize();
            Place(DisplayService.RestoreBounds(_screen.WorkingArea, size, size, position));
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (_suspended) return;
            App.CurrentApp.MarkOrbActive(this);
            _press = Forms.Cursor.Position;
            _pressBounds = NativeMethods.WindowBounds(this);
            _dragging = false;
            CaptureMouse();
            e.Handled = true;
        };
        MouseMove += (_, _) => OnDragMove();
        MouseLeftButtonUp += (_, _) =>
        {
            var click = _press is not null && !_dragging;
            ReleaseMouseCapture();
            if (click && !_suspended) App.CurrentApp.RequestLauncher(this, true);
        };
        LostMouseCapture += (_, _) =>
        {
            if (_press is null) return;
            _press = null;
            if (_dragging && !_locked) FinishDrag();
            _dragging = false;
        };
        MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (!_suspended) App.CurrentApp.ShowMiniLauncher(this);
        };
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        Drop += async (_, e) =>
        {
            e.Handled = true;
            if (!_suspended && DropImportService.ReadPayload(e.Data) is { } payload)
                await App.CurrentApp.ImportDroppedAsync(payload, this);
        };
        if (settings.EnhancedOrbTopmost)
        {
            _topmostTimer.Tick += (_, _) =>
            {
                if (!_suspended && !_surfaceOpen) NativeMethods.PromoteTopmost(this);
            };
            _topmostTimer.Start();
        }
        Closed += (_, _) => _topmostTimer.Stop();
    }

    public string CurrentDisplayId => _screen.DeviceName;
    public bool IsLauncherOpen => _launcher is not null;

    private static Ellipse AddEllipse(Canvas canvas, double left, double top, double width, double height)
    {
        var ellipse = new Ellipse { Width = width, Height = height };
        Canvas.SetLeft(ellipse, left);
        Canvas.SetTop(ellipse, top);
        canvas.Children.Add(ellipse);
        return ellipse;
    }

    /// <summary>
    /// Sets the size for the current display in device-independent units and returns it in device
    /// pixels of that display.
    /// </summary>
    private int ApplyOrbSize()
    {
        var size = DisplayPreferences.GetOrbSize(_repository.Data.Settings, CurrentDisplayId);
        var scale = NativeMethods.MonitorScale(_screen, this).DpiScaleX;
        Width = Height = size;
        _dpi = (int)Math.Round(96 * scale);
        return (int)Math.Round(size * scale);
    }

    private void Place(DeviceRect bounds)
    {
        // A move onto a display with another DPI lets WPF apply a rescaled size; the second call
        // restores the intended one.
        NativeMethods.PlaceWindow(this, bounds);
        NativeMethods.PlaceWindow(this, bounds);
    }

    private void OnDragMove()
    {
        if (_press is not { } press || !IsMouseCaptured) return;
        var cursor = Forms.Cursor.Position;
        int dx = cursor.X - press.X, dy = cursor.Y - press.Y;
        if (!_dragging && Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold) return;
        _dragging = true;
        if (!_locked) Place(new DeviceRect(_pressBounds.X + dx, _pressBounds.Y + dy, _pressBounds.Width, _pressBounds.Height));
    }

    private void FinishDrag()
    {
        var settings = _repository.Data.Settings;
        var bounds = NativeMethods.WindowBounds(this);
        if (_displayId is null) _screen = Forms.Screen.FromRectangle(bounds);
        var work = _screen.WorkingArea;
        var size = ApplyOrbSize();
        var edge = bounds.Left - work.Left < size ? DockEdge.Left
            : work.Right - bounds.Right < size ? DockEdge.Right : DockEdge.None;
        var left = edge switch { DockEdge.Left => work.Left, DockEdge.Right => work.Right - size, _ => bounds.Left };
        bounds = DisplayService.ConstrainBounds(new DeviceRect(left, bounds.Top, size, size), work);
        Place(bounds);
        var position = DisplayService.CapturePosition(bounds, work, edge);
        settings.DisplayPositions[CurrentDisplayId] = position;
        if (_displayId is null)
        {
            settings.OrbMonitor = CurrentDisplayId;
            settings.OrbLeftRatio = position.LeftRatio;
            settings.OrbTopRatio = position.TopRatio;
            settings.DockEdge = edge;
        }
        _repository.Save();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = !_suspended && App.CurrentApp.CanAcceptOrbDrop && DropImportService.ReadPayload(e.Data) is not null
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void RegisterHotkey(IntPtr hwnd)
    {
        var settings = _repository.Data.Settings;
        if (!settings.HotkeyEnabled) return;
        var name = (settings.HotkeyKey ?? "").Trim().ToUpperInvariant();
        uint key = name switch
        {
            "SPACE" => 0x20,
            [var c] when c is >= 'A' and <= 'Z' => c,
            ['F', .. var n] when int.TryParse(n, out var f) && f is >= 1 and <= 12 => (uint)(0x6F + f),
            _ => 0
        };
        if (key == 0) return;
        uint modifiers = 0x4000; // MOD_NOREPEAT
        if (settings.HotkeyAlt) modifiers |= 1;
        if (settings.HotkeyCtrl) modifiers |= 2;
        if (settings.HotkeyShift) modifiers |= 4;
        if (settings.HotkeyWin) modifiers |= 8;
        NativeMethods.RegisterHotKey(hwnd, NativeMethods.HotkeyId, modifiers, key);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        var app = App.CurrentApp;
        if (msg == NativeMethods.WmHotkey && wParam.ToInt32() == NativeMethods.HotkeyId) app.ToggleLauncherAtPointer();
        else if ((uint)msg == NativeMethods.ShowRequestMessage) app.RevealActiveOrb();
        else if ((uint)msg == NativeMethods.OpenLauncherRequestMessage) app.OpenLauncherAtPointer();
        else if (msg == NativeMethods.WmDisplayChange
                 || (msg == NativeMethods.WmDpiChanged && !_dragging && (wParam.ToInt32() & 0xFFFF) != _dpi))
            app.ScheduleDisplayRefresh();
        return IntPtr.Zero;
    }

    public void SetInteractionSuspended(bool suspended, bool transfer)
    {
        _suspended = suspended;
        if (suspended) ReleaseMouseCapture();
        Opacity = suspended ? 0.5 : 1;
        Cursor = suspended ? (transfer ? Cursors.Wait : Cursors.No) : Cursors.Hand;
    }

    public void SetSurfaceOpen(bool open)
    {
        _surfaceOpen = open;
        _ring.Visibility = open ? Visibility.Visible : Visibility.Hidden;
    }

    public void RevealForActivation()
    {
        Show();
        Topmost = true;
        NativeMethods.PromoteTopmost(this);
        if (ThemeManager.ReduceMotion) return;
        var pulse = new DoubleAnimation(1, 0.85, TimeSpan.FromMilliseconds(160))
        {
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2)
        };
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    public void OpenLauncherCore()
    {
        if (_launcher is null)
        {
            var launcher = new LauncherWindow(_repository, _screen);
            _launcher = launcher;
            launcher.Closed += (_, _) =>
            {
                if (_launcher == launcher) _launcher = null;
                App.CurrentApp.RefreshSurfaceState();
            };
            launcher.Show();
        }
        _launcher.Activate();
    }

    public void CloseLauncher()
    {
        // Cleared at once so a new launcher may open while this one fades out.
        var launcher = _launcher;
        _launcher = null;
        launcher?.RequestClose();
    }

    public void ApplyLockState() => _locked = _repository.Data.Settings.OrbPositionLocked;

    public void ShowDropFeedback(string message, bool canUndo, bool busy) =>
        _feedback.Show(this, message, canUndo, busy, () => App.CurrentApp.UndoLastLayoutChange());

    public void CloseDropFeedback() => _feedback.Hide();

    public void ReallyClose()
    {
        _reallyClosing = true;
        if (_primary) NativeMethods.UnregisterHotKey(new WindowInteropHelper(this).Handle, NativeMethods.HotkeyId);
        var launcher = _launcher;
        _launcher = null;
        launcher?.Close();
        _feedback.Hide();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Alt+F4 and other plain closes are refused; only ReallyClose ends the orb.
        if (!_reallyClosing) e.Cancel = true;
        base.OnClosing(e);
    }
}
