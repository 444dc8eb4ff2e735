using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>What the components read of the active licence.</summary>
internal sealed partial class RegistrationManager
{
    internal LicenseData.LicenseType E() => ActiveLicenseType;

    internal List<OrganizationMachines> K() => AppHost();
}
