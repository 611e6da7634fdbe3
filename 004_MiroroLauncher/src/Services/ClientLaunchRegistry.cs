/*
 * Keeps an in-memory record of client launches, keyed both by launch id and by account name
 * (case-insensitive), so an account can have at most one registered launch. Registration and
 * removal run under one lock so that the two maps change together, while the lookups read the
 * concurrent dictionaries without taking it. Each new launch gets the smallest positive
 * ZaapInstanceId that no registered launch is using. Marking a launch exited or failed frees its
 * account and its instance number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miroro.Launcher.Models;
using System.Collections.Concurrent;

namespace Miroro.Launcher.Services;

public sealed class ClientLaunchRegistry
{
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Guid, AccountLaunchContext> _launches = new();
    private readonly ConcurrentDictionary<string, Guid> _accounts = new(StringComparer.OrdinalIgnoreCase);

    public bool IsAccountRunning(string username)
    {
        return _accounts.ContainsKey(username);
    }

    public bool TryRegister(AccountLaunchContext context)
    {
        lock (_gate)
        {
            // Refuses a second launch for an account that is already registered.
            if (!_accounts.TryAdd(context.Username, context.LaunchInstanceId))
                return false;

            // Picks the lowest free number starting at 1. For example, numbers in use {1, 2, 4}
            // give 3.
            var used = _launches.Values.Select(x => x.ZaapInstanceId).ToHashSet();
            context.ZaapInstanceId = 1;
            while (used.Contains(context.ZaapInstanceId)) context.ZaapInstanceId++;
            if (_launches.TryAdd(context.LaunchInstanceId, context))
                return true;
            // A duplicate launch id undoes the account reservation, so the account is not left
            // blocked.
            _accounts.TryRemove(context.Username, out _);
            return false;
        }
    }

    public void MarkExited(Guid id)
    {
        lock (_gate)
        {
            // Ids that are not registered are ignored. The status is only set on a context that
            // was still registered.
            if (_launches.TryRemove(id, out var context))
            {
                _accounts.TryRemove(context.Username, out _);
                context.Status = AccountLaunchStatus.Exited;
            }
        }
    }

    public void MarkFailed(Guid id)
    {
        lock (_gate)
        {
            if (_launches.TryRemove(id, out var context))
            {
                _accounts.TryRemove(context.Username, out _);
                context.Status = AccountLaunchStatus.Failed;
            }
        }
    }

    public IReadOnlyCollection<AccountLaunchContext> Snapshot()
    {
        return _launches.Values.ToArray();
    }

    public bool TryGet(Guid id, out AccountLaunchContext context)
    {
        if (_launches.TryGetValue(id, out var found))
        {
            context = found;
            return true;
        }

        context = null!;
        return false;
    }

    public bool TryGetByAccount(string username, out AccountLaunchContext context)
    {
        context = null!;
        // The two lookups are not atomic, so a launch removed between them makes this return
        // false.
        return _accounts.TryGetValue(username, out Guid id) && _launches.TryGetValue(id, out context!);
    }
}
