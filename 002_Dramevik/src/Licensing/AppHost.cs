/*
 * Holds the running product's licensing state: the user settings loaded from the data folder, the
 * licence public key, a registration client and a registration manager. One instance becomes
 * current through SetCurrent, and other code reaches it through Current(). Most accessors return
 * these held objects or the instance itself.
 */
using Dramevik.Cloud.DataTypes;

namespace Licensing;

/// <summary>
/// The licensing part's view of the running product: its settings, the licence public key and the
/// registration client. One instance is made when the plug-in loads.
/// </summary>
internal sealed class AppHost
{
    private static AppHost? current;

    private readonly UserSettings settings;
    private readonly RegistrationClient client = new();
    private readonly string publicKeyPem;
    private readonly RegistrationManager registration = new();

    internal AppHost(string appDataFolder, string publicKeyPem)
    {
        this.publicKeyPem = publicKeyPem;
        settings = UserSettings.Load(Path.Combine(appDataFolder, UserSettings.FileName));
        // A blank or whitespace-only stored address leaves the client's own default address in
        // place.
        if (!string.IsNullOrWhiteSpace(settings.Values().ServerAddress))
            client.ServerAddress = settings.Values().ServerAddress;
    }

    internal static AppHost? Current() => current;

    internal static void SetCurrent(AppHost? host) => current = host;

    internal string LicensePublicKey() => publicKeyPem;

    internal UserSettings Logger() => settings;

    internal UserSettings ProfileStorage() => settings;

    internal AppHost Options() => this;

    internal object? MainWindow { get; set; }

    internal object? b() => MainWindow;

    internal RegistrationManager AppState() => registration;

    /// <summary>
    /// Built anew on each call from the user licence's data at that moment, so it reflects the
    /// latest registration state; FeatureFlagSet below works the same way.
    /// </summary>
    internal ProductTerm Telemetry() => new(registration.CurrentLicenseSet.UserLicense.Data());

    internal FeatureFlagSet Workspace() => new(registration, settings.SettingsData());

    internal AppHost Installation() => this;

    internal Func<UserRegistration_Input, CancellationToken, Task<OperationResult<UserRegistration_Output>>> RegisterUser() => client.RegistrationHandler;
}
