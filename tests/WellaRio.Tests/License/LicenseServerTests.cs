using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WellaRio.License;
using Xunit;

namespace WellaRio.Tests.License;

/// <summary>HttpsLicenseService against stubs/license_server.py, started here on 127.0.0.1.</summary>
public sealed class LicenseServerTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string StandIn()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var script = Path.Combine(dir.FullName, "stubs", "license_server.py");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("stubs/license_server.py not found above " + AppContext.BaseDirectory);
    }

    [Fact]
    public async Task StandInRefusesActivationValidationAndDeactivation()
    {
        var port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{StandIn()}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        try
        {
            // The stand-in prints its first line once it listens.
            await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            server.BeginErrorReadLine();

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var service = new HttpsLicenseService(http, $"http://127.0.0.1:{port}/");
            Assert.True(service.IsConfigured);

            var result = await service.ActivateAsync("CODE-1", "AAAA-BBBB-CCCC-DDDD");
            Assert.False(result.Success);
            Assert.Null(result.LicenseKey);
            Assert.Contains("refuses", result.Message);
            Assert.Equal(OnlineCheck.Invalid, await service.ValidateAsync("CODE-1", "AAAA-BBBB-CCCC-DDDD"));
            Assert.False(await service.DeactivateAsync("CODE-1", "AAAA-BBBB-CCCC-DDDD"));
        }
        finally
        {
            server.Kill(true);
            server.WaitForExit(5000);
        }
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
