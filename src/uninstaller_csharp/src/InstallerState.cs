using System.Runtime.CompilerServices;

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
