/*
 * Persisted launcher state: the two languages, the default and last usernames, and the saved
 * accounts, a list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace Miroro.Launcher.Models;

public sealed class LauncherState
{
    public string LauncherLanguage { get; set; } = "fr";
    public string ClientLanguage { get; set; } = "";
    public string DefaultUsername { get; set; } = "";
    public string LastUsername { get; set; } = "";
    public List<SavedAccount> Accounts { get; set; } = new();
}
