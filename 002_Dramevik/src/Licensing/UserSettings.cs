/*
 * Loads the user's settings from a JSON file, creates any missing install id, registration id or
 * encryption key, and writes the file back only when something was added. Load must run before the
 * accessors, which all return the same SettingsData object; Save and Apply write that object back
 * to the path Load was given.
 */
using System.Text.Json;

namespace Licensing;

/// <summary>
/// The user's registration settings, kept as JSON in the product's data folder.
/// </summary>
internal sealed class UserSettings
{
    internal const string FileName = "settings.json";

    private string path = string.Empty;
    private SettingsData values = new();

    /// <summary>
    /// A missing file gives default values and a file whose JSON reads as null gives defaults too;
    /// malformed JSON makes JsonSerializer throw.
    /// </summary>
    internal static UserSettings Load(string path)
    {
        var settings = new UserSettings { path = path };
        if (File.Exists(path))
            settings.values = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(path)) ?? new();
        // Each missing value is generated once and saved at once, so later loads find the same ids
        // and key; a file that already holds all three is never rewritten here.
        bool changed = false;
        if (string.IsNullOrEmpty(settings.values.InstallUUID)) { settings.values.InstallUUID = Guid.NewGuid().ToString(); changed = true; }
        if (string.IsNullOrEmpty(settings.values.RegistrationUUID)) { settings.values.RegistrationUUID = Guid.NewGuid().ToString(); changed = true; }
        if (string.IsNullOrEmpty(settings.values.EncryptionKeyAsBase64)) { settings.values.EncryptionKeyAsBase64 = AesCrypto.GenerateKeyBase64(); changed = true; }
        if (changed) settings.Save();
        return settings;
    }

    internal SettingsData Values() => values;

    internal SettingsData UserProfile() => values;

    internal SettingsData SettingsData() => values;

    internal string LogEncryptionKey() => values.EncryptionKeyAsBase64;

    /// <summary>
    /// This flag is not part of SettingsData, so Save does not write it and it starts false on
    /// every load.
    /// </summary>
    internal bool AnonymizeUsageData { get; private set; }

    internal void SetAnonymizeUsageData(bool anonymize) => AnonymizeUsageData = anonymize;

    /// <summary>Keeps a changed setting, such as the feature flag switch, for the next start.</summary>
    internal void Apply() => Save();

    internal void Save()
    {
        // CreateDirectory does nothing when the folder already exists; the path from AppHost is a
        // folder joined with FileName, so it has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}

/// <summary>
/// Public settable properties let System.Text.Json fill them, and a field missing from the file
/// keeps its default of empty text or false.
/// </summary>
internal sealed class SettingsData
{
    public string UserName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string UserOrganization { get; set; } = string.Empty;
    public string InstallUUID { get; set; } = string.Empty;
    public string RegistrationUUID { get; set; } = string.Empty;
    public string EncryptionKeyAsBase64 { get; set; } = string.Empty;
    public string SelectedOrganizationID { get; set; } = string.Empty;
    public string ServerAddress { get; set; } = string.Empty;
    public bool License_Agreed { get; set; }
    public bool EnableFeatureFlags { get; set; }
}
