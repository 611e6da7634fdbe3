/*
 * LocalClientConfigResponder is tested on a loopback port. It must serve the document from
 * ClientConnectionConfigService.BuildDocument at /config as JSON and report PortHeld when another
 * listener owns the port. It must also report AlreadyServed when a responder on that port already
 * answers with the same document.
 */
using System.Net;
using System.Net.Sockets;
using Miroro.Launcher.Services;
using Xunit;

namespace Miroro.Tests.Launcher;

public class PlayClientConfigResponderTests
{
    /// <summary>
    /// Built once; each responder's document delegate returns it.
    /// </summary>
    private static readonly string Document = ClientConnectionConfigService.BuildDocument("Miroro", "127.0.0.1", 26117);

    /// <summary>
    /// Binds port 0 so the OS picks a free port, reads the number back, and releases it for the
    /// responder to take.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task ServesTheClientConfigDocument()
    {
        var port = FreePort();
        var responder = new LocalClientConfigResponder(() => Document, null, port);
        try
        {
            Assert.Equal(ClientConfigResponderResult.Started, responder.Start());
            using var http = new HttpClient();
            using var response = await http.GetAsync($"http://127.0.0.1:{port}/config");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(Document, await response.Content.ReadAsStringAsync());
        }
        finally
        {
            // Stopped in finally so the port is freed even when an assert fails.
            responder.Stop();
        }
    }

    [Fact]
    public void ReportsAPortHeldByAnotherProgram()
    {
        // A plain TCP listener holds the port without serving the config, so Start must report
        // PortHeld and leave the responder not running.
        var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        try
        {
            var port = ((IPEndPoint)holder.LocalEndpoint).Port;
            var responder = new LocalClientConfigResponder(() => Document, null, port);
            Assert.Equal(ClientConfigResponderResult.PortHeld, responder.Start());
            Assert.False(responder.IsRunning);
        }
        finally
        {
            holder.Stop();
        }
    }

    [Fact]
    public void AcceptsAPortAlreadyServingTheSameConfig()
    {
        var port = FreePort();
        var first = new LocalClientConfigResponder(() => Document, null, port);
        try
        {
            Assert.Equal(ClientConfigResponderResult.Started, first.Start());
            var second = new LocalClientConfigResponder(() => Document, null, port);
            // The second start finds the first responder's identical document on the port, which
            // is reported as AlreadyServed rather than a failure; only the first is stopped.
            Assert.Equal(ClientConfigResponderResult.AlreadyServed, second.Start());
        }
        finally
        {
            first.Stop();
        }
    }
}
