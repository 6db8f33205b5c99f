/*
 * Drives an uninstall through fixed phases and reports each one through an InstallerState, moving
 * progress through the checkpoints 0, 10, 20, 75, 80, 90, 95 and 100. The phases run in this
 * order: stop running processes, run the bundled silent uninstaller while polling it, delete the
 * managed runtime directory, delete the per-user registry key, delete leftover files, then mark
 * the state Completed. Last, it launches a detached cmd script that removes this executable and
 * the install directory after this process exits. The cleanup steps after the uninstaller catch
 * and ignore their own errors, so a partial cleanup still ends as Completed.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace QuaneRex;

public class UninstallerWorkflow
{
    /// <summary>
    /// If ct is cancelled, the next awaited step throws OperationCanceledException. In that case
    /// the result fields and Stage are never set, because they are written only after every phase
    /// has run.
    /// </summary>
    public async Task RunUninstallAsync(InstallerState state, string installPath, CancellationToken ct)
    {
        // ========== Phase 1: 准备 (0-5%) ==========
        state.StatusText = "正在准备卸载";
        state.DetailText = "正在检查安装信息...";
        state.ProgressPercent = 0;
        await Task.Delay(300, ct);

        // ========== Phase 2: 关闭进程 (5-25%) ==========
        state.StatusText = "正在关闭应用程序";
        state.DetailText = "检测并关闭正在运行的 VelralinClaw 进程...";
        state.ProgressPercent = 10;
        // This runs before the uninstaller so that running processes are stopped before their
        // files are deleted. Each status string from the callback replaces DetailText.
        await ProcessTerminator.TerminateVelralinProcessesAsync(installPath, status =>
        {
            state.DetailText = status;
        }, ct);

        // ========== Phase 3: 卸载应用 (20-75%) ==========
        // 使用原生 NSIS 卸载程序，它会删除文件、清理注册表
        state.StatusText = "正在卸载应用程序";
        state.DetailText = "正在删除应用程序文件和注册信息...";
        state.ProgressPercent = 20;
        await RunNsisUninstallerAsync(installPath, state, ct);

        // ========== Phase 4: 清理运行时 (75-85%) ==========
        state.StatusText = "正在清理运行时环境";
        state.DetailText = "删除 Node.js 运行时文件...";
        state.ProgressPercent = 80;
        await DeleteManagedRuntimeAsync(ct);

        // ========== Phase 5: 清理注册表 (85-95%) ==========
        state.StatusText = "正在清理注册表";
        state.DetailText = "删除注册表项...";
        state.ProgressPercent = 90;
        await CleanupRegistryAsync(ct);

        // ========== Phase 6: 清理残留 (95-100%) ==========
        state.StatusText = "正在清理残留文件";
        state.DetailText = "删除残留文件...";
        state.ProgressPercent = 95;
        await CleanupRemainingFilesAsync(installPath, ct);

        // ========== Phase 7: 完成 ==========
        state.ProgressPercent = 100;
        state.ResultTitle = "卸载完成";
        state.ResultBody = "VelralinClaw 已成功从您的计算机中移除";
        // Stage is set after the result title and body, so a view that switches on Stage already
        // has its text.
        state.Stage = InstallerStage.Completed;

        // 清理卸载程序自身（从卸载后的目录执行）
        ScheduleSelfCleanup(installPath);
    }

    /// <summary>
    /// Returns normally when the executable is missing, fails to start, throws, or exits with a
    /// nonzero code. Those outcomes show up only in DetailText, and the workflow carries on.
    /// Cancellation is the only exception it passes on.
    /// </summary>
    private static async Task RunNsisUninstallerAsync(string installPath, InstallerState state, CancellationToken ct)
    {
        var uninstallerPath = Path.Combine(installPath, "Uninstall VelralinClaw.exe");
        if (!File.Exists(uninstallerPath))
        {
            state.DetailText = "未找到原生卸载程序，跳过";
            return;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = uninstallerPath,
                Arguments = "/S /currentuser",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                state.DetailText = "无法启动卸载程序";
                return;
            }

            // 指数曲线进度：20% -> 75%
            const int startPercent = 20;
            const int endPercent = 75;

            int tickCount = 0;
            // Polls every 400 ms instead of awaiting exit, so progress can keep moving and a
            // cancellation can kill the child process.
            while (!process.HasExited)
            {
                ct.ThrowIfCancellationRequested();

                tickCount++;
                // 指数曲线：初期更新快，后期减慢
                var exponentialProgress = startPercent + (endPercent - startPercent) * (1 - Math.Pow(0.95, tickCount));
                state.ProgressPercent = Math.Min(endPercent, (int)exponentialProgress);

                state.DetailText = "正在删除应用程序文件...";
                try
                {
                    await Task.Delay(400, ct);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the child is killed if it is still running, and errors from
                    // Kill are ignored. The exception is rethrown so the outer handler passes it
                    // up.
                    if (!process.HasExited)
                    {
                        try { process.Kill(); } catch { }
                    }
                    throw;
                }
            }

            // Snaps to 75 once the process exits, however many ticks have elapsed.
            state.ProgressPercent = endPercent;
            if (process.ExitCode != 0)
            {
                state.DetailText = $"卸载程序退出码: {process.ExitCode}";
            }
        }
        catch (OperationCanceledException)
        {
            // Catching cancellation separately keeps the general catch below from turning it into
            // a DetailText message.
            throw;
        }
        catch (Exception ex)
        {
            state.DetailText = "卸载程序执行失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletes only files, at any depth. Directories are left for the rmdir in the self-cleanup
    /// script. A file with the uninstaller executable's name is skipped in every subfolder. A
    /// failure on one file is ignored so the remaining files are still tried.
    /// </summary>
    private static async Task CleanupRemainingFilesAsync(string installPath, CancellationToken ct)
    {
        // NSIS 已经删除了主要文件，这里只清理可能残留的目录
        await Task.Run(() =>
        {
            if (!Directory.Exists(installPath)) return;

            try
            {
                var files = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // 跳过卸载程序本身（最后再删除）
                    if (Path.GetFileName(file).Equals("VelralinUninstaller.exe", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        // 清除只读属性
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
        }, ct);
    }

    /// <summary>
    /// Deletes the runtime directory recursively, then tries a non-recursive delete of its parent.
    /// That second delete succeeds only if the parent is empty, so anything else stored there
    /// survives. All exceptions are ignored.
    /// </summary>
    private static async Task DeleteManagedRuntimeAsync(CancellationToken ct)
    {
        await Task.Run(() =>
        {
            try
            {
                var runtimePath = InstallerPaths.GetManagedRuntimeInstallPath();
                if (Directory.Exists(runtimePath))
                {
                    Directory.Delete(runtimePath, true);
                }

                // 尝试删除父目录（如果为空）
                var parentDir = Path.GetDirectoryName(runtimePath);
                if (!string.IsNullOrEmpty(parentDir) && Directory.Exists(parentDir))
                {
                    try
                    {
                        Directory.Delete(parentDir, false);
                    }
                    catch { }
                }
            }
            catch { }
        }, ct);
    }

    private static async Task CleanupRegistryAsync(CancellationToken ct)
    {
        await Task.Run(() =>
        {
            try
            {
                // Passing false makes a missing key a no-op instead of an error. Permission errors
                // are swallowed by the catch.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\VelralinClaw", false);
            }
            catch { }
        }, ct);
    }

    /// <summary>
    /// The script pings localhost three times, which gives a delay of about two seconds so this
    /// process can exit and release its executable. It then deletes the executable, removes the
    /// install directory recursively, and finally deletes itself. The started process is neither
    /// tracked nor awaited. If ProcessPath is unavailable, nothing is scheduled.
    /// </summary>
    private static void ScheduleSelfCleanup(string installPath)
    {
        try
        {
            // 创建一个临时的 cmd 脚本来删除卸载程序和整个安装目录
            var uninstallerPath = Environment.ProcessPath;

            if (string.IsNullOrEmpty(uninstallerPath))
                return;

            // 使用随机文件名避免冲突
            var scriptPath = Path.Combine(Path.GetTempPath(), $"velralin-cleanup-{Guid.NewGuid():N}.cmd");
            var script = "@echo off\r\n" +
                "ping 127.0.0.1 -n 3 > nul\r\n" +
                "del /f /q \"" + EscapeForBatch(uninstallerPath) + "\" > nul 2>&1\r\n" +
                "rmdir /s /q \"" + EscapeForBatch(installPath) + "\" > nul 2>&1\r\n" +
                "del /f /q \"" + EscapeForBatch(scriptPath) + "\" > nul 2>&1\r\n";

            File.WriteAllText(scriptPath, script);

            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + scriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>
    /// Doubles each % so that cmd does not expand parts of the path such as %TEMP% as variables. A
    /// null input becomes an empty string.
    /// </summary>
    private static string EscapeForBatch(string value)
    {
        return (value ?? string.Empty).Replace("%", "%%");
    }
}
