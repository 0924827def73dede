/*
 * Loads launcher icons from disk into a shared, bounded cache, and derives the launcher grid's
 * geometry and per-tile binding data. LauncherIconCache decodes each path under one lock and
 * caches failures as null. LauncherLayoutMetrics clamps the window size and user settings into
 * fixed ranges and computes columns, cell and card sizes from them. LauncherCell and
 * LauncherMiniIcon expose an app or a folder as WPF binding properties. Their visibilities choose
 * between a folder preview, a real icon and an initial-letter fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AppSphere;

public static class LauncherIconCache
{
    private const int Capacity = 512;
    /// <summary>
    /// Keys ignore letter case, so paths that differ only in case share one entry. A null value
    /// records a load that failed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys in insertion order, so the oldest entries are evicted first once Capacity is reached.
    /// </summary>
    private static readonly Queue<string> Order = new();

    public static ImageSource? Get(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (Images)
        {
            // A cached null is returned as well, so an unreadable file is not read again until
            // Invalidate or Clear.
            if (Images.TryGetValue(path, out var cached)) return cached;
            ImageSource? image = null;
            try
            {
                // These sharing flags let the file open even while another process has it open for
                // writing or deleting.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads all pixels during EndInit, so the stream can be disposed when the
                // using block ends. Freeze then lets other threads use the bitmap.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // The image is decoded at 256 pixels wide with its aspect ratio kept, which caps
                // the memory each icon uses.
                bitmap.DecodePixelWidth = 256;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FileFormatException) { }
            while (Order.Count >= Capacity) Images.Remove(Order.Dequeue());
            Images[path] = image; Order.Enqueue(path); return image;
        }
    }

    public static void Invalidate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Images) Images.Remove(path);
    }
    public static void Clear()
    {
        lock (Images) { Images.Clear(); Order.Clear(); }
    }
}

public sealed class LauncherLayoutMetrics
{
    public double ContentWidth { get; private set; }
    public double RailWidth { get; private set; }
    public double GridWidth { get; private set; }
    public double CellWidth { get; private set; }
    public double CardHeight { get; private set; }
    public double CellHeight { get; private set; }
    public double IconSize { get; private set; }
    public double LabelSize { get; private set; }
    public double LabelLineHeight { get; private set; }
    public double LabelHeight => LabelLineHeight * 2;
    public double IconLabelGap { get; private set; }
    public double Spacing { get; private set; }
    public double HeaderHeight { get; private set; }
    public double FooterHeight { get; private set; }
    public int Columns { get; private set; }

    /// <summary>
    /// With defaults (1280 wide, 90%, icon 88, label 14, spacing 24): content 1152, grid space
    /// 1040, cell 150, 6 columns, grid 900, card 152, cell height 176.
    /// </summary>
    public static LauncherLayoutMetrics Create(double width, double height, AppSettings settings)
    {
        // Finite maps NaN or infinity to the fallback and clamps every other value into [min,
        // max].
        width = Finite(width, 1280, 200, 16000);
        height = Finite(height, 800, 200, 12000);
        var percent = Finite(settings.LauncherContentWidthPercent, 90, 60, 100);
        var iconSize = Finite(settings.LauncherIconSize, 88, 48, 128);
        var labelSize = Finite(settings.LauncherLabelSize, 14, 11, 22);
        var spacing = Finite(settings.LauncherSpacing, 24, 8, 48);
        var rail = width < 600 ? 30 : 44;
        var content = Math.Min(width - 24, width * percent / 100);
        var availableGridWidth = Math.Max(32, content - rail * 2 - 24);
        // The icon shrinks only when the grid is too narrow to hold one cell at the requested
        // size.
        iconSize = Math.Min(iconSize, Math.Max(16, availableGridWidth - spacing - 14));
        // The cell is as wide as the icon or about eight label characters, whichever is larger,
        // plus 14 padding and the spacing. It is capped at the grid width so one column always
        // fits.
        var cellWidth = Math.Min(Math.Max(iconSize + 14, labelSize * 8 + 14) + spacing, availableGridWidth);
        var maximumColumns = Math.Max(1, Math.Min(10, (int)Math.Floor(availableGridWidth / cellWidth)));
        // A setting of 0 means automatic. Any other value is clamped to 1–10 and never exceeds the
        // number of columns that fit.
        var columns = settings.LauncherColumns == 0
            ? maximumColumns
            : Math.Min(maximumColumns, Math.Max(1, Math.Min(10, settings.LauncherColumns)));
        var gridWidth = cellWidth * columns;
        // Each label gets two lines of this height, so cardHeight counts it twice.
        var labelLineHeight = Math.Ceiling(labelSize * 1.45);
        var gap = Math.Max(6, Math.Min(12, spacing / 3));
        var cardHeight = iconSize + gap + labelLineHeight * 2 + 14;
        return new LauncherLayoutMetrics
        {
            ContentWidth = content, RailWidth = rail, GridWidth = gridWidth,
            CellWidth = cellWidth, CardHeight = cardHeight,
            CellHeight = cardHeight + spacing,
            IconSize = iconSize, LabelSize = labelSize, Spacing = spacing,
            LabelLineHeight = labelLineHeight, IconLabelGap = gap, Columns = columns,
            HeaderHeight = height < 500 ? 76 : 96, FooterHeight = height < 500 ? 72 : 84
        };
    }

    private static double Finite(double value, double fallback, double min, double max) =>
        double.IsNaN(value) || double.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));
}
public sealed class LauncherMiniIcon
{
    public string Initial { get; init; } = "•";
    public ImageSource? IconSource { get; init; }
    public Visibility FallbackVisibility =>
        IconSource == null ? Visibility.Visible : Visibility.Collapsed;
}
public sealed class LauncherCell : INotifyPropertyChanged
{
    private bool _isSearchSelected;
    public bool IsSearchSelected
    {
        get => _isSearchSelected;
        set
        {
            // The event is raised only when the value actually changes.
            if (_isSearchSelected == value) return;
            _isSearchSelected = value;
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(IsSearchSelected)));
        }
    }
    public LauncherItem? Item { get; init; }
    public LauncherFolder? Folder { get; init; }
    public string Name => Item?.Name ?? Folder?.Name ?? "";
    public ImageSource? IconSource { get; init; }
    /// <summary>
    /// Shows the name's first character in upper case, or a bullet when the name is blank.
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "•" : Name[..1].ToUpperInvariant();
    public int FolderItemCount { get; init; }
    /// <summary>
    /// Counts above 99 appear as "99+".
    /// </summary>
    public string FolderCountText => FolderItemCount > 99 ? "99+" : FolderItemCount.ToString();
    public Visibility FolderVisibility => Folder == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AppVisibility => Folder == null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Folders show their preview grid instead, so the initial-letter fallback appears only for
    /// apps that have no image.
    /// </summary>
    public Visibility FallbackVisibility => Folder != null || IconSource != null
        ? Visibility.Collapsed : Visibility.Visible;
    public int Position => Item?.Position ?? Folder?.Position ?? 0;

    public IReadOnlyList<LauncherMiniIcon> FolderPreviewItems { get; init; }
        = Array.Empty<LauncherMiniIcon>();
    public int FolderPreviewColumns { get; init; } = 2;
    public event PropertyChangedEventHandler? PropertyChanged;
}
