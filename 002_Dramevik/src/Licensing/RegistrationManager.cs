/*
 * Keeps the license state of the running application: the current set that is in use, and a
 * pending set that was received later and written to the license file. LoadFromFolder reads that
 * file at start as the current set. Depending on the resulting license type, it then either starts
 * a background registration or shows the registration dialog. Registration runs on a worker task,
 * and its continuation runs on the GUI context, where it logs the outcome and hands granted
 * licenses to ApplySignedLicenses. Selected-organization IDs are persisted through the object
 * returned by AppHost.Current().Logger() and restored whenever a current set is installed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using App.Text;
using Dramevik.Cloud.DataTypes;

namespace Licensing;

internal sealed partial class RegistrationManager : IDisposable
{
    private const string LicenseFileName = "rlp_licenses.lic";

    /// <summary>
    /// Set only while the dialog in LoadFromFolder is open; while it is true, ApplySignedLicenses
    /// replaces the current set instead of parking licenses as pending.
    /// </summary>
    private bool isUserReload;
    private Task? registrationTask;
    /// <summary>
    /// Created by StartRegistration and disposed in OnRegistrationFinished; Dispose only cancels
    /// it.
    /// </summary>
    private CancellationTokenSource? registrationCancellation;

    internal RegistrationManager()
    {
    }

    /// <summary>
    /// Must run before any save, since it sets LicenseFilePath, which SaveLicenses writes to. A
    /// file that contains JSON null reaches Create as null and is logged as empty. Read or parse
    /// exceptions are logged, and the manager then continues with no licenses.
    /// </summary>
    internal void LoadFromFolder(string appDataFolder)
    {
        var localSettings = Licensing.AppHost.Current().Logger();
        
        LicenseFilePath = Path.Combine(appDataFolder, StringTable.GetText51());

        if (File.Exists(LicenseFilePath))
        {
            try
            {
                var license = LicenseSet.Create(JsonSerializer.Deserialize<SignedLicenseSet>(File.ReadAllText(LicenseFilePath)),
                    localSettings.Values().RegistrationUUID);

                if (license.HasLicenses)
                {
                    CurrentLicenseSet = license;
                    RestoreSelectedOrganization();
                    LogLicenseSet(CurrentLicenseSet, StringTable.GetText52());
                }
                else
                {
                    LogWriter.LogError(StringTable.GetText53(), StringTable.GetText1());
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogException(ex, StringTable.GetText54(), StringTable.GetText1());
            }
        }
        else
        {
            LogWriter.LogInfo(StringTable.GetText55(), StringTable.GetText1());
        }

        // With a Commercial or NonCommercial active type, a silent background registration starts.
        // Otherwise the modal dialog opens, and the anonymize flag is pushed only after it closes
        // because licenses applied in the dialog can change it.
        if (IsActiveLicenseFree())
        {
            Licensing.AppHost.Current().Logger().SetAnonymizeUsageData(AnonymizeUsageData);

            StartRegistration();
        }
        else
        {
            isUserReload = true;
            RegistrationDialog.ShowDialog(Licensing.AppHost.Current().Options().MainWindow as Eto.Forms.Window, true);
            Licensing.AppHost.Current().Logger().SetAnonymizeUsageData(AnonymizeUsageData);
            isUserReload = false;
        }
    }

    public void Dispose()
    {
        registrationCancellation?.Cancel();
    }

    /// <summary>
    /// The signed bundle is serialized to JSON, Base64-encoded from UTF-8 and passed through
    /// EncryptValue before it reaches the log.
    /// </summary>
    private void LogLicenseSet(LicenseSet lic, string msg)
    {
        var jsonString = JsonSerializer.Serialize(lic.SignedLicenses);
        var licenseB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));

        LogWriter.LogInfo(msg, StringTable.GetText56(), LogWriter.EncryptValue(licenseB64));
    }

    /// <summary>
    /// A saved organization ID that no organization license in the new current set carries is reset
    /// to the StringTable.GetText1() value and saved. Both the pending and the active ID then take
    /// the resulting value.
    /// </summary>
    private void RestoreSelectedOrganization()
    {
        var selectedOrgID = Licensing.AppHost.Current().Logger().Values().SelectedOrganizationID;

        if (!string.IsNullOrWhiteSpace(selectedOrgID) && !CurrentLicenseSet.OrganizationLicenses.Any(o => o.Data().OrganizationID == selectedOrgID))
        {
            selectedOrgID = StringTable.GetText1();

            Licensing.AppHost.Current().Logger().Values().SelectedOrganizationID = selectedOrgID;
            Licensing.AppHost.Current().Logger().Save();
        }

        PendingOrganizationId = selectedOrgID;
        ActiveOrganizationId = selectedOrgID;
    }

    /// <summary>
    /// Returns false only for null input or a bundle with no usable license. Every other path
    /// returns true, even when nothing changes.
    /// </summary>
    internal bool ApplySignedLicenses(SignedLicenseSet? lic)
    {
        if (lic == null)
        {
            LogWriter.LogError(StringTable.GetText57(), StringTable.GetText1());
            return false;
        }

        var license = LicenseSet.Create(lic, Licensing.AppHost.Current().Logger().Values().RegistrationUUID);

        if (!license.HasLicenses)
        {
            LogWriter.LogError(StringTable.GetText58(), StringTable.GetText1());
            return false;
        }

        // Re-applying a bundle equivalent to the current one is skipped, so the file is not
        // rewritten and the selection is not restored again.
        if (!CurrentLicenseSet.HasLicenses || isUserReload)
        {
            // this license is applied because
            // 1) we don't have anything else applied (it happens during the RLP opening), or
            // 2) this is the process of reload of the license uner user's control

            if (!LicenseSet.AreEquivalent(lic, CurrentLicenseSet.SignedLicenses)) // avoid applying the same license
            {
                CurrentLicenseSet = license;
                RestoreSelectedOrganization();
                SaveLicenses(CurrentLicenseSet.SignedLicenses);
                LogLicenseSet(CurrentLicenseSet, StringTable.GetText59());
            }

            return true;
        }

        // This is some random license which happens to be received
        // We never apply it

        if (LicenseSet.AreEquivalent(lic, PendingLicenseSet.SignedLicenses))
        {
            // The same pending bundle arrived again; the state and file stay untouched.
            LogWriter.LogInfo(StringTable.GetText60(), StringTable.GetText1());
            
            return true;
        }

        // The server sent the current bundle again, so any pending bundle is dropped and the file
        // is rewritten with the current set. This lets the next load keep what is in use.
        if (LicenseSet.AreEquivalent(lic, CurrentLicenseSet.SignedLicenses))
        {
            LogWriter.LogInfo(StringTable.GetText61(), StringTable.GetText1());

            if (PendingLicenseSet.HasLicenses)
            {
                PendingLicenseSet = LicenseSet.EmptyLicenseSet;
                SaveLicenses(CurrentLicenseSet.SignedLicenses);
                LogWriter.LogInfo(StringTable.GetText62(), StringTable.GetText1());
            }

            return true;
        }

        // A different bundle only becomes pending. Because it is saved to the same file,
        // LoadFromFolder loads it as the current set on the next start.
        PendingLicenseSet = license;
        SaveLicenses(PendingLicenseSet.SignedLicenses);
        LogLicenseSet(PendingLicenseSet, StringTable.GetText63());

        return true;
    }

    /// <summary>
    /// Only the pending selection changes, and ActiveOrganizationId stays as it is. The saved value
    /// becomes active through RestoreSelectedOrganization the next time a current set is installed.
    /// </summary>
    internal void ChangeOrganization(string organizationID)
    {
        if (organizationID != PendingOrganizationId)
        {
            PendingOrganizationId = organizationID;

            Licensing.AppHost.Current().Logger().Values().SelectedOrganizationID = organizationID;
            Licensing.AppHost.Current().Logger().Save();

            LogWriter.LogInfo(StringTable.GetText64(), StringTable.GetText65(), LogWriter.EncryptValue(organizationID));
        }
    }

    internal async Task<OperationResult<UserRegistration_Output>> RegisterUserAsync(string validationCode, bool validationEmailRequested, CancellationToken cancellationToken = default)
    {
        var localSettings = Licensing.AppHost.Current().Logger();
        // When any valid current license asks for anonymized usage data, the install UUID and
        // encryption key are replaced by the StringTable.GetText1() value before sending.
        var anon = AnonymizeUsageData;

        var input = new UserRegistration_Input
        {
            Email = localSettings.Values().UserEmail,
            Name = localSettings.Values().UserName,
            Organization = localSettings.Values().UserOrganization,
            InstallUUID = !anon ? localSettings.Values().InstallUUID : StringTable.GetText1(),
            RegistrationUUID = localSettings.Values().RegistrationUUID,
            EncryptionKeyAsBase64 = !anon ? localSettings.Values().EncryptionKeyAsBase64 : StringTable.GetText1(),
            ValidationCode = validationCode,
            ValidationEmailRequested = validationEmailRequested,
        };

        return await Licensing.AppHost.Current().Installation().RegisterUser()(input, cancellationToken);
    }

    internal bool IsRegistering => registrationTask != null;

    internal event EventHandler? RegistrationStarted;

    internal event EventHandler? RegistrationCompleted;

    /// <summary>
    /// Must be called on a thread with a SynchronizationContext, or
    /// FromCurrentSynchronizationContext throws. The continuation then runs OnRegistrationFinished
    /// on that context, so events and license changes happen there.
    /// </summary>
    internal void StartRegistration()
    {
        var guiContext = TaskScheduler.FromCurrentSynchronizationContext();

        // The previous source is disposed before it is replaced, so a repeated call does not leave
        // the old one undisposed.
        registrationCancellation?.Dispose();
        registrationCancellation = new CancellationTokenSource();

        LogWriter.LogInfo(StringTable.GetText66(), StringTable.GetText1());

        RegistrationStarted?.Invoke(this, EventArgs.Empty);

        // registrationTask holds the continuation, so IsRegistering stays true until
        // OnRegistrationFinished clears it.
        registrationTask = Task.Run(RunRegistrationAsync)
            .ContinueWith(OnRegistrationFinished, guiContext);
    }

    private void SaveLicenses(SignedLicenseSet license)
    {
        try
        {
            // FileMode.Create overwrites any existing file. Failures are only logged, so the
            // in-memory state can differ from the file afterwards.
            using var outFile = new FileStream(LicenseFilePath, FileMode.Create);
            JsonSerializer.Serialize(outFile, license);
        }
        catch (Exception ex)
        {
            LogWriter.LogException(ex, StringTable.GetText67(), StringTable.GetText1());
        }
    }

    private string LicenseFilePath { get; set; } = StringTable.GetText1();

    internal LicenseSet CurrentLicenseSet { get; private set; } = LicenseSet.EmptyLicenseSet;

    internal string ActiveOrganizationId { get; private set; } = StringTable.GetText1();

    internal LicenseEntry Decryptor() => CurrentLicenseSet.UserLicense;

    internal LicenseEntry ActiveLicense => CurrentLicenseSet.FindLicenseForOrganization(ActiveOrganizationId);

    internal Dramevik.Cloud.DataTypes.LicenseData.LicenseType ActiveLicenseType => CurrentLicenseSet.GetLicenseType(ActiveOrganizationId);

    internal bool IsActiveLicenseFree() => IsLicensedType(ActiveLicenseType);

    internal LicenseSet PendingLicenseSet { get; private set; } = LicenseSet.EmptyLicenseSet;

    internal string PendingOrganizationId { get; private set; } = StringTable.GetText1();

    internal LicenseEntry PendingUserLicense => PendingLicenseSet.UserLicense;

    internal LicenseEntry PendingLicense => PendingLicenseSet.FindLicenseForOrganization(PendingOrganizationId);

    /// <summary>
    /// Falls back to the current set when nothing is pending, but it still uses the pending
    /// organization ID.
    /// </summary>
    internal Dramevik.Cloud.DataTypes.LicenseData.LicenseType PendingLicenseType =>
        (PendingLicenseSet.HasLicenses ? PendingLicenseSet : CurrentLicenseSet).GetLicenseType(PendingOrganizationId);

    internal bool IsPendingLicenseFree() => IsLicensedType(PendingLicenseType);

    internal bool HasPendingLicenses() => PendingLicenseSet.HasLicenses;

    private bool IsLicensedType(Dramevik.Cloud.DataTypes.LicenseData.LicenseType licTier)
    {
        return licTier == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.Commercial ||
               licTier == Dramevik.Cloud.DataTypes.LicenseData.LicenseType.NonCommercial;
    }

    /// <summary>
    /// True when any current license, the pending user license or a pending organization license
    /// has the internal-user flag set.
    /// </summary>
    internal bool HasInternalUserAccess()
    {
        if (!CurrentLicenseSet.UserLicense.Data().IsUserInternalToGALBEVIK &&
            !CurrentLicenseSet.OrganizationLicenses.Any(o => o.Data().IsUserInternalToGALBEVIK) && 
            !PendingLicenseSet.UserLicense.Data().IsUserInternalToGALBEVIK)
        {
            // the last check may lead to false positivies, but it's quite safe (even if the user
            // may blame us for the lack of the beta features sometimes)
            // since the user is unlikely to apply the config license
            // with the internal license for everyone

            return PendingLicenseSet.OrganizationLicenses.Any(o => o.Data().IsUserInternalToGALBEVIK);
        }

        return true;
    }

    internal Dramevik.Cloud.DataTypes.PrivacySetting DataPrivacySetting
    {
        get
        {
            // Takes the highest DataPrivacy value among valid current licenses, starting from 0.
            // Example: user 1 with organizations 2 and 0 gives 2.
            int maxPrivacy = CurrentLicenseSet.UserLicense.IsValid() ? (int)CurrentLicenseSet.UserLicense.Data().DataPrivacy : 0;
            foreach (var org in CurrentLicenseSet.OrganizationLicenses)
            {
                if (org.IsValid())
                    maxPrivacy = Math.Max(maxPrivacy, (int)org.Data().DataPrivacy);
            }

            return (Dramevik.Cloud.DataTypes.PrivacySetting)maxPrivacy;
        }
    }

    /// <summary>
    /// True as soon as any valid license in the current set asks for anonymization; pending
    /// licenses are not considered.
    /// </summary>
    internal bool AnonymizeUsageData
    {
        get
        {
            if (CurrentLicenseSet.UserLicense.IsValid() && CurrentLicenseSet.UserLicense.Data().AnonymizeUsageData)
                return true;

            foreach (var org in CurrentLicenseSet.OrganizationLicenses)
            {
                if (org.IsValid() && org.Data().AnonymizeUsageData)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Concatenates the Machines lists of every valid current license in order, without removing
    /// duplicates.
    /// </summary>
    internal List<OrganizationMachines> AppHost()
    {
        var res = new List<OrganizationMachines>();

        if (CurrentLicenseSet.UserLicense.IsValid())
            res.AddRange(CurrentLicenseSet.UserLicense.Data().Machines);

        foreach (var org in CurrentLicenseSet.OrganizationLicenses)
        {
            if (org.IsValid())
                res.AddRange(org.Data().Machines);
        }

        return res;
    }

    private async Task<OperationResult<UserRegistration_Output>> RunRegistrationAsync()
    {
        // The token is read when the task starts; StartRegistration has already assigned the
        // source before Task.Run.
        return await RegisterUserAsync(StringTable.GetText1(), false, registrationCancellation!.Token);
    }

    private void OnRegistrationFinished(Task<OperationResult<UserRegistration_Output>> task)
    {
        // Cleared first, so handlers of RegistrationCompleted see IsRegistering as false.
        registrationTask = null;

        registrationCancellation?.Dispose();
        registrationCancellation = null;

        // On fault or cancellation the method returns early, so RegistrationCompleted is not
        // raised on those paths.
        if (task.IsFaulted)
        {
            LogWriter.LogException(task.Exception!.InnerException!, StringTable.GetText68(), StringTable.GetText1());
            return;
        }

        if (task.IsCanceled)
        {
            LogWriter.LogInfo(StringTable.GetText69(), StringTable.GetText1());
            return;
        }

        var res = task.Result;
        var userReg = res.Value;

        // The error text comes from the operation result when no output value exists. Other
        // non-granted statuses are logged with their numeric value.
        if (userReg == null || userReg.Result == UserRegistration_Output.ResultStatus.Error)
            LogWriter.LogError(StringTable.GetText68(), StringTable.GetText70(), userReg == null ? res.ErrorText : userReg.ErrorText);
        else if (userReg.Result != UserRegistration_Output.ResultStatus.LicensesGranted)
        {
            LogWriter.LogError(StringTable.GetText68(), StringTable.GetText70(), StringTable.GetText71() + ((int)userReg.Result).ToString());
        }
        else
        {
            LogWriter.LogInfo(StringTable.GetText72(), StringTable.GetText1());

            // This arrives after start-up, so the outcome depends on the current state: it
            // installs the licenses when none are current, and otherwise they only become pending.
            ApplySignedLicenses(userReg.Licenses);
        }

        RegistrationCompleted?.Invoke(this, EventArgs.Empty);
    }
}
