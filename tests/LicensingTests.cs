/*
 * Checks licence signing and how a host applies signed licences, each test using fresh key pairs
 * and a temp folder that Dispose deletes with its contents. A host is built over that folder with
 * a public key in PEM form and made current before its state is queried. Licences signed by a
 * second, unrelated key pair act as forged ones. The cases cover signature checks, filtering a
 * licence set by registration, signer and expiry, AES round trips, the order in which licences
 * take effect, and a forged user licence beside a valid organisation licence.
 */
using Dramevik.Cloud.DataTypes;
using Licensing;
using Xunit;

namespace Security.Tests;

public class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so every test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("security-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SignedLicenseVerifiesAndTamperedOneDoesNot()
    {
        var key = LicenseSigner.GenerateKeyPair();
        var (license, valid, _) = LicenseSigner.Sign(new LicenseData { RegistrationUUID = "r1" }, key);

        Assert.True(valid);
        Assert.Equal("r1", LicenseSigner.ReadLicenseData(license).RegistrationUUID);

        var other = LicenseSigner.Sign(new LicenseData { RegistrationUUID = "r2" }, key).License;
        // Pairs the data of one licence with the signature of another made by the same key, so
        // only the match between data and signature can fail.
        var forged = new SignedLicense { Data_Base64 = other.Data_Base64, Signature_Base64 = license.Signature_Base64 };
        Assert.False(LicenseSigner.Verify(forged, key.PublicKey_PEM));
    }

    [Fact]
    public void LicenseSetKeepsOnlyLicencesIssuedToThisRegistrationAndSignedByTheProductKey()
    {
        var key = LicenseSigner.GenerateKeyPair();
        var host = new AppHost(folder, key.PublicKey_PEM);
        AppHost.SetCurrent(host);
        // The registration id is read from the host, so the licences below are issued to this
        // installation.
        string registration = host.Logger().Values().RegistrationUUID;

        SignedLicense Issue(LicenseData data, LicenseKey signer) => LicenseSigner.Sign(data, signer).License;
        var commercial = new LicenseData { RegistrationUUID = registration, Type = LicenseData.LicenseType.Commercial, OrganizationID = "org" };

        // Of the three organisation licences, only the first should survive: the second is signed
        // by another key pair and the third is issued to another registration.
        var set = LicenseSet.Create(new SignedLicenseSet
        {
            UserLicense = Issue(new LicenseData { RegistrationUUID = registration, Type = LicenseData.LicenseType.NonCommercial }, key),
            OrganizationLicenses = [Issue(commercial, key), Issue(commercial, LicenseSigner.GenerateKeyPair()), Issue(new LicenseData { RegistrationUUID = "someone else", Type = LicenseData.LicenseType.Commercial }, key)],
        }, registration);

        Assert.True(set.HasLicenses);
        Assert.Single(set.OrganizationLicenses);
        Assert.Equal(LicenseData.LicenseType.Commercial, set.GetLicenseType("org"));

        // The only licence expired a day ago, so the set is expected to hold no licences and to
        // report type None.
        var expired = LicenseSet.Create(new SignedLicenseSet
        {
            UserLicense = Issue(new LicenseData { RegistrationUUID = registration, HasLicenseExpiration = true, LicenseExpirationUTC = DateTime.UtcNow.AddDays(-1) }, key),
        }, registration);
        Assert.False(expired.HasLicenses);
        Assert.Equal(LicenseData.LicenseType.None, expired.GetLicenseType(string.Empty));
    }

    [Fact]
    public void AesRoundTripsAndRejectsShortKeys()
    {
        string key = AesCrypto.GenerateKeyBase64();
        Assert.Equal("payload", AesCrypto.Decrypt(AesCrypto.Encrypt("payload", key), key));
        // Rejection is by key length: a 16-byte key throws ArgumentException.
        Assert.Throws<ArgumentException>(() => AesCrypto.Encrypt("payload", new byte[16]));
    }

    [Fact]
    public void FirstLicenceIsAppliedLaterOnesWaitAndForgedOnesAreRefused()
    {
        var key = LicenseSigner.GenerateKeyPair();
        var host = new AppHost(folder, key.PublicKey_PEM);
        AppHost.SetCurrent(host);
        var registration = host.AppState();
        string uuid = host.Logger().Values().RegistrationUUID;
        SignedLicenseSet Issue(LicenseData data, LicenseKey signer) => new() { UserLicense = LicenseSigner.Sign(data, signer).License };

        // A licence signed by another key pair is refused and leaves the current set empty.
        Assert.False(registration.ApplySignedLicenses(Issue(new LicenseData { RegistrationUUID = uuid, Type = LicenseData.LicenseType.Commercial }, LicenseSigner.GenerateKeyPair())));
        Assert.False(registration.CurrentLicenseSet.HasLicenses);

        // The first valid licence carries an assembly expiry already in the past and a "beta"
        // feature flag.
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
        // The same query is made before and after EnableFeatureFlags is switched on, so the change
        // in its result comes from that setting alone.
        host.Logger().SettingsData().EnableFeatureFlags = true;
        Assert.True(host.Workspace().B("beta"));

        // A second valid licence is accepted but not applied: the current type stays NonCommercial
        // while Commercial waits as the pending type.
        Assert.True(registration.ApplySignedLicenses(Issue(new LicenseData { RegistrationUUID = uuid, Type = LicenseData.LicenseType.Commercial }, key)));
        Assert.Equal(LicenseData.LicenseType.NonCommercial, registration.E());
        Assert.True(registration.HasPendingLicenses());
        Assert.Equal(LicenseData.LicenseType.Commercial, registration.PendingLicenseType);
    }

    [Fact]
    public void ForgedUserLicenceBesideAValidOrganisationLicenceGivesNoInternalAccessAndNoTerm()
    {
        var key = LicenseSigner.GenerateKeyPair();
        var host = new AppHost(folder, key.PublicKey_PEM);
        AppHost.SetCurrent(host);
        var registration = host.AppState();
        string uuid = host.Logger().Values().RegistrationUUID;

        // The set is accepted while its user licence, signed by another key pair, claims internal
        // status, a past assembly expiry and a 30-day term. The assertions that follow require
        // that none of these claims takes effect.
        Assert.True(registration.ApplySignedLicenses(new SignedLicenseSet
        {
            UserLicense = LicenseSigner.Sign(new LicenseData
            {
                RegistrationUUID = uuid,
                IsUserInternalToGALBEVIK = true,
                HasAssemblyExpirationOverride = true,
                AssemblyExpirationOverrideDateUTC = DateTime.UtcNow.AddDays(-1),
                HasLicenseExpiration = true,
                LicenseExpirationUTC = DateTime.UtcNow.AddDays(30),
            }, LicenseSigner.GenerateKeyPair()).License,
            OrganizationLicenses = [LicenseSigner.Sign(new LicenseData { RegistrationUUID = uuid, Type = LicenseData.LicenseType.Commercial, OrganizationID = "org" }, key).License],
        }));

        Assert.False(registration.CurrentLicenseSet.UserLicense.IsValid());
        Assert.False(registration.CurrentLicenseSet.UserLicense.Term().HasEndDate());
        Assert.False(registration.HasInternalUserAccess());
        Assert.False(host.Telemetry().HasExpiration());
        Assert.False(host.Telemetry().b());
    }
}
