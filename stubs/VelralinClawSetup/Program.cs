// Stand-in for the VelralinClaw NSIS setup (another product's build, not available here).
// One exe plays three roles, chosen by its own file name: the setup, the installed
// VelralinClaw.exe, and "Uninstall VelralinClaw.exe".
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace QuaneRex;

public static class Program
{
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelralinClaw";
    private const string AppExecutableName = "VelralinClaw.exe";
    private const string UninstallerName = "Uninstall VelralinClaw.exe";

    public static int Main(string[] args)
    {
        var selfPath = Assembly.GetEntryAssembly()!.Location;
        var selfName = Path.GetFileName(selfPath);
        if (string.Equals(selfName, AppExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (string.Equals(selfName, UninstallerName, StringComparison.OrdinalIgnoreCase))
        {
            Uninstall(Path.GetDirectoryName(selfPath)!);
            return 0;
        }

        // NSIS 风格：/D= 必须是最后一个参数，直到命令行末尾（可含空格）
        var installDir = string.Join(" ", args.SkipWhile(arg => !arg.StartsWith("/D=", StringComparison.Ordinal)));
        if (installDir.Length <= 3)
        {
            Console.Error.WriteLine("用法: /S /currentuser [--no-desktop-shortcut] /D=<安装目录>");
            return 2;
        }

        Install(selfPath, installDir.Substring(3));
        return 0;
    }

    private static void Install(string selfPath, string installDir)
    {
        Directory.CreateDirectory(installDir);
        File.Copy(selfPath, Path.Combine(installDir, AppExecutableName), true);
        File.Copy(selfPath, Path.Combine(installDir, UninstallerName), true);

        var resourcesDir = Path.Combine(installDir, "resources");
        Directory.CreateDirectory(resourcesDir);
        using (var zipStream = new FileStream(Path.Combine(resourcesDir, "node-runtime.zip"), FileMode.Create))
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
        using (var entryStream = zip.CreateEntry("node-runtime/node.exe").Open())
        using (var selfStream = File.OpenRead(selfPath))
        {
            selfStream.CopyTo(entryStream);
        }

        File.WriteAllText(Path.Combine(resourcesDir, "node-runtime.manifest.json"), "{ \"Executable\": \"node-runtime/node.exe\" }");

        using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
        key.SetValue("DisplayName", "VelralinClaw");
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", $"\"{Path.Combine(installDir, UninstallerName)}\"");
    }

    private static void Uninstall(string installDir)
    {
        File.Delete(Path.Combine(installDir, AppExecutableName));
        var resourcesDir = Path.Combine(installDir, "resources");
        if (Directory.Exists(resourcesDir))
        {
            Directory.Delete(resourcesDir, true);
        }

        Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
    }
}
