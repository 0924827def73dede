/*
 * Builds a modal single-line text prompt in code and returns what the user typed. The static Ask
 * entry point constructs the window, then replaces the subtitle and the length limit before
 * showing it, so the constructor's defaults apply only when the caller supplies nothing else. The
 * layout is a shadowed frame holding a draggable header, a caption, a text box inside a
 * focus-highlighted surface, and two buttons whose style comes from CreateButtonStyle. Colours,
 * radii and borders are bound as dynamic resource references, so a theme change while the dialog
 * is open restyles it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AppSphere;

/// <summary>
/// A borderless, theme-aware single-line input dialog. It opts out of the standard
/// window chrome and draws its own flat surface with a drop shadow.
/// </summary>
sealed class PromptWindow : Window
{
    /// <summary>
    /// _box holds the edited value that Ask reads back after the dialog closes. _subtitle is kept
    /// so Ask can replace its default text.
    /// </summary>
    readonly TextBox _box;
    readonly TextBlock _subtitle;

    PromptWindow(string title, string label, string value)
    {
        Title = title;
        Width = 480;
        MinWidth = 440;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // WPF requires WindowStyle.None when AllowsTransparency is true and throws otherwise, so
        // this assignment must stay ahead of the next one.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // This font is looked up once, unlike the resource references below. FindResource throws
        // if the application defines no UiFont resource.
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // The 18-pixel margin leaves transparent space around the visible frame, so the drop
        // shadow is drawn inside the window instead of being cut off at its edge. The 480 width
        // includes this margin.
        var frame = new Border
        {
            Margin = new Thickness(18),
            Padding = new Thickness(28, 25, 28, 24),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 5, Opacity = 0.18 }
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Theme.Window");
        frame.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        frame.SetResourceReference(Border.CornerRadiusProperty, "Theme.WindowRadius");

        var panel = new StackPanel();

        var header = new StackPanel();
        // With no title bar, the header serves as the drag handle. DragMove throws unless the left
        // button is down, which is why the button state is checked first.
        header.MouseLeftButtonDown += (_, e) => { if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) DragMove(); };
        var heading = new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.SemiBold };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Text");
        header.Children.Add(heading);
        _subtitle = new TextBlock
        {
            Text = "输入一个容易辨认的名称。",
            FontSize = 13,
            Margin = new Thickness(0, 7, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        _subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Muted");
        header.Children.Add(_subtitle);
        panel.Children.Add(header);

        var caption = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(1, 24, 0, 8)
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Text");
        panel.Children.Add(caption);

        var inputSurface = new Border { MinHeight = 46, BorderThickness = new Thickness(1) };
        inputSurface.SetResourceReference(Border.BackgroundProperty, "Theme.Surface");
        inputSurface.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        inputSurface.SetResourceReference(Border.CornerRadiusProperty, "Theme.ControlRadius");
        // The MaxLength of 80 here is only a default, because Ask always overwrites it with its
        // maxLength argument.
        _box = new TextBox
        {
            Text = value,
            FontSize = 16,
            MaxLength = 80,
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        _box.SetResourceReference(Control.ForegroundProperty, "Theme.Text");
        _box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Theme.Accent");
        _box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Theme.Accent");
        // The text box's own border is zero-width, so swapping the surrounding border to the
        // accent brush on keyboard focus is the only visible focus cue.
        _box.GotKeyboardFocus += (_, _) => inputSurface.SetResourceReference(Border.BorderBrushProperty, "Theme.Accent");
        _box.LostKeyboardFocus += (_, _) => inputSurface.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        inputSurface.Child = _box;
        panel.Children.Add(inputSurface);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0)
        };
        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 84,
            Height = 38,
            IsCancel = true,
            Style = CreateButtonStyle(primary: false)
        };
        // Setting DialogResult on a window shown with ShowDialog closes it, and IsCancel lets
        // Escape raise this click. On the OK button, IsDefault lets Enter confirm, because a
        // single-line text box does not accept Return.
        cancelBtn.Click += (_, _) => DialogResult = false;
        var okBtn = new Button
        {
            Content = "完成",
            Width = 84,
            Height = 38,
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = true,
            Style = CreateButtonStyle(primary: true)
        };
        okBtn.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancelBtn);
        buttons.Children.Add(okBtn);
        panel.Children.Add(buttons);

        frame.Child = panel;
        Content = frame;

        // Focus and select-all wait for Loaded so the text box is in the visual tree. Typing then
        // replaces the initial value instead of appending to it.
        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    /// <summary>
    /// Replaces the button's default template with a single rounded Border named Surface around a
    /// centred ContentPresenter. The primary flag picks the accent colours for the confirming
    /// button and the plain surface colours otherwise.
    /// </summary>
    static Style CreateButtonStyle(bool primary)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Button.BackgroundProperty,
            new DynamicResourceExtension(primary ? "Theme.Accent" : "Theme.SurfaceAlt")));
        style.Setters.Add(new Setter(Button.ForegroundProperty,
            new DynamicResourceExtension(primary ? "Theme.OnAccent" : "Theme.Text")));
        style.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Button.FontSizeProperty, 13.0));
        style.Setters.Add(new Setter(Button.FontWeightProperty, FontWeights.Medium));
        style.Setters.Add(new Setter(Button.CursorProperty, Cursors.Hand));

        var surface = new FrameworkElementFactory(typeof(Border)) { Name = "Surface" };
        surface.SetResourceReference(Border.CornerRadiusProperty, "Theme.ControlRadius");
        // Binding the Border's background to the button's Background lets the Background setter
        // above flow into the template.
        surface.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };

        // While the mouse is over the button, this trigger sets Surface's background directly, and
        // template triggers outrank the templated-parent binding. The background reverts when the
        // mouse leaves.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension(primary ? "Theme.AccentHover" : "Theme.Hover"), "Surface"));
        template.Triggers.Add(hover);

        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        // Pressing dims the whole surface, including its content, to 75% opacity.
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "Surface"));
        template.Triggers.Add(pressed);

        style.Setters.Add(new Setter(Button.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Asks for a single line of text. Returns the edited value, or null when cancelled.
    /// </summary>
    public static string? Ask(Window owner, string title, string label, string value, string? hint = null, int maxLength = 80)
    {
        // Owner must be set before ShowDialog for the CenterOwner placement to take effect.
        var window = new PromptWindow(title, label, value) { Owner = owner };
        if (hint != null) window._subtitle.Text = hint;
        window._box.MaxLength = maxLength;
        // ShowDialog returns a nullable bool, and only an explicit true from the OK button yields
        // the text. Escape, Cancel or any other close gives null. An emptied box returns an empty
        // string, not null.
        return window.ShowDialog() == true ? window._box.Text : null;
    }
}
