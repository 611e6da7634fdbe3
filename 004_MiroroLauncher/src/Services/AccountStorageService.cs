/*
 * Stores the launcher's saved accounts as one JSON file in the install root's config folder. Each
 * change is made to a LauncherState the caller passes in, and the state is then written back. Load
 * upgrades stored passwords that lack the current cipher prefix and makes sure some account is
 * launch-enabled, saving only if it changed anything. The mutating methods match usernames trimmed
 * and case-insensitively and end with Save; MarkUsed alone leaves saving to its caller. A read
 * failure blocks every Save, and JSON that cannot be parsed is copied aside before an empty state
 * is returned.
 */
using Miroro.Launcher.Models;
using System.Text.Json;
using System;
using System.IO;
using System.Linq;

namespace Miroro.Launcher.Services;

public sealed class AccountStorageService
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Values that start with this prefix are already in the current format, so Load skips them
    /// without trying to decrypt them.
    /// </summary>
    private const string CurrentCipherPrefix = "dpapi-v2:";
    private readonly string _folder;
    private readonly string _file;
    private readonly string _logFile;
    // Set while the file on disk could not be read, so Save does not write an empty state over it.
    private bool _unreadFile;

    public AccountStorageService(LauncherConfig config)
    {
        _folder = Path.Combine(config.Paths.InstallRoot, "config");
        _file = Path.Combine(_folder, config.StateFileName("accounts"));
        _logFile = Path.Combine(config.Paths.LogsPath, "launcher.log");
    }

    public LauncherState Load()
    {
        if (!File.Exists(_file))
        {
            return new LauncherState();
        }

        string json;
        try
        {
            json = File.ReadAllText(_file);
            // A successful read clears the flag, so saves are allowed again after an earlier read
            // failure.
            _unreadFile = false;
        }
        catch (Exception ex)
        {
            // A read failure is logged and the file is left as it is: unlike a JSON error, it is not
            // quarantined, and no save replaces it until a later load reads it.
            LogFiles.Append(_logFile, $"ACCOUNTS read failed errorType={ex.GetType().Name}");
            _unreadFile = true;
            return new LauncherState();
        }

        LauncherState? state;
        try
        {
            // A file that holds only the JSON literal null deserializes to null and is treated
            // like a missing file.
            state = JsonSerializer.Deserialize<LauncherState>(json, ReadOptions) ?? new LauncherState();
        }
        catch (JsonException ex)
        {
            QuarantineCorruptFile(ex);
            return new LauncherState();
        }

        var changed = false;
        foreach (var account in state.Accounts)
        {
            var stored = account.EncryptedPassword;
            // An account is re-encrypted only when it has a stored value without the current
            // prefix that decrypts and is reported as needing an upgrade. Empty values, current
            // values and values that fail to decrypt are left as they are.
            if (string.IsNullOrWhiteSpace(stored) ||
                stored.StartsWith(CurrentCipherPrefix, StringComparison.Ordinal) ||
                !PasswordProtector.TryUnprotect(stored, out var password, out var needsUpgrade) ||
                !needsUpgrade)
            {
                continue;
            }

            account.EncryptedPassword = PasswordProtector.Protect(password);
            changed = true;
        }

        if (state.Accounts.Count > 0)
        {
            var hasEnabled = state.Accounts.Any(x => x.IsLaunchEnabled);
            // If no account is launch-enabled, the one matching LastUsername is enabled, or else
            // the one matching DefaultUsername. If neither name matches, no account is enabled and
            // nothing is saved for this step.
            if (!hasEnabled)
            {
                var candidate = state.Accounts.FirstOrDefault(x => x.Username.Equals(state.LastUsername, StringComparison.OrdinalIgnoreCase))
                                ?? state.Accounts.FirstOrDefault(x => x.Username.Equals(state.DefaultUsername, StringComparison.OrdinalIgnoreCase));
                if (candidate is not null)
                {
                    candidate.IsLaunchEnabled = true;
                    changed = true;
                }
            }
        }

        // Saving only on change means a plain load never rewrites the file.
        if (changed)
        {
            Save(state);
        }

        return state;
    }

    public void Save(LauncherState state)
    {
        if (_unreadFile)
        {
            LogFiles.Append(_logFile, "ACCOUNTS save skipped: the accounts file could not be read");
            return;
        }
        try
        {
            Directory.CreateDirectory(_folder);
            var json = JsonSerializer.Serialize(state, WriteOptions);
            AtomicFile.WriteAllText(_file, json);
        }
        catch (Exception ex)
        {
            LogFiles.Append(_logFile, $"ACCOUNTS save failed errorType={ex.GetType().Name}");
        }
    }

    public void Upsert(LauncherState state, string username, string password, bool rememberPassword, bool updateLastUsed = false)
    {
        username = username.Trim();
        var account = state.Accounts.FirstOrDefault(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            account = new SavedAccount
            {
                Username = username,
                IsLaunchEnabled = state.Accounts.Count == 0
            };

            state.Accounts.Add(account);
        }

        // The stored password of an existing account is always replaced: it is encrypted again
        // when remembered and cleared otherwise.
        if (rememberPassword)
        {
            account.EncryptedPassword = PasswordProtector.Protect(password);
        }
        else
        {
            account.EncryptedPassword = "";
        }

        if (updateLastUsed)
        {
            MarkUsed(state, username);
        }

        Save(state);
    }

    /// <summary>
    /// Returns false only when the new name is blank after trimming. Any other input ends in one of
    /// three paths: adding a new account, merging into another account, or renaming in place.
    /// </summary>
    public bool RenameOrUpdate(LauncherState state, string oldUsername, string newUsername, string password, bool rememberPassword)
    {
        oldUsername = oldUsername.Trim();
        newUsername = newUsername.Trim();
        if (string.IsNullOrWhiteSpace(newUsername))
        {
            return false;
        }

        var oldAccount = state.Accounts.FirstOrDefault(x => x.Username.Equals(oldUsername, StringComparison.OrdinalIgnoreCase));
        var existingByNewName = state.Accounts.FirstOrDefault(x => x.Username.Equals(newUsername, StringComparison.OrdinalIgnoreCase));
        if (oldAccount is null)
        {
            // With no account under the old name, this acts as an add or update under the new
            // name, and true is still returned.
            Upsert(state, newUsername, password, rememberPassword);
            return true;
        }

        // The new name already belongs to a different account. That account takes the password and
        // the later of the two login times, the old entry is removed, and any last or default
        // pointer to the old name is moved to it.
        if (existingByNewName is not null && !ReferenceEquals(oldAccount, existingByNewName))
        {
            if (rememberPassword)
            {
                existingByNewName.EncryptedPassword = PasswordProtector.Protect(password);
            }
            else
            {
                existingByNewName.EncryptedPassword = "";
            }

            if (oldAccount.LastLoginUtc > existingByNewName.LastLoginUtc)
            {
                existingByNewName.LastLoginUtc = oldAccount.LastLoginUtc;
            }

            state.Accounts.Remove(oldAccount);

            if (state.LastUsername.Equals(oldUsername, StringComparison.OrdinalIgnoreCase))
            {
                state.LastUsername = existingByNewName.Username;
            }

            if (state.DefaultUsername.Equals(oldUsername, StringComparison.OrdinalIgnoreCase))
            {
                state.DefaultUsername = existingByNewName.Username;
            }

            Save(state);
            return true;
        }

        // A case-only rename such as "bob" to "Bob" finds the same account under both names and
        // reaches this path, so the stored spelling changes.
        oldAccount.Username = newUsername;

        if (rememberPassword)
        {
            oldAccount.EncryptedPassword = PasswordProtector.Protect(password);
        }
        else
        {
            oldAccount.EncryptedPassword = "";
        }

        if (state.LastUsername.Equals(oldUsername, StringComparison.OrdinalIgnoreCase))
        {
            state.LastUsername = newUsername;
        }

        if (state.DefaultUsername.Equals(oldUsername, StringComparison.OrdinalIgnoreCase))
        {
            state.DefaultUsername = newUsername;
        }

        Save(state);
        return true;
    }

    public void Remove(LauncherState state, string username)
    {
        username = username.Trim();
        // Every account whose name matches case-insensitively is removed, not only the first.
        _ = state.Accounts.RemoveAll(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

        if (state.LastUsername.Equals(username, StringComparison.OrdinalIgnoreCase))
        {
            // The fallback is chosen after the removal, so it never returns the removed name. It
            // is the empty string once the list is empty.
            state.LastUsername = PickFallbackUsername(state);
        }

        if (state.DefaultUsername.Equals(username, StringComparison.OrdinalIgnoreCase))
        {
            state.DefaultUsername = PickFallbackUsername(state);
        }

        Save(state);
    }

    public void SetDefault(LauncherState state, string username)
    {
        SetCurrentAccount(state, username);
    }

    /// <summary>
    /// Changes the state in memory only. Upsert follows it with its own Save.
    /// </summary>
    public void MarkUsed(LauncherState state, string username)
    {
        username = username.Trim();
        var account = state.Accounts.FirstOrDefault(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            return;
        }

        account.LastLoginUtc = DateTime.UtcNow;
        state.LastUsername = account.Username;
        state.DefaultUsername = account.Username;
    }

    /// <summary>
    /// Does the same as MarkUsed and then saves. SetDefault forwards here, so setting the default
    /// also updates the last-login time.
    /// </summary>
    public void SetCurrentAccount(LauncherState state, string username)
    {
        username = username.Trim();
        var account = state.Accounts.FirstOrDefault(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            return;
        }

        account.LastLoginUtc = DateTime.UtcNow;
        state.LastUsername = account.Username;
        state.DefaultUsername = account.Username;
        Save(state);
    }

    public void ForgetPassword(LauncherState state, string username)
    {
        var account = state.Accounts.FirstOrDefault(x => x.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            return;
        }

        account.EncryptedPassword = "";
        Save(state);
    }

    public void ForgetAllPasswords(LauncherState state)
    {
        foreach (var account in state.Accounts)
        {
            account.EncryptedPassword = "";
        }

        Save(state);
    }

    private static string PickFallbackUsername(LauncherState state)
    {
        // OrderByDescending is a stable sort, so accounts with equal login times resolve to the
        // earliest one in list order.
        return state.Accounts
            .OrderByDescending(x => x.LastLoginUtc)
            .FirstOrDefault()?.Username ?? "";
    }

    public string GetPassword(SavedAccount account)
    {
        return PasswordProtector.Unprotect(account.EncryptedPassword);
    }

    private void QuarantineCorruptFile(Exception error)
    {
        try
        {
            // The file is copied, not moved, and the name uses local time to the second, so two
            // quarantines within the same second write to the same copy.
            var archived = _file + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(_file, archived, overwrite: true);
            LogFiles.Append(_logFile, $"ACCOUNTS corrupt file quarantined to {archived} errorType={error.GetType().Name}");
        }
        catch
        {
        }
    }
}
