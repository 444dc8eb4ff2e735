/*
 * Turns a signed license bundle into checked LicenseEntry objects and answers which license and
 * license type apply to an organization. Create builds the set from the signed data and a
 * registration UUID. It returns the shared EmptyLicenseSet when nothing usable remains. Lookups
 * then read the immutable result, and AreEquivalent compares two signed bundles by their encoded
 * data.
 */
using System.Collections.Immutable;
using App.Text;
using Dramevik.Cloud.DataTypes;

namespace Licensing;

internal sealed class LicenseSet
{
    /// <summary>
    /// Matching is by Data_Base64 text and ignores order. Each left entry only needs a match
    /// somewhere on the right, so with equal counts [A, A] against [A, B] also counts as
    /// equivalent.
    /// </summary>
    internal static bool AreEquivalent(SignedLicenseSet left, SignedLicenseSet right)
    {
        if (left == null || right == null)
            return false;

        if (left.UserLicense.Data_Base64 != right.UserLicense.Data_Base64)
            return false;

        if (left.OrganizationLicenses.Count != right.OrganizationLicenses.Count)
            return false;

        foreach (var lic in left.OrganizationLicenses)
        {
            if (!right.OrganizationLicenses.Any(o => o.Data_Base64 == lic.Data_Base64))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The user license is stored even when it fails IsValid, so callers must check IsValid or
    /// HasLicenses before relying on UserLicense.
    /// </summary>
    internal static LicenseSet Create(SignedLicenseSet? licenses, string registrationUUID)
    {
        if (licenses == null)
        {
            LogWriter.LogError(StringTable.GetText73(), StringTable.GetText1());

            return EmptyLicenseSet;
        }
        
        var userLicense = LicenseEntry.Create(licenses.UserLicense, registrationUUID);
        var organizationLicenses = new List<LicenseEntry>();

        foreach (var license in licenses.OrganizationLicenses)
        {
            var lic = LicenseEntry.Create(license, registrationUUID);

            if (lic.IsValid())
                organizationLicenses.Add(lic);
        }

        // Example: an invalid user license plus one valid organization license still yields a set
        // holding that organization license.
        if (!userLicense.IsValid() && !organizationLicenses.Any())
        {
            LogWriter.LogError(StringTable.GetText74(), StringTable.GetText1());

            return EmptyLicenseSet; // if no license is valid, we won't do anything further than reporting and resetting to null
        }

        return new LicenseSet
        {
            SignedLicenses = licenses,
            UserLicense = userLicense,
            OrganizationLicenses = ImmutableList.ToImmutableList(organizationLicenses),
        };
    }

    internal LicenseSet()
    {
    }

    internal SignedLicenseSet SignedLicenses { get; private init; } = SignedLicenseSet.Empty;

    internal LicenseEntry UserLicense { get; private init; } = LicenseEntry.Empty;

    internal ImmutableList<LicenseEntry> OrganizationLicenses { get; private init; } = ImmutableList<LicenseEntry>.Empty;

    /// <summary>
    /// Lookup order is an exact OrganizationID match, then the first Commercial license, then the
    /// first NonCommercial one, and otherwise LicenseEntry.Empty, so the result is never null. For
    /// example, 'org2' with only a Commercial license for 'org1' returns that license.
    /// </summary>
    internal LicenseEntry FindLicenseForOrganization(string organizationID)
    {
        if (!string.IsNullOrWhiteSpace(organizationID))
        {
            var preferred = OrganizationLicenses.FirstOrDefault(o => o.Data().OrganizationID == organizationID);

            if (preferred != null)
                return preferred;
        }

        var comLic = OrganizationLicenses.FirstOrDefault(o => o.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.Commercial);

        if (comLic != null)
            return comLic;

        var nonLic = OrganizationLicenses.FirstOrDefault(o => o.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.NonCommercial);

        if (nonLic != null)
            return nonLic;

        return LicenseEntry.Empty;
    }

    /// <summary>
    /// The better of the user and organization license wins, so a NonCommercial user license with a
    /// Commercial organization license gives Commercial.
    /// </summary>
    internal Dramevik.Cloud.DataTypes.LicenseData.LicenseType GetLicenseType(string organizationID)
    {
        var org = FindLicenseForOrganization(organizationID);

        if (UserLicense.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.Commercial || org.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.Commercial)
            return Dramevik.Cloud.DataTypes.LicenseData.LicenseType.Commercial;

        if (UserLicense.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.NonCommercial || org.LicenseType() == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.NonCommercial)
            return Dramevik.Cloud.DataTypes.LicenseData.LicenseType.NonCommercial;

        return Dramevik.Cloud.DataTypes.LicenseData.LicenseType.None;
    }

    /// <summary>
    /// Only the user license needs IsValid here, because Create already dropped invalid
    /// organization licenses.
    /// </summary>
    internal bool HasLicenses => UserLicense.IsValid() || OrganizationLicenses.Any();

    internal static LicenseSet EmptyLicenseSet = new();
}
