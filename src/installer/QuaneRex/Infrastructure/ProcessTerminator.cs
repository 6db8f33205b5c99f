/*
 * Stops the app's running processes so files under the install folder can be replaced or deleted.
 * TerminateVelralinProcessesAsync finds processes by full executable path, posts WM_CLOSE to their
 * visible windows, and polls every 500 ms for up to 8 seconds. If they leave in time, only the
 * Node processes of the managed runtime are cleared. Otherwise it runs taskkill on each remaining
 * tree, waits, and sweeps again by module path and by a PowerShell CIM query. Most per-step errors
 * are swallowed so later steps still run, while cancellation through the token propagates out.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaneRex;


public static class ProcessTerminator
{
    /// <summary>
    /// 终止所有与 VelralinClaw 相关的进程，防止文件占用导致删除失败。
    /// 采用优雅关闭 + 强制终止的双重策略。
    /// </summary>
    public static async Task TerminateVelralinProcessesAsync(string installPath, Action<string>? statusCallback = null, CancellationToken ct = default)
    {
        // The matched Process objects are kept for the HasExited check in the forced phase and are
        // released through DisposeAll on both normal exits.
        Process[] velralinProcesses = FindVelralinProcesses(installPath);

        if (velralinProcesses.Length == 0)
        {
            return;
        }

        statusCallback?.Invoke("正在通知 VelralinClaw 优雅退出...");

        // 第一阶段：发送关闭消息
        foreach (var process in velralinProcesses)
        {
            try
            {
                SendCloseMessage(process.Id);
            }
            catch
            {
                // 忽略发送失败
            }
        }

        // 等待最多 8 秒让进程自行退出
        var gracefulDeadline = DateTime.UtcNow.AddSeconds(8);
        // Each pass takes a fresh snapshot rather than reading HasExited on the first array. With
        // an 8 s deadline and a 500 ms delay, that gives about 16 checks before forcing.
        while (DateTime.UtcNow < gracefulDeadline)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(500, ct);
            if (FindVelralinProcesses(installPath).Length == 0)
            {
                statusCallback?.Invoke("正在停止后台 Gateway 服务...");
                // The main app may be gone while Node processes under the managed runtime still
                // hold files, so they are cleared on the graceful path too.
                KillManagedRuntimeProcesses();
                DisposeAll(velralinProcesses);
                return;
            }
        }

        // 第二阶段：强制终止残留进程
        statusCallback?.Invoke("正在强制终止残留进程...");
        foreach (var process in velralinProcesses)
        {
            try
            {
                // HasExited can throw for a process this one cannot query; the catch below skips
                // it and moves on.
                if (!process.HasExited)
                {
                    ForceKillProcessTree(process.Id);
                }
            }
            catch
            {
                // 忽略
            }
        }

        // 等待强制终止完成
        await Task.Delay(2000, ct);

        // 兜底：用更宽泛的条件查杀所有可能残留的进程
        KillRelatedProcesses(installPath);

        // 释放进程引用
        DisposeAll(velralinProcesses);

        // 再等一小会儿让文件锁释放
        await Task.Delay(500, ct);
    }

    public static async Task TerminateManagedRuntimeProcessesAsync(Action<string>? statusCallback = null, CancellationToken ct = default)
    {
        statusCallback?.Invoke("正在清理后台 Node.js 运行环境...");
        KillManagedRuntimeProcesses();
        await Task.Delay(500, ct);
    }

    /// <summary>
    /// Returns an empty array if enumeration fails. A process whose MainModule cannot be read is
    /// left out rather than failing the search. The path must match exactly, ignoring case: with
    /// installPath "C:\App", only "C:\App\VelralinClaw.exe" counts.
    /// </summary>
    private static Process[] FindVelralinProcesses(string installPath)
    {
        try
        {
            var exePath = Path.Combine(installPath, "VelralinClaw.exe");
            return Process.GetProcessesByName("VelralinClaw")
                .Where(p =>
                {
                    try
                    {
                        return string.Equals(p.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToArray();
        }
        catch
        {
            return Array.Empty<Process>();
        }
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    private const uint WM_CLOSE = 0x0010;

    /// <summary>
    /// PostMessage only queues WM_CLOSE and does not wait for it, which is why the caller polls
    /// afterwards.
    /// </summary>
    private static void SendCloseMessage(int processId)
    {
        // 尝试通过 WM_CLOSE 通知主窗口优雅退出
        EnumWindows((hWnd, _) =>
        {
            GetWindowThreadProcessId(hWnd, out uint pid);
            // The callback returns true for every window, so enumeration covers all top-level
            // windows and each visible one owned by the process gets a close message.
            if ((int)pid == processId && IsWindowVisible(hWnd))
            {
                PostMessage(hWnd, WM_CLOSE, nint.Zero, nint.Zero);
            }
            return true;
        }, nint.Zero);
    }

    private static void ForceKillProcessTree(int pid)
    {
        try
        {
            // /F forces termination and /T includes child processes. The wait below caps how long
            // taskkill itself may run at 5 s.
            var psi = new ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = $"/F /T /PID {pid}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var proc = Process.Start(psi);
            proc?.WaitForExit(5000);
        }
        catch
        {
            // 忽略
        }
    }

    private static void KillRelatedProcesses(string installPath)
    {
        // The trailing separator is trimmed so the prefix test below matches child paths:
        // "C:\App\" becomes "C:\App", which prefixes "C:\App\node\node.exe".
        var normalizedTargetPath = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar);
        KillProcessesUnderPath(["VelralinClaw", "node"], normalizedTargetPath);
        KillManagedRuntimeProcesses();
    }

    private static void KillManagedRuntimeProcesses()
    {
        try
        {
            var managedRuntimePath = Path.GetFullPath(InstallerPaths.GetManagedRuntimeInstallPath())
                .TrimEnd(Path.DirectorySeparatorChar);
            KillProcessesUnderPath(["node"], managedRuntimePath);
            KillManagedRuntimeProcessesByCim(managedRuntimePath);
        }
        catch
        {
            // 忽略
        }
    }

    /// <summary>
    /// Every Process returned by GetProcessesByName is disposed in the finally, whether or not it
    /// was killed. A process whose module path cannot be read is skipped.
    /// </summary>
    private static void KillProcessesUnderPath(string[] processNames, string normalizedTargetPath)
    {
        foreach (var name in processNames)
        {
            try
            {
                foreach (var proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // 只杀在安装目录下的进程，避免误杀其他 node 程序
                        try
                        {
                            var modulePath = proc.MainModule?.FileName;
                            if (modulePath is not null
                                && Path.GetFullPath(modulePath).StartsWith(normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
                            {
                                ForceKillProcessTree(proc.Id);
                            }
                        }
                        catch
                        {
                            // 无法访问模块路径，跳过
                        }
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }
            }
            catch
            {
                // 忽略
            }
        }
    }

    /// <summary>
    /// A second pass through WMI/CIM also matches node.exe processes that mention the runtime path
    /// only in their command line.
    /// </summary>
    private static void KillManagedRuntimeProcessesByCim(string normalizedRuntimePath)
    {
        try
        {
            // Inside a PowerShell single-quoted string, a quote is written twice, so "it's"
            // becomes "it''s".
            var escapedRuntimePath = EscapePowerShellLiteral(normalizedRuntimePath);
            // The doubled braces are C# interpolation escapes and reach PowerShell as single
            // braces around the Where-Object and ForEach-Object blocks.
            var script = $"$runtime = '{escapedRuntimePath}'; Get-CimInstance Win32_Process -Filter \"Name = 'node.exe'\" | Where-Object {{ ($_.ExecutablePath -and $_.ExecutablePath.StartsWith($runtime, [System.StringComparison]::OrdinalIgnoreCase)) -or ($_.CommandLine -and $_.CommandLine.IndexOf($runtime, [System.StringComparison]::OrdinalIgnoreCase) -ge 0) }} | ForEach-Object {{ Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }}";
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-Command");
            // ArgumentList passes the whole script as one argument, so its spaces and quotes need
            // no extra command-line quoting.
            psi.ArgumentList.Add(script);

            using var process = Process.Start(psi);
            process?.WaitForExit(5000);
        }
        catch
        {
            // 忽略
        }
    }

    private static string EscapePowerShellLiteral(string value) => value.Replace("'", "''");

    private static void DisposeAll(Process[] processes)
    {
        foreach (var p in processes)
        {
            try
            {
                p.Dispose();
            }
            catch
            {
                // 忽略
            }
        }
    }
}
