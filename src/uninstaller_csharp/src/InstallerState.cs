/*
 * Holds the observable state that the install and uninstall screens bind to: the current stage,
 * the status and detail text, progress, options and the result text. Every property setter goes
 * through SetField. SetField stores the value and raises PropertyChanged only when the value
 * actually differs, so a UI that listens to the event refreshes only on real changes. A new
 * instance starts at the Welcome stage, shows the preparing copy and has the desktop shortcut
 * option turned on.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace QuaneRex;

public enum AppMode
{
    Install,
    Uninstall
}

public enum InstallerStage
{
    Welcome,
    Options,
    Installing,
    Failed,
    Completed
}

public sealed class InstallerState : INotifyPropertyChanged
{
    private InstallerStage _stage = InstallerStage.Welcome;
    private string _installPath = string.Empty;
    /// <summary>
    /// The initial status and detail text come from the InstallerCopy constants, so a fresh state
    /// already shows a preparing message before any workflow writes to it.
    /// </summary>
    private string _statusText = InstallerCopy.StatusPreparing;
    private string _detailText = InstallerCopy.DetailPreparingDefault;
    /// <summary>
    /// This starts at 0. The uninstall workflow writes whole percentages from 0 up to 100.
    /// </summary>
    private int _progressPercent;
    private bool _createDesktopShortcut = true;
    private string _buildVersion = string.Empty;
    private string _estimatedSize = string.Empty;
    private bool _isBusy;
    private string _errorText = string.Empty;
    private string _resultTitle = string.Empty;
    private string _resultBody = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public InstallerStage Stage
    {
        get => _stage;
        set => SetField(ref _stage, value);
    }

    public string InstallPath
    {
        get => _installPath;
        set => SetField(ref _installPath, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public string DetailText
    {
        get => _detailText;
        set => SetField(ref _detailText, value);
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        set => SetField(ref _progressPercent, value);
    }

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set => SetField(ref _createDesktopShortcut, value);
    }

    public string BuildVersion
    {
        get => _buildVersion;
        set => SetField(ref _buildVersion, value);
    }

    public string EstimatedSize
    {
        get => _estimatedSize;
        set => SetField(ref _estimatedSize, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetField(ref _isBusy, value);
    }

    public string ErrorText
    {
        get => _errorText;
        set => SetField(ref _errorText, value);
    }

    public string ResultTitle
    {
        get => _resultTitle;
        set => SetField(ref _resultTitle, value);
    }

    public string ResultBody
    {
        get => _resultBody;
        set => SetField(ref _resultBody, value);
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so strings compare by value, and assigning the same
    /// text twice raises no event. CallerMemberName fills propertyName with the calling property's
    /// name, for example "Stage" when called from the Stage setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // The event is raised after the field is assigned, so handlers that read the property see
        // the new value. The null-conditional call does nothing when there are no subscribers.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
