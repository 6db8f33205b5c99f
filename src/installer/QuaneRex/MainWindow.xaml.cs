/*
 * Drives one window that acts as either installer or uninstaller, chosen by AppMode at
 * construction. An InstallerState is the data context, and each change to its Stage raises
 * PropertyChanged, which ApplyStage turns into the set of visible panels. Start actions call
 * RunInstallAsync or RunUninstallAsync: these clear the result text, set Stage to Installing, and
 * hand the state to a workflow object. They close the window on success or switch to Failed with
 * result text. A confirmation overlay holds one pending action until its primary button is
 * clicked, and both runs share one cancellation source.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace QuaneRex;


public partial class MainWindow : Window
{
    private readonly InstallerState _state = new();
    private readonly InstallerWorkflow _workflow = new();
    private readonly UninstallerWorkflow _uninstallWorkflow = new();
    private readonly InstallerPayloadManifest _payloadManifest;
    private readonly AppMode _appMode;
    /// <summary>
    /// Holds at most one pending action; each ShowConfirmation call replaces it and
    /// HideConfirmation clears it.
    /// </summary>
    private Func<Task>? _confirmationAction;
    /// <summary>
    /// One source is shared by install and uninstall runs, so the cancel and close buttons stop
    /// whichever run is active.
    /// </summary>
    private CancellationTokenSource? _installCts;

    public MainWindow()
        : this(AppMode.Install)
    {
    }

    public MainWindow(AppMode mode)
    {
        InitializeComponent();

        _appMode = mode;
        _payloadManifest = InstallerWorkflow.ReadEmbeddedPayloadManifest();

        if (_appMode == AppMode.Uninstall)
        {
            // The install path is resolved the same way in both modes, from a detected install or
            // else the default; only the title differs.
            _state.InstallPath = InstallerPaths.DetectExistingInstallPath()
                ?? InstallerPaths.GetDefaultInstallPath();
            Title = "VelralinClaw 卸载程序";
        }
        else
        {
            _state.InstallPath = InstallerPaths.DetectExistingInstallPath()
                ?? InstallerPaths.GetDefaultInstallPath();
            Title = "VelralinClaw 安装程序";
        }

        // Setting Stage's initial value raises no change, so ApplyStage is called directly at the
        // end to show the first panels.
        _state.PropertyChanged += StateOnPropertyChanged;
        _state.BuildVersion = ResolveBuildVersion();
        _state.EstimatedSize = ComputeEstimatedSize();
        DataContext = _state;
        ApplyStage();
    }

    private void WindowLoaded(object? sender, RoutedEventArgs e)
    {
        // ActualWidth and ActualHeight are zero before layout, so the clip is built on load and
        // rebuilt on every resize.
        ApplyWindowMask();
    }

    private void WindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyWindowMask();
    }

    private string ResolveBuildVersion()
    {
        Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (v is not null)
        {
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }

        return InstallerCopy.FallbackVersion;
    }

    private static string ComputeEstimatedSize()
    {
        long bytes = InstallerWorkflow.GetEmbeddedPayloadSizeBytes();
        if (bytes <= 0)
        {
            return InstallerCopy.EstimatedSizeUnknown;
        }
        // Binary megabytes rounded to a whole number: 157286400 bytes / 1048576 = 150, shown as
        // "150 MB".
        double mb = bytes / (1024.0 * 1024.0);
        return $"{mb:0} MB";
    }

    private void StateOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InstallerState.Stage))
        {
            ApplyStage();
        }
    }

    private void ApplyStage()
    {
        // In uninstall mode, the Installing stage shows UninstallingPanel and the Options stage
        // has no panel. Completed and Failed use the same panels as install mode.
        if (_appMode == AppMode.Uninstall)
        {
            UninstallWelcomePanel.Visibility = _state.Stage == InstallerStage.Welcome ? Visibility.Visible : Visibility.Collapsed;
            UninstallingPanel.Visibility = _state.Stage == InstallerStage.Installing ? Visibility.Visible : Visibility.Collapsed;
            CompletedPanel.Visibility = _state.Stage == InstallerStage.Completed ? Visibility.Visible : Visibility.Collapsed;
            FailedPanel.Visibility = _state.Stage == InstallerStage.Failed ? Visibility.Visible : Visibility.Collapsed;

            WelcomePanel.Visibility = Visibility.Collapsed;
            OptionsPanel.Visibility = Visibility.Collapsed;
            InstallingPanel.Visibility = Visibility.Collapsed;
            return;
        }

        WelcomePanel.Visibility = _state.Stage == InstallerStage.Welcome ? Visibility.Visible : Visibility.Collapsed;
        OptionsPanel.Visibility = _state.Stage == InstallerStage.Options ? Visibility.Visible : Visibility.Collapsed;
        InstallingPanel.Visibility = _state.Stage == InstallerStage.Installing ? Visibility.Visible : Visibility.Collapsed;
        CompletedPanel.Visibility = _state.Stage == InstallerStage.Completed ? Visibility.Visible : Visibility.Collapsed;
        FailedPanel.Visibility = _state.Stage == InstallerStage.Failed ? Visibility.Visible : Visibility.Collapsed;

        UninstallWelcomePanel.Visibility = Visibility.Collapsed;
        UninstallingPanel.Visibility = Visibility.Collapsed;
    }

    private void WelcomeStartClick(object sender, RoutedEventArgs e)
    {
        _state.Stage = InstallerStage.Options;
    }

    private void OptionsBackClick(object sender, RoutedEventArgs e)
    {
        _state.Stage = InstallerStage.Welcome;
    }

    private async void OptionsStartClick(object sender, RoutedEventArgs e)
    {
        // The path is normalised first, so the existing-install check and the install itself look
        // at the same directory.
        _state.InstallPath = InstallerPaths.EnsureAppInstallDirectory(_state.InstallPath);

        if (HasExistingInstall())
        {
            ShowConfirmation(
                InstallerCopy.ConfirmOverwriteTitle,
                InstallerCopy.ConfirmOverwriteBody,
                InstallerCopy.ConfirmOverwritePrimary,
                InstallerCopy.ConfirmSecondary,
                RunInstallAsync);
            return;
        }

        // This is an async void handler; RunInstallAsync catches its own exceptions, so none
        // should escape to the dispatcher.
        await RunInstallAsync();
    }

    private void FailedRetryClick(object sender, RoutedEventArgs e)
    {
        ResetForAnotherInstall();
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        // During a run, closing asks first. Confirming cancels the token and closes right away,
        // without waiting for the workflow to finish.
        if (_state.Stage == InstallerStage.Installing)
        {
            ShowConfirmation(
                InstallerCopy.ConfirmQuitTitle,
                InstallerCopy.ConfirmQuitBody,
                InstallerCopy.ConfirmQuitPrimary,
                InstallerCopy.ConfirmSecondary,
                () =>
                {
                    _installCts?.Cancel();
                    Close();
                    return Task.CompletedTask;
                });
            return;
        }

        Close();
    }

    private void TitleBarMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void BrowsePathClick(object sender, RoutedEventArgs e)
    {
        var currentPath = InstallerPaths.EnsureAppInstallDirectory(_state.InstallPath);
        // If the folder does not exist yet, the dialog opens at its parent, or else at the local
        // app-data folder.
        var initialDirectory = currentPath;
        if (!Directory.Exists(initialDirectory))
        {
            string? parentPath = Path.GetDirectoryName(currentPath);
            initialDirectory = !string.IsNullOrWhiteSpace(parentPath) && Directory.Exists(parentPath)
                ? parentPath
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        var dialog = new OpenFolderDialog
        {
            Title = InstallerCopy.BrowseFolderDialogTitle,
            InitialDirectory = initialDirectory,
        };

        if (dialog.ShowDialog(this) == true)
        {
            // Whatever folder is picked is passed through EnsureAppInstallDirectory, which may
            // change it before it is stored.
            _state.InstallPath = InstallerPaths.EnsureAppInstallDirectory(dialog.FolderName);
        }
    }

    private async void ConfirmationPrimaryClick(object sender, RoutedEventArgs e)
    {
        // The action is copied before HideConfirmation clears the field; otherwise the click would
        // find null and do nothing.
        Func<Task>? action = _confirmationAction;
        HideConfirmation();
        if (action is not null)
        {
            await action();
        }
    }

    private void ConfirmationSecondaryClick(object sender, RoutedEventArgs e)
    {
        HideConfirmation();
    }

    private async Task RunInstallAsync()
    {
        // Any earlier run's token is cancelled before a new source takes its place.
        _installCts?.Cancel();
        _installCts = new CancellationTokenSource();
        CancellationToken ct = _installCts.Token;

        try
        {
            _state.IsBusy = true;
            _state.ErrorText = string.Empty;
            _state.ResultTitle = string.Empty;
            _state.ResultBody = string.Empty;
            // Text is cleared before Stage changes, so the Installing panel never shows a previous
            // run's result.
            _state.Stage = InstallerStage.Installing;
            _state.ProgressPercent = 0;

            await _workflow.RunInstallAsync(_state, ct);
            // On success the window closes directly; this path never sets the Completed stage.
            Close();
        }
        catch (OperationCanceledException)
        {
            _state.ResultTitle = InstallerCopy.ResultTitleCancelled;
            _state.ResultBody = InstallerCopy.ResultBodyCancelled;
            _state.Stage = InstallerStage.Failed;
        }
        catch (Exception ex)
        {
            _state.ResultTitle = InstallerCopy.ResultTitleFailed;
            _state.ResultBody = InstallerCopy.ResultBodyFailed;
            _state.ErrorText = BuildErrorText(ex);
            _state.Stage = InstallerStage.Failed;
        }
        finally
        {
            _state.IsBusy = false;
        }
    }

    private void CancelInstallClick(object sender, RoutedEventArgs e)
    {
        _installCts?.Cancel();
    }

    private void UninstallStartClick(object sender, RoutedEventArgs e)
    {
        ShowConfirmation(
            "确认卸载",
            "确定要卸载 VelralinClaw 吗？这将删除所有应用程序文件和设置。",
            "确认卸载",
            "取消",
            RunUninstallAsync);
    }

    private async Task RunUninstallAsync()
    {
        _installCts?.Cancel();
        _installCts = new CancellationTokenSource();
        CancellationToken ct = _installCts.Token;

        try
        {
            _state.IsBusy = true;
            _state.ErrorText = string.Empty;
            _state.ResultTitle = string.Empty;
            _state.ResultBody = string.Empty;
            _state.Stage = InstallerStage.Installing;
            _state.ProgressPercent = 0;

            await _uninstallWorkflow.RunUninstallAsync(_state, _state.InstallPath, ct);
            // The 1.5 s pause before closing uses the same token, so a cancel during it ends in
            // the cancelled branch.
            await Task.Delay(1500, ct);
            Close();
        }
        catch (OperationCanceledException)
        {
            _state.ResultTitle = "卸载已取消";
            _state.ResultBody = "卸载过程已被中断，部分文件可能未被删除。";
            _state.Stage = InstallerStage.Failed;
        }
        catch (Exception ex)
        {
            _state.ResultTitle = "VelralinClaw 卸载失败";
            _state.ResultBody = "卸载过程中出现异常，部分文件可能未被删除。";
            _state.ErrorText = BuildErrorText(ex);
            _state.Stage = InstallerStage.Failed;
        }
        finally
        {
            _state.IsBusy = false;
        }
    }

    private void CancelUninstallClick(object sender, RoutedEventArgs e)
    {
        _installCts?.Cancel();
    }

    private void ResetForAnotherInstall()
    {
        _state.ProgressPercent = 0;
        _state.StatusText = InstallerCopy.StatusPreparing;
        _state.DetailText = InstallerCopy.DetailPreparingDefault;
        _state.ResultTitle = string.Empty;
        _state.ResultBody = string.Empty;
        _state.ErrorText = string.Empty;
        // A retry returns install mode to Options so the path can be changed, and uninstall mode
        // to its welcome panel.
        _state.Stage = _appMode == AppMode.Uninstall ? InstallerStage.Welcome : InstallerStage.Options;
    }

    private bool HasExistingInstall()
    {
        // An overwrite prompt is shown only when the executable that the manifest names already
        // exists in the target folder.
        var exePath = InstallerWorkflow.GetExpectedInstalledExecutablePath(_state.InstallPath, _payloadManifest);
        return File.Exists(exePath);
    }

    private void ShowConfirmation(string title, string body, string primaryLabel, string secondaryLabel, Func<Task> action)
    {
        ConfirmationTitleText.Text = title;
        ConfirmationBodyText.Text = body;
        ConfirmationPrimaryButton.Content = primaryLabel;
        ConfirmationSecondaryButton.Content = secondaryLabel;
        _confirmationAction = action;
        ConfirmationOverlay.Visibility = Visibility.Visible;
    }

    private void HideConfirmation()
    {
        ConfirmationOverlay.Visibility = Visibility.Collapsed;
        _confirmationAction = null;
    }

    private void ApplyWindowMask()
    {
        double width = Math.Max(0, ActualWidth);
        double height = Math.Max(0, ActualHeight);
        // Both the window and the main card are clipped to rectangles with 16-pixel corner radii,
        // giving rounded corners; Math.Max keeps the sizes non-negative.
        Clip = new RectangleGeometry(new Rect(0, 0, width, height), 16, 16);

        double cardWidth = Math.Max(0, MainCardBorder.ActualWidth);
        double cardHeight = Math.Max(0, MainCardBorder.ActualHeight);
        MainCardBorder.Clip = new RectangleGeometry(new Rect(0, 0, cardWidth, cardHeight), 16, 16);
    }

    private static string BuildErrorText(Exception error)
    {
        // A FileNotFoundException also shows the missing file's name on a second line; every other
        // case shows only the message.
        return error switch
        {
            FileNotFoundException ex => $"{ex.Message}{Environment.NewLine}{ex.FileName}",
            DirectoryNotFoundException ex => ex.Message,
            UnauthorizedAccessException ex => ex.Message,
            _ => error.Message,
        };
    }
}
