/*
 * Holds the installer's user-facing Chinese text as compile-time constants, plus two helpers that
 * build messages needing a runtime value, either an installer exit code or an archive entry name.
 */
namespace QuaneRex;

public static class InstallerCopy
{
    public const string ErrorPayloadManifestMissing = "安装程序缺少内置的安装包清单。";
    public const string ErrorPayloadManifestInvalid = "安装包清单无效：未指定应用程序文件名。";
    public const string ErrorPayloadMissing = "安装程序缺少内置的 VelralinClaw 安装包。";
    public const string StatusValidatingPath = "正在检查安装位置";
    public const string StatusInstalling = "正在安装 VelralinClaw";
    public const string DetailInstalling = "正在复制文件，请稍候...";
    public const string StatusVerifying = "正在验证安装结果";
    public const string ErrorCannotStartInstaller = "无法启动 VelralinClaw 安装包。";
    public const string ErrorExeNotFoundAfterInstall = "安装完成后未找到 VelralinClaw 主程序。";
    public const string ErrorInstalledDirectoryUnavailable = "无法确定 VelralinClaw 的安装目录。";
    public const string ErrorManagedRuntimeDirectoryUnavailable = "无法确定 Node.js 运行时的安装目录。";
    public const string StatusDeployingRuntime = "正在释放 Node.js 运行时";
    public const string ErrorBundledRuntimeNodeMissing = "内置的 Node.js 运行时缺少 node.exe。";
    public const string StatusMigratingRuntime = "正在迁移 Node.js 运行时";
    /// <summary>
    /// This is a version string kept beside the display text; as a const, its value is copied into
    /// each caller when that caller is compiled.
    /// </summary>
    public const string FallbackVersion = "1.0.0";
    public const string EstimatedSizeUnknown = "未知大小";
    /// <summary>
    /// The title and the primary button carry the same text.
    /// </summary>
    public const string ConfirmOverwriteTitle = "覆盖安装";
    public const string ConfirmOverwriteBody = "该位置已安装 VelralinClaw，继续安装将覆盖现有文件。是否继续？";
    public const string ConfirmOverwritePrimary = "覆盖安装";
    public const string ConfirmSecondary = "取消";
    public const string ConfirmQuitTitle = "退出安装";
    public const string ConfirmQuitBody = "安装尚未完成，确定要退出吗？";
    public const string ConfirmQuitPrimary = "退出";
    public const string BrowseFolderDialogTitle = "选择安装位置";
    public const string ResultTitleCancelled = "安装已取消";
    public const string ResultBodyCancelled = "安装过程已被中断，您可以重新尝试安装。";
    public const string ResultTitleFailed = "VelralinClaw 安装失败";
    public const string ResultBodyFailed = "安装过程中出现异常，请检查后重试。";
    public const string StatusPreparing = "正在准备安装";
    public const string DetailPreparingDefault = "正在准备安装环境...";

    /// <summary>
    /// Interpolates the code in decimal, so exit code 1 gives a message ending in ": 1", and a
    /// negative code keeps its minus sign.
    /// </summary>
    public static string FormatInstallerExitError(int exitCode)
    {
        return $"安装包执行失败，退出码: {exitCode}";
    }

    /// <summary>
    /// Inserts the entry name as is, so a null name leaves nothing after the colon.
    /// </summary>
    public static string FormatZipEntryOutOfBounds(string entryName)
    {
        return $"运行时压缩包中的条目超出目标目录: {entryName}";
    }
}
