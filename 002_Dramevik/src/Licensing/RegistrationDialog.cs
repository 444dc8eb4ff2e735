/*
 * Runs a modal license-registration dialog that moves between four views: a registration form, an
 * email-code verification form, a completion message and a license profile summary. The State
 * property picks the view, and UpdateView redraws everything from State, the busy flags and the
 * registration manager's license data, so every handler changes state first and calls UpdateView
 * afterwards. Registration and verification both go through RegisterAsync, which calls the manager
 * with a shared cancellation token and turns the server result into the next state plus an error
 * text. A nested cooldown object times the resend wait after a validation email, and its timer
 * events refresh the resend link and register button captions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Eto.Drawing;
using Eto.Forms;
using Dramevik.Base;
using Dramevik.Cloud.DataTypes;

namespace Licensing
{
    /// <summary>
    /// Modal Eto dialog. A single instance owns its controls, its cancellation source and its
    /// cooldown timer, and it holds its subscriptions to the registration manager's events for its
    /// whole lifetime.
    /// </summary>
    internal class RegistrationDialog : Dialog<DialogResult>
    {
        /// <summary>
        /// Entry point. The using declaration disposes the dialog once ShowModal returns, and the
        /// modal result is discarded. Passing false for startRegistration opens straight on the
        /// profile view.
        /// </summary>
        internal static void ShowDialog(Window owner, bool startRegistration)
        {
            using var dialog = new RegistrationDialog(startRegistration);
            dialog.ShowModal(owner);
        }

        /// <summary>
        /// Tracks the resend wait for the email address that last received a validation code, and
        /// remembers addresses already verified in this dialog.
        /// </summary>
        private readonly ValidationCooldown cooldown = new();
        /// <summary>
        /// Its token is passed to every registration call and is cancelled only when the user
        /// confirms closing, so a request still running can tell that its results should be
        /// dropped.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// Selects the layout shown in contentPanel. UpdateView maps each member to exactly one
        /// layout and one default button.
        /// </summary>
        private enum DialogState
        {
            Register,
            Verify,
            Complete,
            Profile
        }
        private DynamicLayout rootLayout;
        private Panel contentPanel;
        private ImageView logoView;
        private DynamicLayout registerLayout;
        private DynamicLayout verifyLayout;
        private DynamicLayout profileLayout;
        private DynamicLayout completeLayout;
        private Label registerTitleLabel;
        private Label nameLabel;
        private Label emailLabel;
        private Label organizationLabel;
        private TextBox nameTextBox;
        private TextBox emailTextBox;
        private TextBox organizationTextBox;
        private Label registerErrorLabel;
        private Button registerButton;
        private Label verifyTitleLabel;
        private Label codeLabel;
        private TextBox codeTextBox;
        private Label verifyEmailLabel;
        private LinkButton changeEmailLink;
        private Button verifyButton;
        private LinkButton resendLink;
        private Label verifyErrorLabel;
        private Label profileNameLabel;
        private Label profileEmailLabel;
        private Label licenseTypeLabel;
        private Label licenseOrganizationLabel;
        private Label licenseExpiryLabel;
        private Label profileNameValue;
        private Label profileEmailValue;
        private Label licenseTypeValue;
        private Label licenseOrganizationValue;
        private Label licenseExpiryValue;
        private LinkButton editProfileLink;
        private LinkButton accountLink;
        private Button refreshButton;
        private Label statusLabel;
        private Label freeLicenseLabel;
        private Label paidLicenseLabel;
        private LinkButton showProfileLink;
        private LinkButton completeEditLink;
        private Button completeOkButton;
        private Button profileOkButton;

        /// <summary>
        /// Set while a registration or resend request is awaited. It disables the three profile
        /// text boxes and the register button.
        /// </summary>
        private bool RegistrationBusy { get; set; }

        /// <summary>
        /// Set while a code check is awaited. It disables the code box, the verify button, the
        /// change-email link and the resend link.
        /// </summary>
        private bool VerificationBusy { get; set; }

        private UserSettings Settings { get; init; }

        private RegistrationManager Registration { get; init; }

        private DialogState State { get; set; }

        private RegistrationDialog
            (
                bool startRegistration
            )
        {
            // Both services come from the application host once, here. UpdateView and
            // UpdateLicenseInfo later read them without null checks.
            this.Settings = AppHost.Current().Logger();
            this.Registration = AppHost.Current().AppState();

            // These subscriptions are never removed in the code shown, so the manager keeps a
            // reference to this dialog for as long as it holds the handlers.
            this.Registration.RegistrationStarted += this.OnRegistrationStarted;
            this.Registration.RegistrationCompleted += this.OnRegistrationCompleted;
            this.cooldown.Ticked += this.OnCooldownTicked;
            this.cooldown.Expired += this.OnCooldownExpired;

            Closing += this.OnDialogClosing;

            // Controls must exist before the Text assignments below, because those assignments can
            // raise TextChanged, and OnEmailChanged then touches the register button and the
            // resend link.
            this.InitializeComponents();
            this.nameTextBox.Text = this.Settings.UserProfile().UserName;
            this.emailTextBox.Text = this.Settings.UserProfile().UserEmail;
            this.organizationTextBox.Text = this.Settings.UserProfile().UserOrganization;

            // A registration start that finds existing licenses opens on the completion view
            // rather than the form. Any other caller gets the profile view.
            if(startRegistration)
            {
                this.State = this.Registration.CurrentLicenseSet.HasLicenses ? DialogState.Complete : DialogState.Register;
            }
            else
            {
                this.State = DialogState.Profile;
            }

            // The first call places a layout into the content panel and fills in the license
            // labels before the dialog is shown.
            this.UpdateView();
        }

        /// <summary>
        /// Shared by registering, resending and verifying. The string parameter is empty for a
        /// registration request (SendRegistrationAsync) and carries the typed code for a
        /// verification (OnVerifyClicked). The tuple's errorText is empty on success, and cancelled
        /// is true only when the dialog is closing. RegisterAsync sets State but does not redraw,
        /// so callers must call UpdateView afterwards.
        /// </summary>
        private async Task<(string errorText, bool cancelled)> RegisterAsync
            (
                string email,
                bool isResend
            )
        {
            // The log text depends only on whether the parameter is empty, so the code value
            // itself is never written to the log.
            LogWriter.LogInfo(StringTable.GetText211() + (string.IsNullOrEmpty(email) ? StringTable.GetText213() : StringTable.GetText212()),
                StringTable.GetText1());

            var r = await this.Registration.RegisterUserAsync(email, isResend, this.cancellation.Token);

            // Checked after the await, so a request that finishes after the user confirmed closing
            // changes no state and no labels.
            if(this.cancellation.IsCancellationRequested)
            {
                return (string.Empty, true);
            }

            // A null result and a failed call are treated alike. The detailed error goes to the
            // log, and the user sees a generic table text.
            if(r == null || !r.Succeeded)
            {
                LogWriter.LogError(StringTable.GetText214(),
                    StringTable.GetText215(),
                    r?.ErrorText ?? StringTable.GetText216());

                return (StringTable.GetText217(), false);
            }

            UserRegistration_Output ro = r.Value;

            // Licenses are accepted only when the result grants them and ApplySignedLicenses also
            // succeeds. If applying fails, none of the following branches match either, so the
            // final else logs the error and returns the generic failure text.
            if(ro.Result == UserRegistration_Output.ResultStatus.LicensesGranted &&
                this.Registration.ApplySignedLicenses(ro.Licenses))
            {
                LogWriter.LogInfo(StringTable.GetText218(), StringTable.GetText1());
                // Recording the address as verified makes the cooldown report resends as allowed
                // for it from now on, whatever the timer shows.
                this.cooldown.MarkVerified(this.emailTextBox.Text);
                this.State = DialogState.Complete;
            }

            else if(ro.Result == UserRegistration_Output.ResultStatus.ValidationEmailSent)
            {
                LogWriter.LogInfo(StringTable.GetText219(), StringTable.GetText1());
                // Starts or restarts the 120-second wait for this address. The address comes from
                // the text box, which OnRegisterClicked has already saved to the profile.
                this.cooldown.StartCooldown(this.emailTextBox.Text);
                this.State = DialogState.Verify;
            }

            else if(ro.Result == UserRegistration_Output.ResultStatus.IncorrectOrExpiredValidationCode)
            {
                LogWriter.LogInfo(StringTable.GetText220(), StringTable.GetText1());
                // A wrong or expired code keeps the user on the verification view and returns a
                // message for verifyErrorLabel.
                this.State = DialogState.Verify;
                return (StringTable.GetText221(), false);
            }

            else
            {
                LogWriter.LogError(StringTable.GetText214(),
                    StringTable.GetText215(),
                    ro.ErrorText);

                return (StringTable.GetText222(), false);
            }

            // Reached only by the two branches that do not return, licenses granted or email sent,
            // so success carries an empty error text.
            return (string.Empty, false);
        }

        /// <summary>
        /// Used both by the register button and by the resend link, and it always sends with the
        /// resend flag set. The error is shown on the registration form's label even when the
        /// verification view is active.
        /// </summary>
        private async Task SendRegistrationAsync()
        {
            this.RegistrationBusy = true;
            this.UpdateView();

            string errorText;
            bool cancelled;

            (errorText, cancelled) = await this.RegisterAsync(string.Empty, true);

            // When the dialog is closing, the busy flag stays set and nothing is redrawn, because
            // the controls are about to go away.
            if(cancelled)
            {
                return;
            }

            this.registerErrorLabel.Text = errorText;
            // Clearing the flag and redrawing shows whichever view RegisterAsync picked:
            // verification, completion or the form with an error.
            this.RegistrationBusy = false;
            this.UpdateView();
        }

        /// <summary>
        /// Text that is empty or whitespace only fails. When showError is false only the result is
        /// computed, so typing never changes the error label. When it is true the label is cleared
        /// on success or set on failure.
        /// </summary>
        private bool ValidateName
            (
                bool showError
            )
        {
            if(!string.IsNullOrWhiteSpace(this.nameTextBox.Text))
            {
                if(showError)
                {
                    this.registerErrorLabel.Text = string.Empty;
                }
                
                return true;
            }
            else
            {
                if(showError)
                {
                    this.registerErrorLabel.Text = StringTable.GetText163();
                }

                return false;
            }
        }

        /// <summary>
        /// Delegates the format check to EmailValidator. The showError parameter works as in
        /// ValidateName and writes to the same registration error label.
        /// </summary>
        private bool ValidateEmail
            (
                bool showError
            )
        {
            if(EmailValidator.IsValidEmail(this.emailTextBox.Text))
            {
                if(showError)
                {
                    this.registerErrorLabel.Text = string.Empty;
                }
                
                return true;
            }
            else
            {
                if(showError)
                {
                    this.registerErrorLabel.Text = StringTable.GetText164();
                }

                return false;
            }
        }

        /// <summary>
        /// Accepts exactly six characters that are all digits by char.IsDigit, which also counts
        /// non-ASCII decimal digits. For example, "123456" passes and "12345a" fails. The code
        /// box's MaxLength of 6 keeps input from growing past this length.
        /// </summary>
        private bool ValidateCode
            (
                bool showError
            )
        {
            if(this.codeTextBox.Text.Length == 6 && this.codeTextBox.Text.All(char.IsDigit))
            {
                if(showError)
                {
                    this.verifyErrorLabel.Text = string.Empty;
                }

                return true;
            }
            else
            {
                if(showError)
                {
                    this.verifyErrorLabel.Text = StringTable.GetText165();
                }

                return false;
            }
        }

        /// <summary>
        /// The result is discarded and no error is shown, so this handler only re-runs the check
        /// while the user types.
        /// </summary>
        private void OnNameChanged
            (
                object? sender,
                EventArgs e
            )
        {
            this.ValidateName(false);
        }

        private void OnCodeChanged
            (
                object? sender,
                EventArgs e
            )
        {
            this.ValidateCode(false);
        }

        /// <summary>
        /// The resend state depends on the typed address, so a caption showing the countdown can
        /// change as the email text changes.
        /// </summary>
        private void OnEmailChanged
            (
                object? sender,
                EventArgs e
            )
        {
            this.ValidateEmail(false);
            this.UpdateResendState();
        }

        private void OnCancelClicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.Close(DialogResult.Cancel);
        }

        private void OnOkClicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.Close(DialogResult.Ok);
        }

        /// <summary>
        /// Asks the manager to start registering, then redraws at once so the refresh button is
        /// disabled for as long as IsRegistering is true.
        /// </summary>
        private void OnRefreshClicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.Registration.StartRegistration();
            this.UpdateView();
        }

        /// <summary>
        /// Only the profile view shows registration progress, so the other views ignore this event.
        /// </summary>
        private void OnRegistrationStarted
            (
                object? sender,
                EventArgs e
            )
        {
            if(this.State == DialogState.Profile)
            {
                this.UpdateView();
            }
        }

        private void OnRegistrationCompleted
            (
                object? sender,
                EventArgs e
            )
        {
            if(this.State == DialogState.Profile)
            {
                this.UpdateView();
            }
        }

        private void OnCooldownTicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.UpdateResendState();
        }

        private void OnCooldownExpired
            (
                object? sender,
                EventArgs e
            )
        {
            this.UpdateResendState();
        }

        /// <summary>
        /// Reached from the completion view's link. Redrawing fills the profile labels through
        /// UpdateLicenseInfo.
        /// </summary>
        private void OnShowProfileClicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.State = DialogState.Profile;
            this.UpdateView();
        }

        /// <summary>
        /// Wired to three links, change email, edit profile and the completion view's edit link.
        /// All of them go back to the registration form with its fields as they are.
        /// </summary>
        private void OnEditClicked
            (
                object? sender,
                EventArgs e
            )
        {
            this.State = DialogState.Register;
            this.UpdateView();
        }

        private void OnAccountClicked
            (
                object? sender,
                EventArgs e
            )
        {
            AccountDialog.ShowDialog(this);
        }

        /// <summary>
        /// Validation stops at the first failure because of ||, so a blank name hides any email
        /// error. The profile is saved once, and only if at least one field changed, before the
        /// request is sent.
        /// </summary>
        private async void OnRegisterClicked
            (
                object? sender,
                EventArgs o
            )
        {
            this.registerErrorLabel.Text = string.Empty;

            if(!this.ValidateName(true) || !this.ValidateEmail(true)) 
            {
                return;
            }

            var changed = false;

            // Each field is compared with the stored value so that an unchanged form does not
            // trigger a settings write.
            if(this.Settings.UserProfile().UserName != this.nameTextBox.Text)
            {
                this.Settings.UserProfile().UserName = this.nameTextBox.Text;
                changed = true;
            }

            if(this.Settings.UserProfile().UserEmail != this.emailTextBox.Text)
            {
                this.Settings.UserProfile().UserEmail = this.emailTextBox.Text;
                changed = true;
            }

            if(this.Settings.UserProfile().UserOrganization != this.organizationTextBox.Text)
            {
                this.Settings.UserProfile().UserOrganization = this.organizationTextBox.Text;
                changed = true;
            }

            if(changed)
            {
                this.Settings.Save();
            }
            
            await this.SendRegistrationAsync(); 
        }

        /// <summary>
        /// Clears the registration label, but ValidateCode(true) then overwrites verifyErrorLabel.
        /// The code text is sent in place of an address, and the same RegisterAsync result handling
        /// applies.
        /// </summary>
        private async void OnVerifyClicked
            (
                object? sender,
                EventArgs o
            )
        {
            this.registerErrorLabel.Text = string.Empty;

            if(!this.ValidateCode(true))
            {
                return;
            }

            this.VerificationBusy = true;
            this.UpdateView();

            string errorText;
            bool cancelled;

            (errorText, cancelled) = await this.RegisterAsync(this.codeTextBox.Text, false);

            // As in SendRegistrationAsync, a cancelled request leaves VerificationBusy set because
            // the dialog is closing.
            if(cancelled)
            {
                return;
            }

            this.verifyErrorLabel.Text = errorText;
            this.VerificationBusy = false;
            this.UpdateView();
        }

        private async void OnResendClicked
            (
                object? sender,
                EventArgs o
            )
        {
            await this.SendRegistrationAsync();
        }

        /// <summary>
        /// Closing is allowed without a prompt when OK was pressed or when the user is on the
        /// profile or completion view. On the form or verification views the user is asked to
        /// confirm, and a yes answer cancels any request still running. A no answer sets e.Cancel,
        /// which keeps the dialog open.
        /// </summary>
        private void OnDialogClosing
            (
                object? sender,
                CancelEventArgs e
            )
        {
            if(this.Result == DialogResult.Ok)
            {
                return;
            }

            if(this.State == DialogState.Profile || this.State == DialogState.Complete)
            {
                return;
            }

            if(MessageBox.Show(this, StringTable.GetText166(), StringTable.GetText167(), MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
            {
                LogWriter.LogInfo(StringTable.GetText168(), StringTable.GetText1());
                this.cancellation.Cancel();
                return;
            }

            e.Cancel = true;
        }

        /// <summary>
        /// Recomputes the whole visible state from scratch, so it can be called after any change in
        /// any order. It swaps the layout, applies the busy flags, license visibility, default
        /// button and focus, and then calls UpdateResendState and UpdateLicenseInfo.
        /// </summary>
        private void UpdateView()
        {
            switch(this.State)
            {
                case DialogState.Register:
                    this.contentPanel.Content = this.registerLayout;
                    break;

                case DialogState.Verify:
                    this.contentPanel.Content = this.verifyLayout;
                    break;

                case DialogState.Complete:
                    this.contentPanel.Content = this.completeLayout;
                    break;

                case DialogState.Profile:
                    this.contentPanel.Content = this.profileLayout;
                    break;
            }

            this.nameTextBox.Enabled = !this.RegistrationBusy;
            this.emailTextBox.Enabled = !this.RegistrationBusy;
            this.organizationTextBox.Enabled = !this.RegistrationBusy;
            this.codeTextBox.Enabled = !this.VerificationBusy;
            // Shows the saved profile address, not the text box, so the verification view names
            // the address that was actually submitted.
            this.verifyEmailLabel.Text = this.Settings.UserProfile().UserEmail;
            this.verifyButton.Enabled = !this.VerificationBusy;
            this.changeEmailLink.Enabled = !this.VerificationBusy;
            // Overwritten by UpdateResendState at the end of this method, which also takes the
            // cooldown into account.
            this.resendLink.Enabled = !this.VerificationBusy;
            // Exactly one of the two completion messages is visible, depending on whether the
            // pending license is free.
            this.freeLicenseLabel.Visible = this.Registration.IsPendingLicenseFree();
            this.paidLicenseLabel.Visible = !this.Registration.IsPendingLicenseFree();

            // The organization and expiry rows appear only when the pending license type is
            // commercial.
            var isCommercialLicense = this.Registration.PendingLicenseType == LicenseData.LicenseType.Commercial;
            this.refreshButton.Enabled = !this.Registration.IsRegistering;
            this.licenseOrganizationLabel.Visible = isCommercialLicense;
            this.licenseOrganizationValue.Visible = isCommercialLicense;
            this.licenseExpiryLabel.Visible = isCommercialLicense;
            this.licenseExpiryValue.Visible = isCommercialLicense;

            this.accountLink.Visible = this.Registration.HasInternalUserAccess();

            // The default button and the focus follow the view, so Enter triggers that view's main
            // action.
            if(this.State == DialogState.Register)
            {
                this.DefaultButton = this.registerButton;
                this.nameTextBox.Focus();
            }

            if(this.State == DialogState.Verify)
            {
                this.DefaultButton = this.verifyButton;
                this.codeTextBox.Focus();
            }

            if(this.State == DialogState.Complete)
            {
                this.DefaultButton = this.completeOkButton; 
                this.completeOkButton.Focus();
            }

            if(this.State == DialogState.Profile)
            {
                this.DefaultButton = this.profileOkButton;
                this.profileOkButton.Focus();
            }
            this.UpdateResendState();
            this.UpdateLicenseInfo();
        }

        /// <summary>
        /// The local named valid holds IsResendBlocked's result, and true here means a send may go
        /// ahead. While the wait runs, both captions show the whole seconds left, for example 87.
        /// Once it ends, both get their plain texts. Both controls are enabled only when the
        /// matching busy flag is clear and a send is allowed, using the non-short-circuit &amp;.
        /// </summary>
        private void UpdateResendState()
        {            
            // Guards against a null Text, so the cooldown checks always receive a string.
            var email = this.emailTextBox.Text ?? string.Empty;
            var valid = this.cooldown.IsResendBlocked(email);

            if(!valid)
            {
                this.resendLink.Text = StringTable.GetText169() + this.cooldown.RemainingSeconds + StringTable.GetText148();
                this.registerButton.Text = StringTable.GetText170() + this.cooldown.RemainingSeconds + StringTable.GetText171();
            }
            else
            {
                this.resendLink.Text = StringTable.GetText172();
                this.registerButton.Text = StringTable.GetText173();
            }

            this.registerButton.Enabled = !this.RegistrationBusy & valid;
            this.resendLink.Enabled = !this.VerificationBusy & valid;
        }

        /// <summary>
        /// Reads pending licenses when there are any (update mode) and otherwise the current set
        /// and active license. It then fills the profile value labels and chooses a status for
        /// ShowStatus.
        /// </summary>
        private void UpdateLicenseInfo()
        {
            var isUpdateMode = this.Registration.HasPendingLicenses();

            LicenseSet licenseSet = isUpdateMode ? this.Registration.PendingLicenseSet : this.Registration.CurrentLicenseSet;
            LicenseEntry license = isUpdateMode ? this.Registration.PendingLicense : this.Registration.ActiveLicense;
            LicenseData.LicenseType licenseType = isUpdateMode ? this.Registration.PendingLicenseType : this.Registration.ActiveLicenseType;

            // A license without its own term falls back to the term of the set's user license.
            var term = license.HasOwnTerm() ? license.Term() :
                licenseSet.UserLicense.Term();

            // The default value of the license type enum leads to the scope check. Only there is
            // the organization taken from the license's user, and that happens only when the scope
            // is also its default value.
            if(licenseType == default)
            {
                if(license.Scope() == default)
                {
                    this.licenseOrganizationValue.Text = license.User()?.UserOrganization ?? string.Empty;
                }
                else
                {
                    this.licenseOrganizationValue.Text = StringTable.GetText174();
                }
            }
            else
            {
                this.licenseOrganizationValue.Text = StringTable.GetText175();
            }

            if(licenseType == default)
            {
                this.licenseTypeValue.Text = StringTable.GetText176();
            }
            else if(licenseType == LicenseData.LicenseType.NonCommercial)
            {
                this.licenseTypeValue.Text = StringTable.GetText177();
            }
            else
            {
                this.licenseTypeValue.Text = StringTable.GetText146();
            }

            this.profileNameValue.Text = licenseSet.UserLicense.User()?.UserName ?? string.Empty;
            this.profileEmailValue.Text = licenseSet.UserLicense.User()?.UserEmail ?? string.Empty;

            // An expiry date is shown only for a term that has an end date and is not perpetual.
            // Otherwise a fixed table text is shown.
            if(term.HasEndDate() && !term.IsPerpetual())
            {
                this.licenseExpiryValue.Text = term.EndDate().ToLocalTime().ToLongDateString();
            }
            else
            {
                this.licenseExpiryValue.Text = StringTable.GetText178();
            }

            // Registering takes priority over update mode, and update mode over the normal status.
            if(this.Registration.IsRegistering)
            {
                this.ShowStatus(StringTable.GetText179());
            }
            else if(isUpdateMode)
            {
                this.ShowStatus(StringTable.GetText180());
            }
            else
            {
                this.ShowStatus(StringTable.GetText181());
            }
        }

        /// <summary>
        /// Matching happens after ToLowerInvariant, so each table text matches only in its
        /// lower-case form. A blank status, or one that matches none of the texts, clears the
        /// label. The registering and current statuses are black, and the pending-update status is
        /// red.
        /// </summary>
        private void ShowStatus
            (
                string status
            )
        {
            if(string.IsNullOrWhiteSpace(status))
            {
                this.statusLabel.Text = string.Empty;
                return;
            }

            var key = status.ToLowerInvariant();

            if(key == StringTable.GetText179())
            {
                this.statusLabel.Text = StringTable.GetText182();
                this.statusLabel.TextColor = Colors.Black;
            }
            else if(key == StringTable.GetText181())
            {
                this.statusLabel.Text = StringTable.GetText183();
                this.statusLabel.TextColor = Colors.Black;
            }
            else if(key == StringTable.GetText180())
            {
                this.statusLabel.Text = StringTable.GetText184();
                this.statusLabel.TextColor = Colors.Red;
            }
            else
            {
                this.statusLabel.Text = string.Empty;
            }
        }

        /// <summary>
        /// Creates every control once and wires its handler. The four view layouts must be built
        /// before the root layout, which places the logo and contentPanel and so needs both to
        /// exist.
        /// </summary>
        private void InitializeComponents()
        {
            this.Title = StringTable.GetText185();
            this.ClientSize = new Size(500, 420);            
            this.Icon = IconFactory.LoadAppIcon(); 
            this.logoView = IconFactory.CreateIconImageView();

            this.contentPanel = new Panel { Padding = new Padding(30, 10, 30, 10) };

            this.completeOkButton = new Button { Text = StringTable.GetText102() };
            this.completeOkButton.Click += this.OnOkClicked;
            // Set only as an initial value. UpdateView replaces the default button for every
            // state.
            this.DefaultButton = this.completeOkButton;

            this.profileOkButton = new Button { Text = StringTable.GetText102() };
            this.profileOkButton.Click += this.OnOkClicked;

            this.registerTitleLabel = new Label { Text = StringTable.GetText186(), Font = new Font(SystemFont.Bold, 9) };
            this.nameLabel = new Label { Text = StringTable.GetText187(), VerticalAlignment = VerticalAlignment.Center  };
            this.emailLabel = new Label { Text = StringTable.GetText188(), VerticalAlignment = VerticalAlignment.Center };
            this.organizationLabel = new Label { Text = StringTable.GetText189(), VerticalAlignment = VerticalAlignment.Center };
            // The name and organization boxes take up to 100 characters, and the email box takes
            // up to 255.
            this.nameTextBox = new TextBox { MaxLength = 100 };
            this.nameTextBox.TextChanged += this.OnNameChanged;
            this.emailTextBox = new TextBox { MaxLength = 255 };
            this.emailTextBox.TextChanged += this.OnEmailChanged;
            this.organizationTextBox = new TextBox { MaxLength = 100 };

            this.registerErrorLabel = new Label { TextColor = Colors.Red, Font = new Font(SystemFont.Bold, 9) };

            this.registerButton = new Button { Text = StringTable.GetText190() };
            this.registerButton.Click += this.OnRegisterClicked;

            this.verifyTitleLabel = new Label { Text = StringTable.GetText191(), Font = new Font(SystemFont.Bold, 9) };
            this.codeLabel = new Label { Text = StringTable.GetText192(), VerticalAlignment = VerticalAlignment.Center };
            // The limit of 6 matches the exact length that ValidateCode requires.
            this.codeTextBox = new TextBox { MaxLength = 6 };
            this.codeTextBox.TextChanged += this.OnCodeChanged;
            this.verifyEmailLabel = new Label { Font = new Font(SystemFont.Bold, 9) };
            this.changeEmailLink = new LinkButton { Text = StringTable.GetText193() };
            this.changeEmailLink.Click += this.OnEditClicked;

            this.verifyButton = new Button { Text = StringTable.GetText173() };
            this.verifyButton.Click += this.OnVerifyClicked;

            this.resendLink = new LinkButton { Text = StringTable.GetText172() };
            this.resendLink.Click += this.OnResendClicked;

            this.verifyErrorLabel = new Label { TextColor = Colors.Red, Font = new Font(SystemFont.Bold, 9) };

            this.profileNameLabel = new Label { Text = StringTable.GetText187(), VerticalAlignment = VerticalAlignment.Center };
            this.profileEmailLabel = new Label { Text = StringTable.GetText188(), VerticalAlignment = VerticalAlignment.Center };
            this.licenseTypeLabel = new Label { Text = StringTable.GetText194(), VerticalAlignment = VerticalAlignment.Center };
            this.licenseOrganizationLabel = new Label { Text = StringTable.GetText195(), VerticalAlignment = VerticalAlignment.Center };
            this.licenseExpiryLabel = new Label { Text = StringTable.GetText196(), VerticalAlignment = VerticalAlignment.Center };
            this.profileNameValue = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.profileEmailValue = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.licenseTypeValue = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.licenseOrganizationValue = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.licenseExpiryValue = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.editProfileLink = new LinkButton { Text = StringTable.GetText197() };
            this.editProfileLink.Click += this.OnEditClicked;
            this.accountLink = new LinkButton { Text = StringTable.GetText198() };
            this.accountLink.Click += this.OnAccountClicked;
            this.refreshButton = new Button { Text = StringTable.GetText199() };
            this.refreshButton.Click += this.OnRefreshClicked;

            this.statusLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
            this.freeLicenseLabel = new Label { Text = StringTable.GetText200(), Font = new Font(SystemFont.Bold, 9) };
            this.paidLicenseLabel = new Label { Text = StringTable.GetText201(), Font = new Font(SystemFont.Bold, 9) };
            this.showProfileLink = new LinkButton { Text = StringTable.GetText202() };
            this.showProfileLink.Click += this.OnShowProfileClicked;
            this.completeEditLink = new LinkButton { Text = StringTable.GetText197() };
            this.completeEditLink.Click += this.OnEditClicked;

            this.BuildRegisterLayout();
            this.BuildVerifyLayout();
            this.BuildProfileLayout();
            this.BuildCompleteLayout();
            this.BuildRootLayout();
        }

        /// <summary>
        /// The title sits in its own section, followed by three label and text-box rows with fixed
        /// 120-wide labels so the boxes line up. The error label sits between spaces, and the
        /// register button is centered by stretching empty cells on both sides. The final yscale
        /// section takes up the spare height so the content stays at the top.
        /// </summary>
        private void BuildRegisterLayout()
        {
            this.registerLayout = new DynamicLayout { Spacing = new Size(8, 8) };

            this.registerLayout.BeginVertical();
            this.registerLayout.Add(this.registerTitleLabel);
            this.registerLayout.EndVertical();

            this.registerLayout.BeginVertical();
            this.nameLabel.Width = 120;
            this.emailLabel.Width = 120;
            this.organizationLabel.Width = 120;
            this.registerButton.Width = 180;

            this.registerLayout.BeginHorizontal();
            this.registerLayout.Add(this.nameLabel);
            this.registerLayout.Add(this.nameTextBox, xscale: true);
            this.registerLayout.EndHorizontal();

            this.registerLayout.BeginHorizontal();
            this.registerLayout.Add(this.emailLabel);
            this.registerLayout.Add(this.emailTextBox, xscale: true);
            this.registerLayout.EndHorizontal();

            this.registerLayout.BeginHorizontal();
            this.registerLayout.Add(this.organizationLabel);
            this.registerLayout.Add(this.organizationTextBox, xscale: true);
            this.registerLayout.EndHorizontal();

            this.registerLayout.EndBeginVertical();
            this.registerLayout.AddSpace();
            this.registerLayout.Add(this.registerErrorLabel);
            this.registerLayout.AddSpace();
            this.registerLayout.EndBeginVertical();

            this.registerLayout.BeginHorizontal();
            this.registerLayout.Add(null, xscale:true);
            this.registerLayout.Add(this.registerButton);
            this.registerLayout.Add(null, xscale: true);
            this.registerLayout.EndHorizontal();

            this.registerLayout.EndBeginVertical(yscale: true);
            this.registerLayout.EndVertical();

        }

        /// <summary>
        /// A title section followed by a 5 by 10 spaced grid. The first row holds the code box,
        /// which stretches, and the verify button. Empty cells in the next two rows place the
        /// resend link under the button, and place the saved address and the change link under the
        /// code box. The error label goes below the grid.
        /// </summary>
        private void BuildVerifyLayout()
        {
            this.verifyLayout = new DynamicLayout { Spacing = new Size(8, 8) };

            this.verifyLayout.BeginVertical();
            this.verifyLayout.Add(this.verifyTitleLabel);
            this.verifyLayout.AddSpace();
            this.verifyLayout.EndBeginVertical(spacing: new Size(5, 10));

            this.codeLabel.Width = 120;
            this.verifyButton.Width = 100;

            this.verifyLayout.BeginHorizontal();
            this.verifyLayout.Add(this.codeLabel, false);
            this.verifyLayout.Add(this.codeTextBox, true);
            this.verifyLayout.Add(this.verifyButton);
            this.verifyLayout.EndHorizontal();

            this.verifyLayout.BeginHorizontal();
            this.verifyLayout.Add(null, false);
            this.verifyLayout.Add(null, true);
            this.verifyLayout.Add(this.resendLink);
            this.verifyLayout.EndHorizontal();

            this.verifyLayout.BeginHorizontal();
            this.verifyLayout.Add(null, false);
            this.verifyLayout.Add(this.verifyEmailLabel, true);
            this.verifyLayout.Add(this.changeEmailLink);
            this.verifyLayout.EndHorizontal();

            this.verifyLayout.EndBeginVertical();

            this.verifyLayout.AddSpace();
            this.verifyLayout.Add(this.verifyErrorLabel);
            this.verifyLayout.EndVertical();

        }

        /// <summary>
        /// Five fixed-width caption and value rows, then the edit and account links, then the
        /// refresh button next to the stretching status label. A stretching space to the left and
        /// above pushes the OK button into the bottom-right corner.
        /// </summary>
        private void BuildProfileLayout()
        {
            this.profileLayout = new DynamicLayout { Spacing = new Size(8, 8) };

            this.profileLayout.BeginVertical();

            this.profileNameLabel.Width = 200;
            this.profileEmailLabel.Width = 200;
            this.licenseTypeLabel.Width = 200;
            this.licenseOrganizationLabel.Width = 200;
            this.licenseExpiryLabel.Width = 200;
            this.refreshButton.Width = 120;

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.profileNameLabel);
            this.profileLayout.Add(this.profileNameValue, true);
            this.profileLayout.EndHorizontal();

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.profileEmailLabel);
            this.profileLayout.Add(this.profileEmailValue, true);
            this.profileLayout.EndHorizontal();

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.licenseTypeLabel);
            this.profileLayout.Add(this.licenseTypeValue, true);
            this.profileLayout.EndHorizontal();

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.licenseOrganizationLabel);
            this.profileLayout.Add(this.licenseOrganizationValue, true);
            this.profileLayout.EndHorizontal();

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.licenseExpiryLabel);
            this.profileLayout.Add(this.licenseExpiryValue, true);
            this.profileLayout.EndHorizontal();

            this.profileLayout.AddSpace();
            this.profileLayout.EndBeginVertical();

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.editProfileLink);
            this.profileLayout.AddSpace();
            this.profileLayout.Add(this.accountLink);
            this.profileLayout.EndHorizontal();
            this.profileLayout.AddSpace();
            this.profileLayout.EndBeginVertical(spacing: new Size(10, 0));

            this.profileLayout.BeginHorizontal();
            this.profileLayout.Add(this.refreshButton, false);
            this.profileLayout.Add(this.statusLabel, true);
            this.profileLayout.EndHorizontal();
            this.profileLayout.EndBeginVertical(yscale: true);
            this.profileLayout.BeginHorizontal();
            this.profileLayout.AddSpace(xscale: true);
            this.profileLayout.BeginVertical();
            this.profileLayout.AddSpace(yscale: true);
            this.profileOkButton.Width = 100;
            this.profileLayout.Add(this.profileOkButton, false, false);
            this.profileLayout.EndVertical();
            this.profileLayout.EndHorizontal();
            this.profileLayout.EndVertical();
        }

        /// <summary>
        /// Both license messages are added, and UpdateView makes only one of them visible. The
        /// bottom row puts the profile and edit links in a stretching column on the left and the
        /// fixed-width OK button at the bottom of a right-hand column.
        /// </summary>
        private void BuildCompleteLayout()
        {
            this.completeLayout = new DynamicLayout { Spacing = new Size(8, 8) };

            this.completeLayout.BeginVertical(yscale:true);
            this.completeLayout.Add(this.freeLicenseLabel);
            this.completeLayout.Add(this.paidLicenseLabel);
            this.completeLayout.AddSpace();

            this.completeLayout.EndBeginVertical();
            this.completeLayout.BeginHorizontal(false);

            this.completeLayout.BeginVertical(xscale: true);
            this.completeLayout.Add(this.showProfileLink);
            this.completeLayout.Add(this.completeEditLink);
            this.completeLayout.EndVertical();

            this.completeLayout.BeginVertical(xscale: false);
            this.completeOkButton.Width = 100;
            this.completeLayout.AddSpace(yscale: true);
            this.completeLayout.Add(this.completeOkButton, false, false);
            this.completeLayout.EndVertical();

            this.completeLayout.EndHorizontal();
            this.completeLayout.EndVertical();

        }

        /// <summary>
        /// The logo sits alone in a padded top row that does not grow vertically. The content panel
        /// fills all remaining space and shows whichever view layout UpdateView assigned.
        /// </summary>
        private void BuildRootLayout()
        {
            this.rootLayout = new DynamicLayout();

            this.rootLayout.BeginVertical(new Padding(10), yscale: false);
            this.rootLayout.BeginHorizontal(false);
            
            this.rootLayout.Add(this.logoView, false);
            this.rootLayout.Add(null, true);

            this.rootLayout.EndHorizontal();
            this.rootLayout.EndVertical();

            this.rootLayout.BeginVertical(new Padding(0), new Size(0, 0), yscale: true);
            this.rootLayout.Add(this.contentPanel, true, true);
            this.rootLayout.EndVertical();
            this.Content = this.rootLayout;
        }

        /// <summary>
        /// A resend wait tied to the first address given to StartCooldown. The UI timer fires every
        /// 0.1 seconds while a wait runs, and each tick is posted to the UI thread, which raises
        /// Ticked while time is left and Expired once it reaches zero.
        /// </summary>
        private class ValidationCooldown
        {
            internal event EventHandler? Ticked;

            internal event EventHandler? Expired;

            /// <summary>
            /// 120000 ms, a two-minute wait after each validation email.
            /// </summary>
            private readonly int cooldownMilliseconds = 120000;
            private readonly UITimer timer = new();
            /// <summary>
            /// Replaced only by StartCooldown, and only while it is blank, so it keeps the first
            /// address that started a wait.
            /// </summary>
            private string lastEmail = StringTable.GetText1();
            private readonly List<string> verifiedEmails = new();
            /// <summary>
            /// Once set, this flag is never cleared. After a wait starts for a second, different
            /// address, the check that passes any address other than lastEmail no longer applies.
            /// </summary>
            private bool emailChanged = false;
            private DateTime cooldownEnd = DateTime.MinValue;

            internal ValidationCooldown()
            {
                // Eto's UITimer takes its interval in seconds, so this is 100 ms.
                this.timer.Interval = 0.1;
                this.timer.Elapsed += this.OnTimerElapsed;
            }

            private void OnTimerElapsed
                (
                    object? sender,
                    EventArgs e
                )
            {
                // Posts the work to the UI thread so the events and the caption updates they
                // trigger run there.
                Application.Instance.AsyncInvoke(this.OnTick);
            }

            /// <summary>
            /// Returns true when a send may go ahead, and callers treat it that way. The checks run
            /// in order: an address verified in this dialog, a blank lastEmail, or a different
            /// address while no address change has been recorded all allow a send. Otherwise a send
            /// is allowed only when the timer has stopped.
            /// </summary>
            internal bool IsResendBlocked
                (
                    string email
                )
            {
                if(this.verifiedEmails.Contains(email))
                {
                    return true;
                }

                if(string.IsNullOrWhiteSpace(this.lastEmail))
                {
                    return true;
                }

                if(!this.emailChanged && email != this.lastEmail)
                {
                    return true;
                }

                return !this.timer.Started;
            }

            /// <summary>
            /// A blank address is ignored. Restarting the timer and moving cooldownEnd forward
            /// means a new request always begins a full 120-second wait, even if one was already
            /// running.
            /// </summary>
            internal void StartCooldown
                (
                    string email
                )
            {
                if(string.IsNullOrWhiteSpace(email))
                {
                    return;
                }

                if(string.IsNullOrWhiteSpace(this.lastEmail))
                {
                    this.lastEmail = email;
                }
                else if(this.lastEmail != email)
                {
                    this.emailChanged = true;
                }

                this.timer.Stop();
                this.timer.Start();

                this.cooldownEnd = DateTime.Now + TimeSpan.FromMilliseconds(this.cooldownMilliseconds);
            }

            /// <summary>
            /// Duplicates are allowed in the list. Contains in IsResendBlocked gives the same
            /// answer either way.
            /// </summary>
            internal void MarkVerified
                (
                    string email
                )
            {
                this.verifiedEmails.Add(email);
            }

            /// <summary>
            /// Whole seconds left, truncated and floored at zero. For example, 119.7 seconds left
            /// reads as 119, and a past end time reads as 0.
            /// </summary>
            internal int RemainingSeconds
            {
                get
                {
                    return (int)(Math.Max(0, (this.cooldownEnd - DateTime.Now).TotalSeconds));
                }
            }

            /// <summary>
            /// Stopping the timer before raising Expired means IsResendBlocked already sees Started
            /// as false when the dialog's handler refreshes the captions.
            /// </summary>
            private void OnTick()
            {
                if(this.RemainingSeconds <= 0)
                {
                    this.timer.Stop();
                    this.Expired?.Invoke(this, EventArgs.Empty);
                    return;
                }

                this.Ticked?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
