/*
 * Holds the executable name, empty by default, and an optional payload file name.
 */
namespace QuaneRex;

public sealed class InstallerPayloadManifest
{
    public string ExecutableName { get; set; } = string.Empty;

    public string? PayloadFileName { get; set; }
}
