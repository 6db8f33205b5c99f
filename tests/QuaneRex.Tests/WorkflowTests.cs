/*
 * Tests extraction of the embedded setup, the install-path helpers and the uninstall workflow. The
 * static constructor points LocalApplicationData at a fresh temp folder, so paths from
 * InstallerPaths and the uninstaller resolve inside it. That folder is shared by every test in the
 * class.
 */
using System.IO;
using Xunit;

namespace QuaneRex.Tests;

public class WorkflowTests
{
    private static readonly string LocalAppData;

    static WorkflowTests()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, and only where the folder exists.
        LocalAppData = Directory.CreateTempSubdirectory("quanerex-localappdata-").FullName;
        // This is set in the static constructor, which runs before any test, so GetFolderPath
        // already returns the temp folder the first time a test asks for it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
    }

    [Fact]
    public void InstallExtractsTheEmbeddedSetupNamedByTheManifest()
    {
        var manifest = InstallerWorkflow.ReadEmbeddedPayloadManifest();
        Assert.Equal("VelralinClaw.exe", manifest.ExecutableName);

        var payloadPath = new InstallerWorkflow().ExtractEmbeddedPayload(manifest);
        try
        {
            Assert.EndsWith(manifest.PayloadFileName!, payloadPath);
            // The size is checked to be positive first, so the equality below cannot pass with an
            // empty payload and an empty extracted file.
            Assert.True(InstallerWorkflow.GetEmbeddedPayloadSizeBytes() > 0);
            Assert.Equal(InstallerWorkflow.GetEmbeddedPayloadSizeBytes(), new FileInfo(payloadPath).Length);
        }
        finally
        {
            // The extracted setup is deleted even when an assertion fails, so no copy is left
            // behind.
            File.Delete(payloadPath);
        }
    }

    [Fact]
    public void InstallPathsAppendTheAppFolderOnceAndFindOnlyAnInstalledApp()
    {
        var defaultPath = Path.Combine(LocalAppData, "Programs", "VelralinClaw");
        var picked = Path.Combine(LocalAppData, "Picked");
        var appended = InstallerPaths.EnsureAppInstallDirectory(picked);
        Assert.Equal(Path.Combine(picked, "VelralinClaw"), appended);
        Assert.Equal(appended, InstallerPaths.EnsureAppInstallDirectory(appended));
        // A picked folder already named after the app in other casing is kept as given, not nested
        // again.
        Assert.Equal(Path.Combine(picked, "velralinclaw"), InstallerPaths.EnsureAppInstallDirectory(Path.Combine(picked, "velralinclaw")));
        Assert.Equal(defaultPath, InstallerPaths.EnsureAppInstallDirectory(" "));
        var root = Path.GetPathRoot(LocalAppData)!;
        // The root's file name is empty, so the app folder is appended directly under it, for
        // example / becomes /VelralinClaw.
        Assert.Equal(Path.Combine(root, "VelralinClaw"), InstallerPaths.EnsureAppInstallDirectory(root));

        Directory.CreateDirectory(defaultPath);
        // An empty default folder is not an install. Off Windows the registry read throws and is
        // swallowed, so detection here rests on the default folder alone.
        Assert.Null(InstallerPaths.DetectExistingInstallPath());
        var exePath = Path.Combine(defaultPath, "VelralinClaw.exe");
        File.WriteAllText(exePath, "app");
        Assert.Equal(defaultPath, InstallerPaths.DetectExistingInstallPath());
        File.Delete(exePath);
        // Once the executable is removed, detection fails again even though the folder remains.
        Assert.Null(InstallerPaths.DetectExistingInstallPath());
    }

    [Fact]
    public async Task UninstallDeletesTheAppFilesAndManagedRuntimeButKeepsItself()
    {
        var installPath = Directory.CreateTempSubdirectory("quanerex-install-").FullName;
        File.WriteAllText(Path.Combine(installPath, "VelralinClaw.exe"), "app");
        Directory.CreateDirectory(Path.Combine(installPath, "resources"));
        File.WriteAllText(Path.Combine(installPath, "resources", "app.asar"), "resources");
        // This name is not among the files the uninstaller deletes, and the file must be the only
        // one left afterwards.
        var uninstallerPath = Path.Combine(installPath, "VelralinUninstaller.exe");
        File.WriteAllText(uninstallerPath, "uninstaller");
        var runtimePath = InstallerPaths.GetManagedRuntimeInstallPath();
        Directory.CreateDirectory(runtimePath);
        File.WriteAllText(Path.Combine(runtimePath, "node.exe"), "node");
        var state = new InstallerState { InstallPath = installPath, Stage = InstallerStage.Installing };

        await new UninstallerWorkflow().RunUninstallAsync(state, state.InstallPath, CancellationToken.None);

        // Every other file, including resources\app.asar in a subfolder, must be gone.
        Assert.Equal([uninstallerPath], Directory.GetFiles(installPath, "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(runtimePath));
        // The runtime's parent folder under LocalApplicationData must be removed as well, not only
        // node-runtime itself.
        Assert.False(Directory.Exists(Path.GetDirectoryName(runtimePath)));
        // The stage started as Installing, so this shows the workflow itself moved it to
        // Completed.
        Assert.Equal(InstallerStage.Completed, state.Stage);
        Assert.Equal(100, state.ProgressPercent);
    }
}
