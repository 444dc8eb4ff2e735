using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>
/// The feature flags in force: those that the licences grant, shown in the account dialog and asked
/// for by name by the components. Flags count only while the user has switched them on in the settings,
/// or is one of the product's own users.
/// </summary>
internal sealed class FeatureFlagSet
{
    internal FeatureFlagSet(RegistrationManager registration, SettingsData settings)
    {
        var licenses = new[] { registration.CurrentLicenseSet.UserLicense }.Concat(registration.CurrentLicenseSet.OrganizationLicenses);
        foreach (var license in licenses.Where(l => l.IsValid()))
        {
            foreach (var (id, value) in license.Data().FeatureFlags)
                LicenseFlags[id] = value;
        }

        UseFlags = settings.EnableFeatureFlags || registration.HasInternalUserAccess();
    }

    internal bool UseFlags { get; }

    // Nothing in the first commit sets flags by hand or gives defaults: these two stay empty until something does.
    internal Dictionary<string, string> OverrideFlags { get; } = new();

    internal Dictionary<string, string> LicenseFlags { get; } = new();

    internal Dictionary<string, string> DefaultFlags { get; } = new();

    internal Dictionary<string, string> KnownFlags =>
        OverrideFlags.Concat(LicenseFlags).Concat(DefaultFlags).GroupBy(f => f.Key).ToDictionary(g => g.Key, g => g.First().Value);

    /// <summary>Whether the flag <paramref name="id"/> is on.</summary>
    internal bool B(string id) =>
        UseFlags
        && (OverrideFlags.TryGetValue(id, out var value) || LicenseFlags.TryGetValue(id, out value) || DefaultFlags.TryGetValue(id, out value))
        && bool.TryParse(value, out var on) && on;
}
