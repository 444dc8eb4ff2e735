/*
 * Runs the plugin's load hook without any licence, then registers against a local stub licence
 * server that refuses. Parallel test runs are switched off for the whole assembly, because these
 * tests replace the process-wide current host and bind a fixed port.
 */
using System.Text.Json;
using Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

public class LoadHookTests
{
    [Fact]
    public void PluginLoadsThroughItsHookAndHoldsNoLicenceWithoutOne()
    {
        bool portalClosed = false;
        // Run(1, ...) must return 0 and invoke the given action, which sets portalClosed.
        Assert.Equal(0, Program.Run(1, () => { global::A.M.A(null); portalClosed = true; }));

        Assert.True(portalClosed);

        Assert.Equal(Dramevik.Cloud.DataTypes.LicenseData.LicenseType.None, global::A.AppContext.A().f().E());
    }

    [Fact]
    public async Task RegistrationIsRefusedByTheLicenceServer()
    {
        // Port 18081 is fixed, settings.json points the host at the stub's address, and exactly
        // one request is expected.
        using var server = new Stubs.LicenceServer(18081);
        string folder = Directory.CreateTempSubdirectory("security-tests").FullName;
        File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(new { ServerAddress = server.Address, UserEmail = "user@example.com" }));
        var host = new AppHost(folder, string.Empty);
        AppHost.SetCurrent(host);

        var result = await host.AppState().RegisterUserAsync(string.Empty, false);

        Assert.False(result.Succeeded);
        Assert.Equal(1, server.Requests);
        Assert.False(host.AppState().CurrentLicenseSet.HasLicenses);
        Directory.Delete(folder, true);
    }
}
