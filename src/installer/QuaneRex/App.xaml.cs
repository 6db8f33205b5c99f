/*
 * Starts the main window in uninstall mode when the running executable's name matches
 * case-insensitively, otherwise in install mode, including when the process path is null.
 */
using System.IO;
using System.Windows;

namespace QuaneRex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 安装目录中的 VelralinUninstaller.exe 是本程序的副本，以卸载模式运行
        var mode = string.Equals(Path.GetFileName(Environment.ProcessPath), "VelralinUninstaller.exe", StringComparison.OrdinalIgnoreCase)
            ? AppMode.Uninstall
            : AppMode.Install;
        new MainWindow(mode).Show();
    }
}
