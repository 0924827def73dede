/*
 * Shows a small themed popup beside the orb after a drop, with a message and an optional undo
 * button. It closes after five seconds unless the operation is marked busy. One Popup and one
 * timer are reused: every Show first calls Hide, which stops the timer and detaches the old
 * content, and then builds fresh content. Colours and corner radius use resource references, so
 * they follow theme changes while the popup is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace AppSphere;

internal sealed class OrbDropFeedback
{
    private readonly Popup _popup = new() { AllowsTransparency = true, StaysOpen = true, Focusable = false };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public OrbDropFeedback() => _timer.Tick += (_, _) => Hide();

    public void Show(OrbWindow orb, string message, bool canUndo, bool busy, Action undo)
    {
        Hide();
        var content = new StackPanel { MaxWidth = 220 };
        var text = new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxHeight = 70, TextTrimming = TextTrimming.CharacterEllipsis };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Text");
        content.Children.Add(text);
        if (canUndo)
        {
            var button = new Button
            {
                Content = "撤销添加",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new(0, 6, 10, 2),
                Focusable = false
            };
            button.SetResourceReference(Control.ForegroundProperty, "Theme.Accent");

            // Replacing the template with a bare ContentPresenter draws the button as plain text
            // with no chrome, so the theme accent foreground makes it look like a link.
            var template = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            template.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 10, 2));
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = template };
            // The popup is closed before undo runs.
            button.Click += (_, _) => { Hide(); undo(); };
            content.Children.Add(button);
        }

        var border = new Border { Padding = new(14, 10, 14, 10), BorderThickness = new(1) };
        border.SetResourceReference(Border.BackgroundProperty, "Theme.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        border.SetResourceReference(Border.CornerRadiusProperty, "Theme.CardRadius");
        border.Child = content;

        // The orb's centre in screen coordinates picks the monitor. If it lies right of that
        // working area's midpoint, the popup opens to the left: with a working area starting at 0
        // and 1920 wide, a centre X of 1900 exceeds 960, giving Left.
        var center = orb.PointToScreen(new Point(orb.ActualWidth / 2, orb.ActualHeight / 2));
        var bounds = System.Windows.Forms.Screen.FromPoint(new((int)center.X, (int)center.Y)).WorkingArea;
        _popup.Placement = center.X > bounds.Left + bounds.Width / 2d ? PlacementMode.Left : PlacementMode.Right;
        _popup.PlacementTarget = orb;
        _popup.Child = border;
        _popup.PopupAnimation = ThemeManager.ReduceMotion ? PopupAnimation.None : PopupAnimation.Fade;
        _popup.IsOpen = true;
        // A busy popup has no timeout and stays open until the next Show or Hide.
        if (!busy) _timer.Start();
    }

    public void Hide()
    {
        _timer.Stop();
        _popup.IsOpen = false;
        _popup.Child = null;
    }
}
