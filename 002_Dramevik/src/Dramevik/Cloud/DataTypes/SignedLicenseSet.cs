/*
 * Groups the signed user license with zero or more organization licenses, as returned in
 * UserRegistration_Output.Licenses, defaulting to shared empty instances.
 */
namespace Dramevik.Cloud.DataTypes
{
    internal class SignedLicenseSet 
    {
        internal static SignedLicenseSet Empty = new SignedLicenseSet();
        public SignedLicense UserLicense { get; init; } = SignedLicense.Empty;
        public System.Collections.Immutable.ImmutableList<SignedLicense> OrganizationLicenses
        {
            get; init;
        } = System.Collections.Immutable.ImmutableList<SignedLicense>.Empty;
    }

}
