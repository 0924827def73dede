/*
 * Shows the current and available versions with release notes, then runs a two-click flow. The
 * first install click downloads and verifies the package and stores its path in _verifiedArchive;
 * a later click hands that archive to the installer and exits. _busy marks a running download and
 * _installing a running preparation. _closed stops late continuations and progress reports from
 * touching the UI. Closing is vetoed while installing and otherwise cancels any download through
 * the shared cancellation source.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AppSphere;

public partial class UpdateWindow : Window
{
    private readonly UpdateCheckResult _result;
    private bool _busy;
    private bool _closed;
    private bool _installing;
    private System.Threading.CancellationTokenSource? _downloadCancellation;
    private string? _verifiedArchive;

    public UpdateWindow(UpdateCheckResult result)
    {
        InitializeComponent();
        _result = result;
        VersionText.Text = "V" + Compatibility.FormatVersion(result.CurrentVersion) + "  →  V" + Compatibility.FormatVersion(result.AvailableVersion);
        foreach (var note in result.Manifest?.ReleaseNotes ?? [])
            AddReleaseNote(note);
        // Falls back to one generic note when the manifest is missing or lists none, so the panel
        // is never empty.
        if (NotesPanel.Children.Count == 0)
            AddReleaseNote("稳定性与体验更新");
        Closing += (_, eventArgs) =>
        {
            if (_installing)
                eventArgs.Cancel = true;
            else
                _downloadCancellation?.Cancel();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _downloadCancellation?.Cancel();
        };
    }

    private void AddReleaseNote(string note)
    {
        var text = new System.Windows.Controls.TextBlock
        {
            Text = "•  " + note,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            Margin = new Thickness(0, NotesPanel.Children.Count == 0 ? 0 : 7, 0, 0)
        };
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Theme.Text");
        NotesPanel.Children.Add(text);
    }

    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: clicks during a download or install preparation do nothing, and without
        // a package there is nothing to fetch.
        if (_busy || _installing || _result.Package == null)
            return;
        if (_verifiedArchive != null)
        {
            _installing = true;
            InstallButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            StatusText.Text = "正在准备安装与恢复保护…";
            try
            {
                // Copied into a local so the background task reads a fixed value rather than the
                // field.
                var archive = _verifiedArchive;
                await Task.Run(() => UpdateService.LaunchInstaller(archive, _result.Package));
                // Cleared before exiting so the Closing handler does not veto this window's close
                // if exit closes it.
                _installing = false;
                App.CurrentApp.ExitApplication();
            }
            catch (Exception ex)
            {
                UpdateInstaller.CancelPendingInstall();
                _installing = false;
                InstallButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                StatusText.Text = "安装准备失败，当前程序保持运行：" + ex.Message;
                // Only a corrupt or missing archive forces a fresh download; after other failures
                // the verified path is kept, so the next click retries installation directly.
                if (ex is InvalidDataException || ex is FileNotFoundException)
                {
                    _verifiedArchive = null;
                    InstallButton.Content = "重新下载";
                }
            }
            return;
        }

        _busy = true;
        var cancellation = new System.Threading.CancellationTokenSource();
        _downloadCancellation = cancellation;
        InstallButton.IsEnabled = false;
        // During a download the Later button acts as cancel; OnClose checks _busy to tell its two
        // roles apart.
        LaterButton.IsEnabled = true;
        LaterButton.Content = "取消下载";
        DownloadProgress.Visibility = Visibility.Visible;
        StatusText.Text = "正在下载更新…";
        try
        {
            var progress = new Progress<int>(value =>
            {
                // Progress<T> posts callbacks to the UI thread, so a report can arrive after
                // cancel, close or a newer download; comparing the source instance drops such
                // stale reports.
                if (!_closed && _busy && ReferenceEquals(_downloadCancellation, cancellation) && !cancellation.IsCancellationRequested)
                    DownloadProgress.Value = value;
            });
            var status = new Progress<string>(value =>
            {
                if (!_closed && _busy && ReferenceEquals(_downloadCancellation, cancellation) && !cancellation.IsCancellationRequested)
                    StatusText.Text = value;
            });
            var archive = await UpdateService.DownloadAsync(
                _result.Package, progress,
                cancellation.Token, status
            );
            // A download that finishes after cancellation or close is not adopted as the verified
            // archive.
            if (_closed || cancellation.IsCancellationRequested)
                return;
            _verifiedArchive = archive;
            StatusText.Text = "完整性校验通过。点击“安装并重启”才会更新。";
            InstallButton.Content = "安装并重启";
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
                StatusText.Text = "下载已取消，已保留可续传部分；当前程序保持运行。";
        }
        catch (Exception ex)
        {
            if (!_closed)
                StatusText.Text = "下载未完成：" + ex.Message;
        }
        finally
        {
            _busy = false;
            // The field is cleared before Dispose so the Closing and Closed handlers never call
            // Cancel on a disposed source, which would throw.
            _downloadCancellation = null;
            cancellation.Dispose();
            if (!_closed)
            {
                InstallButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                LaterButton.Content = "稍后";
                // With no verified archive the button becomes a resume prompt, and the next click
                // re-enters the download path rather than installation.
                if (_verifiedArchive == null)
                    InstallButton.Content = "继续下载";
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        if (_installing)
            return;
        // Only the Later button cancels a running download and keeps the window open; ✕ closes the
        // window, and the Closing handler then cancels the download.
        if (_busy && sender == LaterButton)
        {
            StatusText.Text = "正在取消下载…";
            LaterButton.IsEnabled = false;
            _downloadCancellation?.Cancel();
            return;
        }
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes like ✕, even mid-download; while installing it is ignored and left
        // unhandled.
        if (e.Key == Key.Escape && !_installing)
        {
            e.Handled = true;
            Close();
        }
    }
}
