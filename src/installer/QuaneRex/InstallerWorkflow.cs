/*
 * Performs a per-user install from resources embedded in this executable. It reads a JSON
 * manifest, writes the embedded setup program to the temp folder and runs it silently. It then
 * turns the installed app's bundled Node runtime archive into a managed runtime folder.
 * RunInstallAsync is the entry point and fixes the order: stop running processes and repoint
 * uninstall registry entries, extract and run the payload, wait for the executable, deploy the
 * runtime, copy this executable in as an uninstaller, then launch the app. Progress goes to the
 * shared InstallerState's StatusText, DetailText and ProgressPercent, which climbs from 4 to 100
 * across the stages.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace QuaneRex;

public sealed class InstallerWorkflow
{
    /// <summary>
    /// Manifest resource names looked up on this assembly; the payload resource holds the setup
    /// program and the manifest resource holds its JSON description.
    /// </summary>
    private const string EmbeddedPayloadResourceName = "EmbeddedPayload";
    private const string EmbeddedPayloadManifestResourceName = "EmbeddedPayloadManifest";
    /// <summary>
    /// Runtime files expected in the installed app's resources folder. The zip archive is preferred
    /// to the legacy tar.gz, and only the zip form is ever extracted.
    /// </summary>
    private const string BundledRuntimeArchiveName = "node-runtime.zip";
    private const string BundledRuntimeLegacyArchiveName = "node-runtime.tar.gz";
    private const string BundledRuntimeManifestName = "node-runtime.manifest.json";
    private const string BundledRuntimeDirectoryName = "node-runtime";

    /// <summary>
    /// Throws FileNotFoundException when the resource is absent and InvalidOperationException when
    /// the JSON is null or lacks an ExecutableName, so callers can rely on ExecutableName being
    /// non-blank.
    /// </summary>
    public static InstallerPayloadManifest ReadEmbeddedPayloadManifest()
    {
        using var stream = typeof(InstallerWorkflow).Assembly.GetManifestResourceStream(EmbeddedPayloadManifestResourceName)
            ?? throw new FileNotFoundException(InstallerCopy.ErrorPayloadManifestMissing);
        var manifest = JsonSerializer.Deserialize<InstallerPayloadManifest>(stream);
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.ExecutableName))
        {
            throw new InvalidOperationException(InstallerCopy.ErrorPayloadManifestInvalid);
        }

        return manifest;
    }

    /// <summary>
    /// Returns 0 rather than throwing when the payload resource is missing, unlike
    /// ExtractEmbeddedPayload.
    /// </summary>
    public static long GetEmbeddedPayloadSizeBytes()
    {
        using var stream = typeof(InstallerWorkflow).Assembly.GetManifestResourceStream(EmbeddedPayloadResourceName);
        return stream?.Length ?? 0;
    }

    public static string GetExpectedInstalledExecutablePath(string installPath, InstallerPayloadManifest manifest)
    {
        return Path.Combine(installPath, manifest.ExecutableName);
    }

    /// <summary>
    /// The random GUID prefix makes every output path unique, even when the manifest gives a fixed
    /// PayloadFileName, so a leftover file from an earlier run is never reused. The caller owns the
    /// returned file and must delete it; RunInstallAsync does so in a finally block.
    /// </summary>
    public string ExtractEmbeddedPayload(InstallerPayloadManifest manifest)
    {
        using var stream = typeof(InstallerWorkflow).Assembly.GetManifestResourceStream(EmbeddedPayloadResourceName)
            ?? throw new FileNotFoundException(InstallerCopy.ErrorPayloadMissing);
        var fileName = string.IsNullOrWhiteSpace(manifest.PayloadFileName)
            ? $"VelralinClaw-{Guid.NewGuid():N}-setup.exe"
            : manifest.PayloadFileName;
        var outputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{fileName}");
        using var target = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.CopyTo(target);
        return outputPath;
    }

    public async Task RunInstallAsync(InstallerState state, CancellationToken cancellationToken)
    {
        // Reading the manifest first makes a broken manifest fail before any process is stopped or
        // any file is touched.
        var manifest = ReadEmbeddedPayloadManifest();
        state.InstallPath = InstallerPaths.EnsureAppInstallDirectory(state.InstallPath);
        state.StatusText = "正在检查运行状态";
        state.DetailText = "检测并关闭正在运行的 VelralinClaw 进程...";
        state.ProgressPercent = 4;

        // When an earlier install lives in a different folder, its processes are stopped and its
        // registry entries prepared as well as those for the target folder. Without this, a copy
        // running from the old folder could stay open during the new install.
        var existingInstallPath = InstallerPaths.DetectExistingInstallPath();
        if (existingInstallPath is not null &&
            !string.Equals(existingInstallPath, state.InstallPath, StringComparison.OrdinalIgnoreCase))
        {
            await ProcessTerminator.TerminateVelralinProcessesAsync(existingInstallPath, status =>
            {
                state.DetailText = status;
            }, cancellationToken);
            PrepareForOverlayInstall(existingInstallPath);
        }

        await ProcessTerminator.TerminateVelralinProcessesAsync(state.InstallPath, status =>
        {
            state.DetailText = status;
        }, cancellationToken);
        PrepareForOverlayInstall(state.InstallPath);
        state.StatusText = "正在释放安装包";
        state.DetailText = "正在准备 VelralinClaw 安装文件。";
        state.ProgressPercent = 8;

        // From here on the temp payload exists, so the try/finally below removes it whether the
        // setup program succeeds, fails or is cancelled.
        var payloadPath = ExtractEmbeddedPayload(manifest);
        var installedExePath = GetExpectedInstalledExecutablePath(state.InstallPath, manifest);

        state.StatusText = InstallerCopy.StatusValidatingPath;
        state.DetailText = state.InstallPath;
        state.ProgressPercent = 16;
        Directory.CreateDirectory(state.InstallPath);
        // Short pause that still honours cancellation before the silent setup starts.
        await Task.Delay(180, cancellationToken);

        state.StatusText = InstallerCopy.StatusInstalling;
        state.DetailText = InstallerCopy.DetailInstalling;
        state.ProgressPercent = 20;

        try
        {
            await RunNsisInstallerAsync(payloadPath, state, cancellationToken);
        }
        finally
        {
            TryDeleteTempFile(payloadPath);
        }

        state.StatusText = InstallerCopy.StatusVerifying;
        state.DetailText = installedExePath;
        state.ProgressPercent = 60;
        // The setup process can exit before its executable is visible on disk, so this polls
        // before the runtime step reads the resources folder next to that executable.
        await WaitForInstalledExecutableAsync(installedExePath, cancellationToken);
        await ReleaseBundledRuntimeAsync(installedExePath, state, cancellationToken);

        // Runs after the runtime step, so the registry ends up pointing at the copied uninstaller
        // only once the install has got this far.
        DeployUninstaller(installedExePath, state.InstallPath);

        state.StatusText = "VelralinClaw 安装完成";
        state.DetailText = installedExePath;
        state.ProgressPercent = 100;

        // Starts the app through the shell and does not wait for it, so a launch failure surfaces
        // after progress already shows 100.
        LaunchInstalledApp(installedExePath);
    }

    /// <summary>
    /// Restores the setup program's own uninstaller as the registered one and removes a previously
    /// copied VelralinUninstaller.exe. Each step has its own try block, so a failed delete does not
    /// skip the registry update. Only the first per-user uninstall subkey whose DisplayName
    /// contains VelralinClaw is changed, and nothing is changed unless the setup program's
    /// uninstaller file exists in installPath.
    /// </summary>
    private static void PrepareForOverlayInstall(string installPath)
    {
        try
        {
            var legacyWpfUninstaller = Path.Combine(installPath, "VelralinUninstaller.exe");
            if (File.Exists(legacyWpfUninstaller))
            {
                File.Delete(legacyWpfUninstaller);
            }
        }
        catch
        {
            // Ignore cleanup failures; overlay install can still continue.
        }

        try
        {
            var nsisUninstaller = Path.Combine(installPath, "Uninstall VelralinClaw.exe");
            if (!File.Exists(nsisUninstaller))
            {
                return;
            }

            using var uninstallRoot = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
            if (uninstallRoot == null)
            {
                return;
            }

            foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
            {
                using var subKey = uninstallRoot.OpenSubKey(subKeyName, true);
                if (subKey == null)
                {
                    continue;
                }

                var displayName = subKey.GetValue("DisplayName") as string;
                if (displayName is null ||
                    !displayName.Contains("VelralinClaw", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                subKey.SetValue("UninstallString", $"\"{nsisUninstaller}\"");
                subKey.SetValue("QuietUninstallString", $"\"{nsisUninstaller}\" /S");
                break;
            }
        }
        catch
        {
            // Ignore registry cleanup failures; overlay install can still continue.
        }
    }

    /// <summary>
    /// Copies the running installer itself into the install folder as VelralinUninstaller.exe and
    /// registers it. The step is skipped when the process path is unknown or missing, and any
    /// failure is swallowed, so installation never fails here.
    /// </summary>
    private static void DeployUninstaller(string installedExePath, string installPath)
    {
        try
        {
            var currentProcessPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(currentProcessPath) || !File.Exists(currentProcessPath))
            {
                return;
            }

            var destPath = Path.Combine(installPath, "VelralinUninstaller.exe");
            File.Copy(currentProcessPath, destPath, overwrite: true);
            UpdateUninstallRegistry(destPath);
        }
        catch
        {
            // 非关键，静默忽略
        }
    }

    /// <summary>
    /// Mirrors the registry loop in PrepareForOverlayInstall but writes the copied uninstaller
    /// path, again only into the first matching per-user subkey.
    /// </summary>
    private static void UpdateUninstallRegistry(string wpfUninstallerPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
            if (key is null) return;
            foreach (var name in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(name, true);
                if (sub is null) continue;
                var displayName = sub.GetValue("DisplayName") as string;
                if (displayName is null || !displayName.Contains("VelralinClaw", StringComparison.OrdinalIgnoreCase)) continue;
                sub.SetValue("UninstallString", $"\"{wpfUninstallerPath}\"");
                sub.SetValue("QuietUninstallString", $"\"{wpfUninstallerPath}\"");
                break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds the setup command line; for example CreateDesktopShortcut false and InstallPath
    /// C:\Apps\X give "/S /currentuser --no-desktop-shortcut /D=C:\Apps\X". The flag carries its
    /// own trailing space, so the enabled case leaves no double space.
    /// </summary>
    private static async Task RunNsisInstallerAsync(string payloadPath, InstallerState state, CancellationToken cancellationToken)
    {
        var desktopShortcutArg = state.CreateDesktopShortcut ? string.Empty : "--no-desktop-shortcut ";
        var arguments = $"/S /currentuser {desktopShortcutArg}/D={state.InstallPath}";
        var startInfo = new ProcessStartInfo
        {
            FileName = payloadPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(payloadPath) ?? string.Empty
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(InstallerCopy.ErrorCannotStartInstaller);
        var tickCount = 0;

        try
        {
            // Polls every 350 ms because the setup program reports no progress of its own.
            while (!process.HasExited)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                tickCount++;
                // Eases from 20 toward 55 without reaching it: tick 1 gives 20 + (int)(35 × 0.04)
                // = 21, and tick 17 gives 20 + (int)(35 × 0.50) = 37, about six seconds in.
                // Math.Max keeps the bar from moving backwards, and Math.Min caps it at 55 so the
                // verify stage at 60 is always higher.
                var inferredProgress = 20 + (int)(35 * (1 - Math.Pow(0.96, tickCount)));
                state.ProgressPercent = Math.Max(state.ProgressPercent, Math.Min(55, inferredProgress));
                try
                {
                    await Task.Delay(350, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            // On cancellation the whole process tree is killed and given up to five seconds to
            // exit. Errors are swallowed because the process may already be gone.
            if (cancellationToken.IsCancellationRequested && !process.HasExited)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                try
                {
                    process.WaitForExit(5000);
                }
                catch
                {
                }
            }
        }

        // Cancellation is checked before ExitCode, because reading ExitCode of a process that has
        // not exited throws.
        if (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(InstallerCopy.FormatInstallerExitError(process.ExitCode));
        }
    }

    private static async Task WaitForInstalledExecutableAsync(string installedExePath, CancellationToken cancellationToken)
    {
        // Up to 40 checks 250 ms apart, about ten seconds in total, before reporting the
        // executable as missing.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(installedExePath))
            {
                return;
            }

            await Task.Delay(250, cancellationToken);
        }

        throw new FileNotFoundException(InstallerCopy.ErrorExeNotFoundAfterInstall, installedExePath);
    }

    /// <summary>
    /// The resources folder sits next to the installed executable. An executable path with no
    /// directory part throws instead of resolving against the current directory.
    /// </summary>
    private static string GetInstalledResourcesPath(string installedExePath)
    {
        var installDir = Path.GetDirectoryName(installedExePath);
        if (string.IsNullOrWhiteSpace(installDir))
        {
            throw new DirectoryNotFoundException(InstallerCopy.ErrorInstalledDirectoryUnavailable);
        }

        return Path.Combine(installDir, "resources");
    }

    private static string? GetInstalledBundledRuntimeArchivePath(string installedExePath)
    {
        var resourcesDir = GetInstalledResourcesPath(installedExePath);
        var zipPath = Path.Combine(resourcesDir, BundledRuntimeArchiveName);
        if (File.Exists(zipPath))
        {
            return zipPath;
        }

        var legacyArchivePath = Path.Combine(resourcesDir, BundledRuntimeLegacyArchiveName);
        if (!File.Exists(legacyArchivePath))
        {
            return null;
        }

        return legacyArchivePath;
    }

    private static string? GetInstalledBundledRuntimeManifestPath(string installedExePath)
    {
        var resourcesDir = GetInstalledResourcesPath(installedExePath);
        var manifestPath = Path.Combine(resourcesDir, BundledRuntimeManifestName);
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        return manifestPath;
    }

    /// <summary>
    /// The managed runtime is deployed only when both the manifest and a .zip archive exist; a
    /// legacy tar.gz alone ends the step silently. The archive is extracted into a fresh temp
    /// folder first, so an existing managed runtime is deleted only after node.exe has been found
    /// in the extracted copy. The manifest is copied in after the move so it sits beside the
    /// runtime it describes, and the temp folder is removed in finally on every path.
    /// </summary>
    private static async Task ReleaseBundledRuntimeAsync(string installedExePath, InstallerState state, CancellationToken cancellationToken)
    {
        var archivePath = GetInstalledBundledRuntimeArchivePath(installedExePath);
        var manifestPath = GetInstalledBundledRuntimeManifestPath(installedExePath);
        if (archivePath is null || manifestPath is null || !archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var managedRuntimeDir = InstallerPaths.GetManagedRuntimeInstallPath();
        var runtimeParent = Path.GetDirectoryName(managedRuntimeDir);
        if (string.IsNullOrWhiteSpace(runtimeParent))
        {
            throw new DirectoryNotFoundException(InstallerCopy.ErrorManagedRuntimeDirectoryUnavailable);
        }

        state.StatusText = InstallerCopy.StatusDeployingRuntime;
        state.DetailText = managedRuntimeDir;
        state.ProgressPercent = 65;

        var tempRoot = Path.Combine(Path.GetTempPath(), $"VelralinClaw-runtime-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempRoot);
            Directory.CreateDirectory(runtimeParent);

            // Extraction runs on the thread pool and maps its progress onto 65–93, leaving 94 and
            // 97 for the replacement step.
            await Task.Run(() => ExtractZipWithProgress(archivePath, tempRoot, state, 65, 93, cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var extractedRuntimeDir = Path.Combine(tempRoot, BundledRuntimeDirectoryName);
            if (!File.Exists(Path.Combine(extractedRuntimeDir, "node.exe")))
            {
                throw new FileNotFoundException(InstallerCopy.ErrorBundledRuntimeNodeMissing, extractedRuntimeDir);
            }

            state.StatusText = InstallerCopy.StatusMigratingRuntime;
            state.DetailText = InstallerCopy.DetailInstalling;
            state.ProgressPercent = 94;

            if (Directory.Exists(managedRuntimeDir))
            {
                await DeleteManagedRuntimeDirectoryWithRetriesAsync(managedRuntimeDir, status =>
                {
                    state.DetailText = status;
                }, cancellationToken);
            }

            Directory.Move(extractedRuntimeDir, managedRuntimeDir);
            File.Copy(manifestPath, Path.Combine(managedRuntimeDir, BundledRuntimeManifestName), overwrite: true);
            state.ProgressPercent = 97;
        }
        finally
        {
            TryDeleteTempDirectory(tempRoot);
        }
    }

    /// <summary>
    /// Stops managed runtime processes before the first delete and again after each failure,
    /// because running processes can keep files locked. Waits grow as 350, 600, 850, 1100 and 1350
    /// ms over the five attempts. A folder that has already vanished counts as success, and only IO
    /// and access errors are retried; the last of these is rethrown.
    /// </summary>
    private static async Task DeleteManagedRuntimeDirectoryWithRetriesAsync(
        string managedRuntimeDir,
        Action<string> statusCallback,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        await ProcessTerminator.TerminateManagedRuntimeProcessesAsync(statusCallback, cancellationToken);

        for (var attempt = 0; attempt < 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (!Directory.Exists(managedRuntimeDir))
                {
                    return;
                }

                Directory.Delete(managedRuntimeDir, recursive: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                await ProcessTerminator.TerminateManagedRuntimeProcessesAsync(statusCallback, cancellationToken);
                await Task.Delay(350 + attempt * 250, cancellationToken);
            }
        }

        if (lastError is not null)
        {
            throw lastError;
        }
    }

    /// <summary>
    /// Extracts entry by entry so cancellation and progress can act per 80 KB buffer. Progress is
    /// measured against the summed uncompressed lengths, which are forced to at least 1 so an empty
    /// archive cannot divide by zero.
    /// </summary>
    private static void ExtractZipWithProgress(string archivePath, string destinationRoot, InstallerState state, int progressStart, int progressEnd, CancellationToken cancellationToken)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            total += entry.Length;
        }
        if (total <= 0) total = 1;

        long extracted = 0;
        int lastProgress = progressStart;
        byte[] buffer = new byte[81920];

        // The trailing separator stops a sibling folder whose name merely starts with the root's
        // name from passing the prefix check.
        var fullDestRoot = Path.GetFullPath(destinationRoot + Path.DirectorySeparatorChar);
        foreach (var entry in zip.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each entry is resolved to a full path, and any entry such as "../x" that lands
            // outside the destination root stops extraction with an IOException.
            var destPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            if (!destPath.StartsWith(fullDestRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(InstallerCopy.FormatZipEntryOutOfBounds(entry.FullName));
            }

            // Entries with an empty Name are folder entries, so only the folder is created.
            if (string.IsNullOrEmpty(entry.Name)) // Directory
            {
                Directory.CreateDirectory(destPath);
                continue;
            }

            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using var entryStream = entry.Open();
            using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

            int bytesRead;
            while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                fileStream.Write(buffer, 0, bytesRead);
                extracted += bytesRead;

                var fraction = (double)extracted / total;
                // Maps the byte fraction linearly onto the given range; with 65 to 93, half the
                // bytes gives 65 + (int)(28 × 0.5) = 79. lastProgress skips writes that would not
                // raise the value.
                var mappedProgress = progressStart + (int)((progressEnd - progressStart) * Math.Min(1.0, fraction));
                if (mappedProgress > lastProgress)
                {
                    lastProgress = mappedProgress;
                    state.ProgressPercent = mappedProgress;
                }
            }
        }

        // Sets the end value explicitly, since integer truncation or an empty archive can stop the
        // loop short of it.
        state.ProgressPercent = progressEnd;
    }

    private static void LaunchInstalledApp(string targetExePath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = targetExePath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(targetExePath) ?? string.Empty
        });
    }

    /// <summary>
    /// Best-effort cleanup used in finally blocks, so it must not throw and hide the original
    /// exception.
    /// </summary>
    private static void TryDeleteTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Leave the temp file for the OS to clean up if deletion fails.
        }
    }

    private static void TryDeleteTempDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Leave temp data for the OS to clean up if deletion fails.
        }
    }
}
