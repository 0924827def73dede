/*
 * The small panel App.ShowMiniLauncher opens beside an orb: the most used apps (UsageHistoryService),
 * or the first apps of the first page while there is no history, plus buttons that ask App for the
 * full launcher and the quick menu. Built in code like PromptWindow, drawn with the theme
 * resources; it closes on Escape, after a launch and when it loses activation.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;

namespace AppSphere;

public sealed class MiniLauncherWindow : Window
{
    private const int Limit = 8;
    private readonly LauncherItemService _service;
    private bool _closing;
    // Set while a launch runs, so a dialog it shows does not close the panel by taking activation.
    private bool _launching;

    public event EventHandler? FullLauncherRequested;
    public event EventHandler? ManagementRequested;

    public MiniLauncherWindow(AppRepository repository)
    {
        _service = new LauncherItemService(repository);
        Title = "AppSphere 快捷面板";
        Width = 264;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        UseLayoutRounding = true;

        var data = repository.Data;
        var items = UsageHistoryService.For(repository).Frequent(data.Items, Limit);
        bool frequent = items.Count > 0;
        if (!frequent)
        {
            var pageId = data.Pages.FirstOrDefault()?.Id;
            items = data.Items.Where(x => x.PageId == pageId && x.FolderId is null)
                .OrderBy(x => x.Position).Take(Limit).ToList();
        }

        var style = CreateButtonStyle();
        var panel = new StackPanel();
        panel.Children.Add(Caption(frequent ? "常用应用" : "启动台", new Thickness(8, 2, 8, 6)));
        foreach (var item in items) panel.Children.Add(AppButton(item, style));
        if (items.Count == 0) panel.Children.Add(Caption("还没有应用", new Thickness(8, 4, 8, 8)));

        var divider = new Border { Height = 1, Margin = new Thickness(4, 6, 4, 6) };
        divider.SetResourceReference(Border.BackgroundProperty, "Theme.Border");
        panel.Children.Add(divider);
        var actions = new UniformGrid { Columns = 2 };
        actions.Children.Add(ActionButton("全部应用", style, () => FullLauncherRequested?.Invoke(this, EventArgs.Empty)));
        actions.Children.Add(ActionButton("管理", style, () => ManagementRequested?.Invoke(this, EventArgs.Empty)));
        panel.Children.Add(actions);

        var frame = new Border
        {
            Margin = new Thickness(12),
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.18 }
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Theme.Window");
        frame.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        frame.SetResourceReference(Border.CornerRadiusProperty, "Theme.WindowRadius");
        Content = frame;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; CloseOnce(); } };
        Deactivated += (_, _) => { if (!_launching) CloseOnce(); };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _closing = true;
        base.OnClosing(e);
    }

    // Close must not be called again while the window is closing (deactivation fires then).
    private void CloseOnce()
    {
        if (!_closing) Close();
    }

    /// <summary>
    /// Shows the panel on the side of the orb that faces the middle of the orb's screen, kept
    /// inside that screen's working area, and activates it.
    /// </summary>
    public void ShowNear(OrbWindow orb)
    {
        var orbBounds = NativeMethods.WindowBounds(orb);
        var work = Forms.Screen.FromRectangle(orbBounds).WorkingArea;
        Left = orb.Left;
        Top = orb.Top;
        Show();
        UpdateLayout();
        var size = NativeMethods.WindowBounds(this).Size;
        bool onLeft = orbBounds.Left + orbBounds.Width / 2 > work.Left + work.Width / 2;
        var desired = new System.Drawing.Rectangle(
            onLeft ? orbBounds.Left - size.Width : orbBounds.Right,
            orbBounds.Top + (orbBounds.Height - size.Height) / 2,
            size.Width, size.Height);
        NativeMethods.PlaceWindow(this, DisplayService.ConstrainBounds(desired, work));
        Activate();
    }

    private Button AppButton(LauncherItem item, Style style)
    {
        var icon = LauncherIconCache.Get(item.IconPath);
        FrameworkElement glyph = icon is not null
            ? new Image { Source = icon }
            : new TextBlock
            {
                Text = new LauncherCell { Item = item }.Initial,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        glyph.Width = glyph.Height = 28;
        RenderOptions.SetBitmapScalingMode(glyph, BitmapScalingMode.HighQuality);
        var row = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        row.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 13,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var button = new Button
        {
            Content = row,
            Style = style,
            Padding = new Thickness(8, 5, 8, 5),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = item.Name
        };
        button.Click += (_, _) =>
        {
            bool launched;
            _launching = true;
            try { launched = _service.Launch(item, this); }
            finally { _launching = false; }
            if (launched || !IsActive) CloseOnce();
        };
        return button;
    }

    private static Button ActionButton(string text, Style style, Action raise)
    {
        var button = new Button
        {
            Content = text,
            Style = style,
            FontSize = 13,
            Padding = new Thickness(8),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Click += (_, _) => raise();
        return button;
    }

    private static TextBlock Caption(string text, Thickness margin)
    {
        var caption = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = margin };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Muted");
        return caption;
    }

    // The launcher's GlassButton, drawn in the panel's text colour instead of the launcher's.
    private static Style CreateButtonStyle()
    {
        var style = new Style(typeof(Button), (Style)Application.Current.FindResource("GlassButton"));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Theme.Text")));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        return style;
    }
}
