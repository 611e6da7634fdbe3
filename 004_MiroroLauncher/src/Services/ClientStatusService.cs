/*
 * Builds a ClientStatus snapshot from the executable path that GameLauncher resolves, checking on
 * disk whether that file and its folder exist.
 */
using Miroro.Launcher.Models;
using System.Diagnostics;
using System;
using System.IO;

namespace Miroro.Launcher.Services;

public sealed class ClientStatusService
{
    private readonly GameLauncher _gameLauncher;

    public ClientStatusService(GameLauncher gameLauncher)
    {
        _gameLauncher = gameLauncher;
    }

    public ClientStatus GetStatus()
    {
        string executablePath = _gameLauncher.ResolveExecutablePath();
        // When the path has no directory part, the launcher's own base directory is checked
        // instead.
        string clientDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
        bool directoryExists = Directory.Exists(clientDirectory);
        bool installed = File.Exists(executablePath);

        // The version is read only when the executable exists. The state falls through installed,
        // then missing_executable if only the folder exists, then missing_directory.
        return new ClientStatus
        {
            IsInstalled = installed,
            DirectoryExists = directoryExists,
            ExecutablePath = executablePath,
            ClientDirectory = clientDirectory,
            Version = installed ? FileVersionInfo.GetVersionInfo(executablePath).FileVersion ?? "" : "",
            State = installed ? "installed" : directoryExists ? "missing_executable" : "missing_directory",
            Message = installed ? "Client installed." : directoryExists ? "Client executable is missing." : "Client directory is missing."
        };
    }
}
