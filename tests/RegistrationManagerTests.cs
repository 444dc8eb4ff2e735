using Dramevik.Cloud.DataTypes;
using Licensing;
using Xunit;

namespace Security.Tests;

public class RegistrationManagerTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("security-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void FirstLicenceIsAppliedLaterOnesWaitAndForgedOnesAreRefused()
    {
        var key = LicenseSigner.GenerateKeyPair();
        var host = new AppHost(folder, key.PublicKey_PEM);
        AppHost.SetCurrent(host);
        var registration = host.AppState();
        string uuid = host.Logger().Values().RegistrationUUID;
        SignedLicenseSet Issue(LicenseData data, LicenseKey signer) => new() { UserLicense = LicenseSigner.Sign(data, signer).License };

        Assert.False(registration.ApplySignedLicenses(Issue(new LicenseData { RegistrationUUID = uuid, Type = LicenseData.LicenseType.Commercial }, LicenseSigner.GenerateKeyPair())));
        Assert.False(registration.CurrentLicenseSet.HasLicenses);

        Assert.True(registration.ApplySignedLicenses(Issue(new LicenseData
        {
            RegistrationUUID = uuid,
            Type = LicenseData.LicenseType.NonCommercial,
            HasAssemblyExpirationOverride = true,
            AssemblyExpirationOverrideDateUTC = DateTime.UtcNow.AddDays(-1),
            FeatureFlags = System.Collections.Immutable.ImmutableDictionary<string, string>.Empty.Add("beta", "true"),
        }, key)));
        Assert.Equal(LicenseData.LicenseType.NonCommercial, registration.E());
        Assert.True(host.Telemetry().b());
        Assert.False(host.Workspace().B("beta"));
        host.Logger().SettingsData().EnableFeatureFlags = true;
        Assert.True(host.Workspace().B("beta"));

        Assert.True(registration.ApplySignedLicenses(Issue(new LicenseData { RegistrationUUID = uuid, Type = LicenseData.LicenseType.Commercial }, key)));
        Assert.Equal(LicenseData.LicenseType.NonCommercial, registration.E());
        Assert.True(registration.HasPendingLicenses());
        Assert.Equal(LicenseData.LicenseType.Commercial, registration.PendingLicenseType);
    }
}
