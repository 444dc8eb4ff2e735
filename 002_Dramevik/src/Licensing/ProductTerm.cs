using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>
/// The term of this build and of its maintenance, as the user's licence sets them: the licence may
/// give the build an expiry date (or none), and the end of its own term ends the maintenance.
/// </summary>
internal sealed class ProductTerm
{
    private readonly LicenseData license;

    internal ProductTerm(LicenseData license) => this.license = license;

    internal DateTime IssuedAt => VersionInfo.VersionDate;

    internal bool HasExpiration() => license.HasAssemblyExpirationOverride && !license.AssemblyExpirationIsOverriddenToNeverExpire;

    internal DateTime Expiration => license.AssemblyExpirationOverrideDateUTC;

    internal bool MaintenanceDoesNotExpire => !license.HasLicenseExpiration;

    internal DateTime MaintenanceExpiration => license.LicenseExpirationUTC;

    /// <summary>Whether this build has expired: the components then refuse to run.</summary>
    internal bool b() => HasExpiration() && Expiration <= DateTime.UtcNow;

    /// <summary>Whether the maintenance has ended: the components warn.</summary>
    internal bool C() => !MaintenanceDoesNotExpire && MaintenanceExpiration <= DateTime.UtcNow;
}
