/*
 * Probes whether the configured API base URL answers, using a new HttpClient on each call with a
 * five-second timeout. The outcome is reported as a LauncherHealthStatus instead of an exception.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Shared;

namespace Miroro.Launcher.Services;

public sealed class LauncherHealthService
{
    private readonly LauncherConfig _config;

    public LauncherHealthService(LauncherConfig config)
    {
        _config = config;
    }

    public async Task<LauncherHealthStatus> CheckApiAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient(Ipv4Seulement.Gestionnaire(true))
            {
                BaseAddress = new Uri(_config.ApiBaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(5)
            };
            // Only the headers are awaited, and any status counts as reachable, so a 500 still
            // yields ApiAccessible true with "HTTP 500".
            using var response = await http.GetAsync("", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return new LauncherHealthStatus { ApiAccessible = true, Message = $"API reachable. HTTP {(int)response.StatusCode}" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            // A timeout or caller cancellation surfaces as TaskCanceledException and also ends
            // here.
            return new LauncherHealthStatus { ApiAccessible = false, Message = "api_unreachable" };
        }
    }
}
