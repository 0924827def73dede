/*
 * Builds the tray's quick menu once in the constructor: a heading that cannot be clicked, then
 * command items split by separators. Each item is stored by its command so that Refresh and
 * RefreshHistory can later update its check state, enabled state, hotkey text and tooltips.
 * Clicking an enabled item closes the menu and raises CommandRequested with the command and the
 * item's check state. Each time the menu opens, its height is capped to the screen under the
 * cursor and a short fade-and-slide plays unless reduced motion is on.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;

namespace AppSphere;

public sealed class TrayMenu : ContextMenu
{
    /// <summary>
    /// Add uses Dictionary.Add, so adding the same command twice throws. Refresh and RefreshHistory
    /// index this directly, so every command they touch must have been added in the constructor.
    /// </summary>
    private readonly Dictionary<TrayMenuCommand, MenuItem> _commands = new();

    /// <summary>
    /// For a checkable item, IsChecked is read in the Click handler, after WPF has already toggled
    /// the item.
    /// </summary>
    public event EventHandler<TrayMenuCommandEventArgs>? CommandRequested;

    public TrayMenu()
    {
        // A resource reference keeps the style in step when theme resources are swapped at
        // runtime.
        SetResourceReference(StyleProperty, "AppTrayMenuStyle");
        Placement = PlacementMode.MousePoint;
        StaysOpen = false;
        AutomationProperties.SetName(this, "AppSphere 快捷菜单");

        Items.Add(CreateHeading());
        Add(TrayMenuCommand.OpenLauncher, "打开启动台", "M2,2H7V7H2Z M11,2H16V7H11Z M2,11H7V16H2Z M11,11H16V16H11Z");
        Add(TrayMenuCommand.AddApplications, "添加应用…", "M9,3V15 M3,9H15");
        Add(TrayMenuCommand.Settings, "设置…", "M2,4H7 M11,4H16 M2,9H11 M15,9H16 M2,14H4 M8,14H16 M7,2V6H11V2Z M11,7V11H15V7Z M4,12V16H8V12Z");
        AddSeparator();
        Add(TrayMenuCommand.Undo, "撤销操作", "M6,2L2,6L6,10 M2,6H10A5,5 0 0 1 10,16");
        Add(TrayMenuCommand.Redo, "重做操作", "M12,2L16,6L12,10 M16,6H8A5,5 0 0 0 8,16");
        // Undo and Redo stay disabled until RefreshHistory reports history that can be used.
        _commands[TrayMenuCommand.Undo].IsEnabled = false;
        _commands[TrayMenuCommand.Redo].IsEnabled = false;
        AddSeparator();
        Add(TrayMenuCommand.Backup, "备份与恢复…", "M3,6H15V16H3Z M2,2H16V6H2Z M7,10H11");
        Add(TrayMenuCommand.CheckUpdates, "检查软件更新…", "M15.5,7A6.5,6.5 0 0 0 4,4 L2,6 M2,2V6H6 M2.5,11A6.5,6.5 0 0 0 14,14 L16,12 M12,12H16V16");
        Add(TrayMenuCommand.Reimport, "从 MyDockFinder 导入…", "M6,3H3V16H15V3H12 M9,1V11 M6,8L9,11L12,8");
        AddSeparator();
        Add(TrayMenuCommand.LockPosition, "锁定悬浮球位置", "M5,8V5A4,4 0 0 1 13,5V8 M3,8H15V16H3Z M9,11V13", checkable: true);
        Add(TrayMenuCommand.Startup, "开机启动", "M9,1V9 M5,3A7,7 0 1 0 13,3", checkable: true);
        AddSeparator();
        Add(TrayMenuCommand.Exit, "退出 AppSphere", "M8,2H3V16H8 M7,9H16 M12,5L16,9L12,13");
        Opened += MenuOpened;
    }

    /// <summary>
    /// While busy, the whole menu is disabled and closed if it is open; the Click handler also
    /// checks IsEnabled, so a late click raises nothing.
    /// </summary>
    public void Refresh(AppSettings settings, bool startupEnabled, bool busy)
    {
        IsEnabled = !busy;
        _commands[TrayMenuCommand.LockPosition].IsChecked = settings.OrbPositionLocked;
        _commands[TrayMenuCommand.Startup].IsChecked = startupEnabled;
        _commands[TrayMenuCommand.OpenLauncher].InputGestureText = HotkeyLabel(settings);
        // HotkeyLabel returns "" when the hotkey is off, so the gesture text goes blank and the
        // tooltip is cleared to null.
        _commands[TrayMenuCommand.OpenLauncher].ToolTip = settings.HotkeyEnabled ? HotkeyLabel(settings) : null;
        if (busy) IsOpen = false;
    }

    /// <summary>
    /// When allowed is false, both items are disabled whatever the history holds, and the tooltip
    /// explains why.
    /// </summary>
    public void RefreshHistory(AppRepository repository, bool allowed = true)
    {
        _commands[TrayMenuCommand.Undo].IsEnabled = allowed && repository.CanUndo;
        _commands[TrayMenuCommand.Redo].IsEnabled = allowed && repository.CanRedo;
        _commands[TrayMenuCommand.Undo].ToolTip = !allowed ? "请先完成或关闭当前编辑对话框"
            : repository.CanUndo ? "撤销：" + repository.UndoDescription : "本次运行还没有可撤销的操作";
        _commands[TrayMenuCommand.Redo].ToolTip = !allowed ? "请先完成或关闭当前编辑对话框"
            : repository.CanRedo ? "重做：" + repository.RedoDescription : "没有可重做的操作";
    }

    private void Add(TrayMenuCommand command, string name, string geometry, bool checkable = false)
    {
        var item = new MenuItem
        {
            Header = name,
            Tag = command,
            Icon = CreateIcon(geometry),
            IsCheckable = checkable
        };
        item.SetResourceReference(StyleProperty, "AppTrayItemStyle");
        // The trailing ellipsis is trimmed so the automation name is just the plain label.
        AutomationProperties.SetName(item, name.TrimEnd('…'));
        item.Click += (_, e) =>
        {
            // Marking the click handled stops it from bubbling to the menu and its parents.
            e.Handled = true;
            // This checks both the menu and the item, because either one may have been disabled by
            // Refresh or RefreshHistory.
            if (!IsEnabled || !item.IsEnabled) return;
            // The menu closes before the event is raised, so handlers run with it already hidden.
            IsOpen = false;
            CommandRequested?.Invoke(this, new TrayMenuCommandEventArgs(command, item.IsChecked));
        };
        _commands.Add(command, item);
        Items.Add(item);
    }

    private void AddSeparator()
    {
        var separator = new Separator();
        separator.SetResourceReference(StyleProperty, "AppTraySeparatorStyle");
        Items.Add(separator);
    }

    private static FrameworkElement CreateHeading()
    {
        // With a star column first and an auto column second, the version text sits at the right
        // edge. Turning off hit-testing and focus keeps the mouse and keyboard off the heading.
        var grid = new Grid { Margin = new Thickness(12, 7, 12, 10), IsHitTestVisible = false, Focusable = false };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBlock { Text = "AppSphere", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Muted");
        grid.Children.Add(name);
        var version = typeof(App).Assembly.GetName().Version;
        var text = new TextBlock { Text = $"V{version?.Major}.{version?.Minor}", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Muted");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // 覆盖视觉模板而不移除Header，从而保留菜单项的内容布局。
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // This binds the presenter to the item's Header, so the grid is drawn as it is.
        content.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        return new MenuItem
        {
            Header = grid,
            IsEnabled = false,
            Focusable = false,
            IsHitTestVisible = false,
            Template = new ControlTemplate(typeof(MenuItem)) { VisualTree = content }
        };
    }

    private static Path CreateIcon(string data)
    {
        // Geometry.Parse throws on malformed path data. Freezing makes the geometry immutable.
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        var path = new Path
        {
            Data = geometry,
            Width = 18,
            Height = 18,
            StrokeThickness = 1.35,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The stroke follows the theme's muted brush.
        path.SetResourceReference(Shape.StrokeProperty, "Theme.Muted");
        return path;
    }

    private void MenuOpened(object sender, RoutedEventArgs e)
    {
        var screen = Forms.Screen.FromPoint(Forms.Cursor.Position);
        var dpi = VisualTreeHelper.GetDpi(this);
        // The working-area height is in device pixels, so dividing by the DPI scale gives DIPs,
        // less a 16 margin and never under 120. For example, 1040 px at 1.5 scale gives about 677.
        MaxHeight = Math.Max(120, screen.WorkingArea.Height / dpi.DpiScaleY - 16);
        AnimateOpen();
        // Focus lets the keyboard move through the items right after opening.
        Focus();
    }

    private void AnimateOpen()
    {
        // If the template has no part named MenuSurface, the method returns before touching
        // anything.
        if (Template.FindName("MenuSurface", this) is not FrameworkElement surface) return;
        // Passing null removes any running opacity animation left from an earlier opening, and the
        // base value is then set to 1.
        surface.BeginAnimation(OpacityProperty, null);
        surface.Opacity = 1;
        var transform = new TranslateTransform();
        surface.RenderTransform = transform;
        // With reduced motion, the surface is shown at full opacity with no offset.
        if (ThemeManager.ReduceMotion) return;
        var duration = TimeSpan.FromMilliseconds(110);
        // FillBehavior.Stop releases each property after 110 ms, and the base values (opacity 1, Y
        // 0) match the end values, so nothing jumps.
        surface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { FillBehavior = FillBehavior.Stop });
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
    }

    private static string HotkeyLabel(AppSettings settings)
    {
        if (!settings.HotkeyEnabled) return "";
        var parts = new List<string>();
        if (settings.HotkeyCtrl) parts.Add("Ctrl");
        if (settings.HotkeyAlt) parts.Add("Alt");
        if (settings.HotkeyShift) parts.Add("Shift");
        if (settings.HotkeyWin) parts.Add("Win");
        // The key always comes last, even with no modifiers; Ctrl and Shift with key "K" give
        // "Ctrl+Shift+K".
        parts.Add(settings.HotkeyKey);
        return string.Join("+", parts);
    }
}

/// <summary>
/// The command a quick-menu item asked for, with the item's check state after the click.
/// </summary>
public sealed class TrayMenuCommandEventArgs(TrayMenuCommand command, bool isChecked) : EventArgs
{
    public TrayMenuCommand Command { get; } = command;
    public bool IsChecked { get; } = isChecked;
}
