/*
 * Points HttpsLicenseService at a local port with no listener. Activation, validation and
 * deactivation must each report the failure as a returned value instead of throwing.
 */
using System.Net;
using System.Net.Sockets;
using WellaRio.License;
using Xunit;

namespace WellaRio.Tests.License;

/// <summary>HttpsLicenseService against a port on 127.0.0.1 that nothing listens on.</summary>
public sealed class LicenseServerTests
{
    private static int FreePort()
    {
        // Port 0 makes the system choose a free port, and the listener is stopped at once so that
        // nothing answers there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task UnreachableServerIsAFailedResult()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var service = new HttpsLicenseService(http, $"http://127.0.0.1:{FreePort()}/");

        Assert.False((await service.ActivateAsync("CODE-1", "AAAA")).Success);
        Assert.Equal(OnlineCheck.Unreachable, await service.ValidateAsync("CODE-1", "AAAA"));
        Assert.False(await service.DeactivateAsync("CODE-1", "AAAA"));
    }
}
