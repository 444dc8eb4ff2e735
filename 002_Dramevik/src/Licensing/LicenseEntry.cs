using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>
/// One signed licence of a <see cref="LicenseSet"/>, read and checked against the registration it was issued to.
/// </summary>
internal sealed partial class LicenseEntry
{
    internal static readonly LicenseEntry Empty = new(LicenseData.Empty, false);

    private readonly LicenseData data;
    private readonly bool valid;

    private LicenseEntry(LicenseData data, bool valid)
    {
        this.data = data;
        this.valid = valid;
    }

    /// <summary>
    /// Reads the licence; it is valid only when its signature verifies with the product's public key,
    /// it was issued to <paramref name="registrationUUID"/> and it has not expired.
    /// </summary>
    internal static LicenseEntry Create(SignedLicense license, string registrationUUID)
    {
        if (license == null || string.IsNullOrEmpty(license.Data_Base64))
            return Empty;

        try
        {
            var data = LicenseSigner.ReadLicenseData(license) ?? LicenseData.Empty;
            var publicKey = AppHost.Current()?.LicensePublicKey();
            bool valid = !string.IsNullOrWhiteSpace(publicKey)
                && LicenseSigner.Verify(license, publicKey)
                && data.RegistrationUUID == registrationUUID
                && (!data.HasLicenseExpiration || data.LicenseExpirationUTC > DateTime.UtcNow);
            return new LicenseEntry(data, valid);
        }
        catch (Exception ex)
        {
            LogWriter.LogException(ex, nameof(LicenseEntry), string.Empty);
            return Empty;
        }
    }

    internal bool IsValid() => valid;

    internal LicenseData Data() => valid ? data : LicenseData.Empty;

    internal LicenseData.LicenseType LicenseType() => valid ? data.Type : LicenseData.LicenseType.None;
}
