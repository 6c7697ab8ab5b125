using System.Net;
using System.Net.Sockets;
using MelteRio.GeoSite.Licensing;
using MelteRio.GeoSite.Models;
using Xunit;

namespace MelteRio.Tests;

// The licence client is pointed at the licence service stand-in by its setting; the check stays in force.
public class LicensingTests
{
    [Fact]
    public async Task ClientAgainstTheStandInEndsRefusedAndGatedRequestsStayBlocked()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var service = LicenseServiceStandIn.Start(port, Path.Combine(dir, "license-service.json"));
        Environment.SetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_CONFIG", Path.Combine(dir, "license-service.json"));
        Environment.SetEnvironmentVariable("MELTERIO_GEOSITE_LICENSE_STATE", Path.Combine(dir, "state"));
        var client = NativeLicenseClient.Shared;

        Assert.True(client.Configured);
        await client.RefreshServiceTimeProfileAsync();
        Assert.False(await client.RenewAsync(true));
        // Signing in needs the device key (Windows CNG); where it exists the stand-in refuses the account.
        await Assert.ThrowsAnyAsync<Exception>(() => client.SignInAccountAsync("user@example.com", "secret"));

        Assert.Null(client.Account);
        Assert.Equal("NOT_ACTIVATED", LicenseConnection.Snapshot.State);
        Assert.False(LicenseAccessPolicy.Allows(GeoSiteRequestType.CreatePropertyLine));
        Assert.True(LicenseAccessPolicy.Allows(GeoSiteRequestType.SelectReferencePoint));
    }
}
