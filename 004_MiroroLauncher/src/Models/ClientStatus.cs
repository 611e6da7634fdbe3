/*
 * Plain data holder for the local client installation: install and directory flags, paths, a
 * version, and a state and message string.
 */
namespace Miroro.Launcher.Models;

public sealed class ClientStatus
{
    public bool IsInstalled { get; set; }
    public bool DirectoryExists { get; set; }
    public string ExecutablePath { get; set; } = "";
    public string ClientDirectory { get; set; } = "";
    public string Version { get; set; } = "";
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
}
