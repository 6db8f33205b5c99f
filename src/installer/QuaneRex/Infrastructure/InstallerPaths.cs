/*
 * Works out the current user's install folders for the app. These are a default under
 * LocalApplicationData\Programs, a user-picked folder normalized so it ends in the app folder
 * name, and a node-runtime folder under LocalApplicationData. To find an existing install, it
 * first uses the InstallLocation from a matching current-user uninstall registry entry, but only
 * if the app executable is present there. Otherwise it checks the default folder, and a registry
 * read that fails counts as no record.
 */
using System.IO;
using Microsoft.Win32;

namespace QuaneRex;

public static class InstallerPaths
{
    private const string AppDirectoryName = "VelralinClaw";
    private const string AppExecutableName = "VelralinClaw.exe";

    public static string GetDefaultInstallPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppDirectoryName);
    }

    public static string EnsureAppInstallDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return GetDefaultInstallPath();
        }

        // The trailing separator is trimmed so that GetFileName sees the last folder: D:\Apps\
        // becomes D:\Apps, whose name is Apps, so the result is D:\Apps\VelralinClaw. A root such
        // as C:\ keeps its separator and has an empty name, so it becomes C:\VelralinClaw.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The comparison ignores case, so D:\Apps\velralinclaw comes back with the caller's casing
        // instead of getting a second app folder appended.
        if (string.Equals(Path.GetFileName(fullPath), AppDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        return Path.Combine(fullPath, AppDirectoryName);
    }

    public static string? DetectExistingInstallPath()
    {
        var registeredPath = ReadRegisteredInstallLocation();
        if (!string.IsNullOrWhiteSpace(registeredPath) && File.Exists(Path.Combine(registeredPath, AppExecutableName)))
        {
            return registeredPath;
        }

        var defaultPath = GetDefaultInstallPath();
        return File.Exists(Path.Combine(defaultPath, AppExecutableName)) ? defaultPath : null;
    }

    /// <summary>
    /// Unlike the default install path, this sits directly under LocalApplicationData and not under
    /// Programs.
    /// </summary>
    public static string GetManagedRuntimeInstallPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDirectoryName, "node-runtime");
    }

    private static string? ReadRegisteredInstallLocation()
    {
        try
        {
            using var uninstallRoot = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
            if (uninstallRoot == null)
            {
                return null;
            }

            // The first subkey whose DisplayName contains the app name, ignoring case, wins. Its
            // InstallLocation is returned as stored, possibly null, and the caller still checks
            // that the executable exists there.
            foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
            {
                using var subKey = uninstallRoot.OpenSubKey(subKeyName, false);
                if (subKey == null)
                {
                    continue;
                }

                var displayName = subKey.GetValue("DisplayName") as string;
                if (displayName is not null && displayName.Contains(AppDirectoryName, StringComparison.OrdinalIgnoreCase))
                {
                    return subKey.GetValue("InstallLocation") as string;
                }
            }
        }
        catch
        {
            // 无法读取注册表时视为没有安装记录
        }

        return null;
    }
}
