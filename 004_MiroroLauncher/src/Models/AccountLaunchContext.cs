/*
 * Holds the record of one account launch. The id and creation time are fixed when the object is
 * built, while the launch details, process data, ownership flag and status can only be set from
 * inside the assembly.
 */
using System;

namespace Miroro.Launcher.Models;

public sealed class AccountLaunchContext
{
    public Guid LaunchInstanceId { get; } = Guid.NewGuid();

    public string Username { get; init; } = "";

    public DateTime CreatedUtc { get; } = DateTime.UtcNow;

    public int ZaapInstanceId { get; internal set; }

    public DateTime LaunchTimestampUtc { get; internal set; }

    public string ExecutablePath { get; internal set; } = "";

    public int? ProcessId { get; internal set; }

    public DateTime? ProcessStartTimeUtc { get; internal set; }

    public bool IsMiroroOwned { get; internal set; }

    public AccountLaunchStatus Status { get; internal set; }

    internal System.Diagnostics.Process? Process { get; set; }
}
