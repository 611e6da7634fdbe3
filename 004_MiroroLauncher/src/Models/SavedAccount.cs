/*
 * A stored account with its encrypted password, last login and launch flag. System.Text.Json skips
 * the JsonIgnore members, so IsDefault is not persisted and must be set again after loading.
 */
using System;
using System.Text.Json.Serialization;

namespace Miroro.Launcher.Models;

public sealed class SavedAccount
{
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public DateTime LastLoginUtc { get; set; }
    public bool IsLaunchEnabled { get; set; }

    [JsonIgnore]
    public bool IsDefault { get; set; }

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // A null Username gives an empty label, and the name is trimmed, so " bob " shows as
            // "bob (defaut)" when it is the default.
            var label = Username?.Trim() ?? string.Empty;
            return IsDefault ? $"{label} (defaut)" : label;
        }
    }

    [JsonIgnore]
    public bool IsLaunchSelected => IsDefault;

    [JsonIgnore]
    public bool IsNotLaunchSelected => !IsDefault;
}
