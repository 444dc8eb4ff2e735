/*
 * Defines the license payload that LicenseSigner.Sign serializes to UTF-8 JSON, base64-encodes and
 * signs, and that ReadLicenseData restores from a SignedLicense. All properties are init-only, so
 * a license is built once, by an object initializer or the deserializer, and then only read.
 * OrganizationMachines describes one machine of an organization and converts lists of them to and
 * from JSON.
 */
using System;
using System.Text.Json;
using App.Text;

namespace Dramevik.Cloud.DataTypes
{
    internal class LicenseData 
    {
        /// <summary>
        /// IsSet is false here, while any other construction, including deserializing JSON that
        /// omits IsSet, keeps the true default.
        /// </summary>
        internal static LicenseData Empty = new LicenseData { IsSet = false };

        public bool IsUserInternalToGALBEVIK { get; init; }
        public bool HasLicenseExpiration { get; init; }
        public bool HasAssemblyExpirationOverride { get; init; }
        public bool AssemblyExpirationIsOverriddenToNeverExpire { get; init; }
        public PrivacySetting DataPrivacy { get; init; }
        public bool AnonymizeUsageData { get; init; }
        public string RegistrationUUID { get; init; } = StringTable.GetText1();
        public bool IsSet { get; init; } = true;
        public string UserName { get; init; } = StringTable.GetText1();
        public string UserEmail { get; init; } = StringTable.GetText1();
        public string UserOrganization { get; init; } = StringTable.GetText1();
        public string OrganizationID { get; init; } = StringTable.GetText1();
        public System.Collections.Immutable.ImmutableList<OrganizationMachines> Machines
        {
            get; init;
        } = System.Collections.Immutable.ImmutableList<OrganizationMachines>.Empty;
        public LicenseType Type { get; init; } = LicenseType.None;
        /// <summary>
        /// Defaults to the clock at construction, so a license deserialized without this field
        /// takes the time it was read.
        /// </summary>
        public DateTime LicenseExpirationUTC { get; init; } = DateTime.UtcNow;
        public DateTime AssemblyExpirationOverrideDateUTC { get; init; } = DateTime.UtcNow;
        public System.Collections.Immutable.ImmutableDictionary<string, string> FeatureFlags
        {
            get; init;
        } = System.Collections.Immutable.ImmutableDictionary<string, string>.Empty;

        /// <summary>
        /// Serialized by number by default (Commercial 0 through SelfHostedBasic 3), so reordering
        /// or inserting members changes what existing signed JSON means.
        /// </summary>
        public enum LicenseType
        {
            Commercial,
            NonCommercial,
            None,
            SelfHostedBasic
        }
    }

}

namespace Dramevik.Cloud.DataTypes
{
    internal class OrganizationMachines
    {
        internal static string ToJSON(System.Collections.Generic.List<OrganizationMachines> list)
        {
            return JsonSerializer.Serialize(list);
        }

        internal static System.Collections.Generic.List<OrganizationMachines> FromJSON(string listJSON)
        {
            return JsonSerializer.Deserialize<System.Collections.Generic.List<OrganizationMachines>>(listJSON);
        }
        public int InternalID { get; init; }
        public int Version { get; init; }
        public string Name { get; init; } = StringTable.GetText1();
    }
}
