using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>
/// What the dialogs read of a licence: its data, whom it was issued to, its scope and its term.
/// </summary>
internal sealed partial class LicenseEntry
{
    internal enum LicenseScope
    {
        User,
        Organization
    }

    /// <summary>The end of a licence's term.</summary>
    internal sealed class LicenseTerm
    {
        private readonly LicenseData data;

        internal LicenseTerm(LicenseData data) => this.data = data;

        internal bool HasEndDate() => data.HasLicenseExpiration;

        internal bool IsPerpetual() => data.HasAssemblyExpirationOverride && data.AssemblyExpirationIsOverriddenToNeverExpire;

        internal DateTime EndDate() => data.LicenseExpirationUTC;
    }

    /// <summary>How the licence is served to this client. The licence data carries no web or floating mark,
    /// so every licence it holds is a licence for this machine.</summary>
    internal readonly record struct ClientLicenseKind(bool IsWebLicense, bool IsFloatingLicense);

    internal LicenseData License => data;

    internal ClientLicenseKind ClientLicense => new(false, false);

    internal LicenseData? User() => valid ? data : null;

    internal LicenseScope Scope() => string.IsNullOrEmpty(data.OrganizationID) ? LicenseScope.User : LicenseScope.Organization;

    internal bool HasOwnTerm() => valid && data.HasLicenseExpiration;

    internal LicenseTerm Term() => new(Data());

    internal static string LicenseTypeToText(LicenseData.LicenseType type) => type.ToString();
}
