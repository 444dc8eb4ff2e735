/*
 * Shows a modal account dialog with three tabs: account and licence details, feature-flag layers,
 * and the organisation licence assignment. The constructor builds the controls, subscribes the
 * handlers and then fills every view from the registration state and application settings. On the
 * licence tab, the top combo box picks whether the current or the pending licence set is shown.
 * That set feeds the organisation list, which feeds the licence text area. The save and unassign
 * buttons change the pending organisation through the registration manager and then redraw the
 * assignment labels and text.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Text;
using Dramevik.Base;
using Dramevik.Cloud.DataTypes;

namespace Licensing
{
	internal class AccountDialog:Dialog<DialogResult>
	{
		/// <summary>
		/// Source of the current and pending licence sets and organisation ids that every licence
		/// view reads. It is set once in the constructor.
		/// </summary>
		private RegistrationManager Registration { get; init; }

		private DynamicLayout layout;
		private TabControl mainTab;
		private TextArea systemInfoTextArea;
		private ComboBox uxOrganizationComboBox, uxAssignedOrganizationComboBox;
		private Label uxOrgLabel, uxAssignedOrgLabel;
		private Button uxSaveButton, uxUnassignButton;
		private TextArea assignedLicenseTextArea;
		private CheckBox uxEnableFlagsCheckbox;
		private Label uxOverriddenLabel;
		private GridView uxFlagGridView;
		private Button uxCloseButton;

		/// <summary>
		/// Disposes the dialog when the modal call returns.
		/// </summary>
		internal static void ShowDialog(Window owner)
		{
			using AccountDialog ad = new();
			ad.ShowModal(owner);
		}

		/// <summary>
		/// Index 0 of the top combo box means current licences and index 1 means pending ones. When
		/// nothing is pending, the current set is shown whatever the selection is.
		/// </summary>
		private bool ShowsCurrentLicenses => !Registration.HasPendingLicenses() || uxOrganizationComboBox.SelectedIndex == 0;

		private LicenseSet DisplayedLicenses => ShowsCurrentLicenses ? Registration.CurrentLicenseSet : Registration.PendingLicenseSet;

		/// <summary>
		/// The set that is not displayed. When the top combo box changes, the assigned-organisation
		/// combo still indexes the set that was shown before the change, and this property is that
		/// set.
		/// </summary>
		private LicenseSet PreviousLicenses => ShowsCurrentLicenses ? Registration.PendingLicenseSet : Registration.CurrentLicenseSet;

		private AccountDialog()
		{
			Registration = AppHost.Current().AppState();

			// Controls must exist before items are added or handlers attached.
			InitializeComponent();
			uxOrganizationComboBox.Items.Add(StringTable.GetText111());
			uxOrganizationComboBox.Items.Add(StringTable.GetText112());
			// The selection is set before the handler is subscribed, so this does not trigger a
			// refresh before Initialize has run.
			uxOrganizationComboBox.SelectedIndex = 0;
			// With no pending licences the combo stays locked at index 0, which keeps
			// ShowsCurrentLicenses true.
			uxOrganizationComboBox.Enabled = Registration.HasPendingLicenses();
			uxOrganizationComboBox.SelectedIndexChanged += uxOrganizationComboBox_SelectedIndexChanged;
			uxAssignedOrganizationComboBox.SelectedIndexChanged += uxAssignedOrganizationComboBox_SelectedIndexChanged;
			uxSaveButton.Click += uxSaveButton_Click;
			uxUnassignButton.Click += uxUnassignButton_Click;
			uxEnableFlagsCheckbox.CheckedChanged += uxEnableFlagsCheckbox_CheckedChanged;

			Initialize();
		}

		private void Initialize()
		{
			InitializeSystemTextArea();

			// Fills the organisation combo and, through it, the assignment labels and licence
			// text.
			RefreshOrganizationList(string.Empty);

			RefreshFeatureFlags();
		}

		private void InitializeComponent()
		{
			Title = StringTable.GetText113();
			ClientSize = new Size(600, 400);
			Icon = IconFactory.LoadAppIcon();

			systemInfoTextArea = new TextArea() { ReadOnly = true, Font = new Font(SystemFont.Default, 9) };

			uxOrganizationComboBox = new ComboBox();
			uxAssignedOrganizationComboBox = new ComboBox();

			uxOrgLabel = new Label() { VerticalAlignment = VerticalAlignment.Center };
			uxAssignedOrgLabel = new Label() { Text = StringTable.GetText114(), TextColor = Colors.Red, Visible = false, VerticalAlignment = VerticalAlignment.Center, Font = new Font(SystemFont.Bold, 9) };

			uxSaveButton = new Button() { Text = StringTable.GetText115() };
			uxUnassignButton = new Button() { Text = StringTable.GetText116() };

			assignedLicenseTextArea = new TextArea() { ReadOnly = true, Font = new Font(SystemFont.Default, 9) };

			uxEnableFlagsCheckbox = new CheckBox() { Text = StringTable.GetText117() };
			uxOverriddenLabel = new Label() { Text = StringTable.GetText114(), TextColor = Colors.Red, Visible = false, VerticalAlignment = VerticalAlignment.Center };
			uxFlagGridView = new GridView() { Height = 250 };

			CreateFeatureFlagGridView();

			uxCloseButton = new Button() { Text = StringTable.GetText118() };
			uxCloseButton.Click += uxCloseButton_Click;
			AbortButton = uxCloseButton;

			CreateTabControl();
		}

		private void CreateFeatureFlagGridView()
		{
			// Each cell binds by property name to a FeatureFlagRow. The Flagged property has no
			// column.
			uxFlagGridView.Columns.Add(new GridColumn
			{
				HeaderText = StringTable.GetText119(),
				DataCell = new TextBoxCell(nameof(FeatureFlagRow.Key)),
				AutoSize = true
			});
			uxFlagGridView.Columns.Add(new GridColumn
			{
				HeaderText = StringTable.GetText121(),
				DataCell = new TextBoxCell(nameof(FeatureFlagRow.Value)),
				AutoSize = true

			});
			uxFlagGridView.Columns.Add(new GridColumn
			{
				HeaderText = StringTable.GetText123(),
				DataCell = new TextBoxCell(nameof(FeatureFlagRow.Description)),
				AutoSize = true
			});
		}

		private void CreateTabControl()
		{
			mainTab = new TabControl();

			mainTab.Pages.Add(new TabPage()
			{
				Text = StringTable.GetText125(),
				Content = systemInfoTextArea,
				Padding = new Padding(12)
			});

			DynamicLayout flagsTable = new()
			{
				Padding = new Padding(12),
				Spacing = new Size(8, 8),
			};

			// The top row does not scale vertically. The grid's section below takes the extra
			// height.
			flagsTable.BeginVertical(new Padding(0), new Size(8, 8), yscale: false);

			flagsTable.BeginHorizontal();
			flagsTable.Add(uxEnableFlagsCheckbox, false);
			flagsTable.Add(uxOverriddenLabel, true);
			flagsTable.Add(new Label { Text = StringTable.GetText126(), Height = 20 }, false);
			flagsTable.EndHorizontal();

			flagsTable.EndBeginVertical(yscale: true);

			flagsTable.Add(uxFlagGridView, true, true);

			flagsTable.EndVertical();

			mainTab.Pages.Add(new TabPage()
			{
				Text = StringTable.GetText127(),
				Content = flagsTable
			});

			DynamicLayout uxGetLicenseLayout = new()
			{
				Padding = new Padding(12),
				Spacing = new Size(8, 8),
			};

			uxGetLicenseLayout.BeginVertical(yscale: false);

			var uxOrgTitleLabel = new Label { Text = StringTable.GetText128(), Width = 180, VerticalAlignment = VerticalAlignment.Center };
			var uxAssignedOrgTitleLabel = new Label { Text = StringTable.GetText129(), Width = 180, VerticalAlignment = VerticalAlignment.Center };
			var uxAssignedLicenseLabel = new Label { Text = StringTable.GetText130(), Width = 180, VerticalAlignment = VerticalAlignment.Center };

			uxGetLicenseLayout.BeginHorizontal();
			uxGetLicenseLayout.Add(uxOrgTitleLabel, false);
			uxOrganizationComboBox.Width = 200;
			uxGetLicenseLayout.Add(uxOrganizationComboBox, false);
			// A scaling spacer plus an empty cell gives this row the same four cells as the next
			// one, so the columns of the two rows line up.
			uxGetLicenseLayout.Add(null, true);
			uxGetLicenseLayout.Add(null, false);
			uxGetLicenseLayout.EndHorizontal();

			uxGetLicenseLayout.BeginHorizontal();
			uxGetLicenseLayout.Add(uxAssignedOrgTitleLabel, false);
			uxOrgLabel.Width = 200;
			uxGetLicenseLayout.Add(uxOrgLabel, false);
			uxGetLicenseLayout.Add(null, true);
			uxSaveButton.Width = 120;
			uxGetLicenseLayout.Add(uxSaveButton, false);
			uxGetLicenseLayout.EndHorizontal();

			uxGetLicenseLayout.EndBeginVertical(yscale: false);

			uxGetLicenseLayout.BeginHorizontal();
			uxGetLicenseLayout.Add(new Label { Text = StringTable.GetText126(), Height = 20, Width = 180 }, false);
			uxGetLicenseLayout.Add(uxAssignedOrgLabel, true);
			uxGetLicenseLayout.EndHorizontal();

			uxGetLicenseLayout.EndBeginVertical(yscale: false);

			uxGetLicenseLayout.BeginHorizontal();
			uxGetLicenseLayout.Add(uxAssignedLicenseLabel, false);
			uxAssignedOrganizationComboBox.Width = 200;
			uxGetLicenseLayout.Add(uxAssignedOrganizationComboBox, false);
			uxUnassignButton.Width = 120;
			uxGetLicenseLayout.Add(null, true);
			uxGetLicenseLayout.Add(uxUnassignButton, false);
			uxGetLicenseLayout.EndHorizontal();

			uxGetLicenseLayout.EndBeginVertical(yscale: true);

			uxGetLicenseLayout.Add(assignedLicenseTextArea);

			uxGetLicenseLayout.EndVertical();

			mainTab.Pages.Add(new TabPage()
			{
				Text = StringTable.GetText131(),
				Content = uxGetLicenseLayout
			});

			layout = new DynamicLayout();
			layout.BeginVertical(new Padding(0), yscale: true);
			layout.Add(mainTab, true, true);
			layout.EndVertical();

			Content = layout;
		}

		/// <summary>
		/// Initialize the text area with all the system info text
		/// </summary>
		private void InitializeSystemTextArea()
		{
			// Each line is a label from the string table followed by a value. Dates are converted
			// to local time and shown in long form.
			string systemInfoText = StringTable.GetText1();
			SettingsData loginInfo = AppHost.Current().Logger().SettingsData();
			systemInfoText += StringTable.GetText132() + loginInfo.UserName + Environment.NewLine;
			systemInfoText += StringTable.GetText133() + loginInfo.UserEmail + Environment.NewLine;
			systemInfoText += StringTable.GetText134() + loginInfo.UserOrganization + Environment.NewLine + Environment.NewLine;

			systemInfoText += StringTable.GetText135() + loginInfo.License_Agreed + Environment.NewLine + Environment.NewLine;

			systemInfoText += StringTable.GetText136() + Environment.NewLine;
			systemInfoText += StringTable.GetText137() + AppHost.Current().Telemetry().IssuedAt.ToLocalTime().ToLongDateString() + Environment.NewLine;
			systemInfoText += StringTable.GetText138();
			// Without an expiration, a fixed text from the string table is shown in place of a
			// date.
			if (AppHost.Current().Telemetry().HasExpiration())
			{
				systemInfoText += AppHost.Current().Telemetry().Expiration.ToLocalTime().ToLongDateString();
			}
			else
			{
				systemInfoText += StringTable.GetText139();
			}
			systemInfoText += Environment.NewLine;
			systemInfoText += StringTable.GetText140();
			if (AppHost.Current().Telemetry().MaintenanceDoesNotExpire)
			{
				systemInfoText += StringTable.GetText139();
			}
			else
			{
				systemInfoText += AppHost.Current().Telemetry().MaintenanceExpiration.ToLocalTime().ToLongDateString();
			}
			systemInfoText += ($"{Environment.NewLine}{Environment.NewLine}{StringTable.GetText141()}" + Environment.NewLine + Environment.NewLine);
			systemInfoText += StringTable.GetText142() + loginInfo.InstallUUID + Environment.NewLine;
			systemInfoText += StringTable.GetText143() + loginInfo.RegistrationUUID + Environment.NewLine;
			systemInfoText += StringTable.GetText144() + loginInfo.EncryptionKeyAsBase64 + Environment.NewLine;

			systemInfoTextArea.Text = systemInfoText;
		}

		/// <summary>
		/// Refresh the org list
		/// </summary>
		private void RefreshOrganizationList(string organizationId)
		{
			uxAssignedOrganizationComboBox.Items.Clear();
			uxAssignedOrganizationComboBox.Items.Add(StringTable.GetText145());
			int selectedIndex = 0;
			for (int index = 0; index < DisplayedLicenses.OrganizationLicenses.Count; index++)
			{
				LicenseEntry license = DisplayedLicenses.OrganizationLicenses[index];
				uxAssignedOrganizationComboBox.Items.Add(license.License.UserOrganization);
				if (license.License.OrganizationID == organizationId)
				{
					selectedIndex = index + 1;
				}
			}
			uxAssignedOrganizationComboBox.SelectedIndex = selectedIndex;
			// Refreshing here updates the view even when the selected index did not change.
			RefreshAssignedLicenseList();
		}

		/// <summary>
		/// Refreshes the organizational personal view
		/// </summary>
		private void RefreshAssignedLicenseList()
		{
			// The warning label shows while the pending organisation differs from the active one.
			uxAssignedOrgLabel.Visible = Registration.ActiveOrganizationId != Registration.PendingOrganizationId;
			uxSaveButton.Enabled = !string.IsNullOrEmpty(Registration.PendingOrganizationId);

			if (string.IsNullOrWhiteSpace(Registration.PendingOrganizationId))
			{
				// With no pending organisation, the label names the organisation of a lookup in
				// the displayed set, or a fallback text when that lookup is not valid.
				var systemData = DisplayedLicenses.FindLicenseForOrganization(StringTable.GetText1());
				var userOrg = systemData.IsValid() ? systemData.License.UserOrganization : StringTable.GetText146();
				uxOrgLabel.Text = StringTable.GetText147() + userOrg + StringTable.GetText148();
			}
			else
			{
				// Otherwise the label names the displayed licence whose id matches the pending
				// organisation, or wraps the raw pending id when no displayed licence has it.
				var selectedLicense = DisplayedLicenses.OrganizationLicenses.FirstOrDefault(IsAssignedLicense);
				uxOrgLabel.Text = selectedLicense != null ? selectedLicense.License.UserOrganization :
					StringTable.GetText149() + Registration.PendingOrganizationId + StringTable.GetText148();
			}

			RefreshAssignedLicenseTextArea();
		}

		/// <summary>
		/// Refreshes the license text area with the current selected license
		/// </summary>
		private void RefreshAssignedLicenseTextArea()
		{
			// Unassign starts disabled and is enabled only for a real organisation entry that
			// differs from the pending organisation.
			uxUnassignButton.Enabled = false;
			string licenseText = StringTable.GetText1();
			// Index 0 (the placeholder) or -1 (no selection) shows the user licence, labelled as
			// the active one.
			if (uxAssignedOrganizationComboBox.SelectedIndex <= 0)
			{
				licenseText = LicenseToText(DisplayedLicenses.UserLicense, true);
			}
			else
			{
				// Reverses the offset used when the list was filled. The bounds check covers a
				// stale selection against a set that has changed.
				int licenseAssignmentIndex = uxAssignedOrganizationComboBox.SelectedIndex - 1;
				if (licenseAssignmentIndex >= 0 && licenseAssignmentIndex < DisplayedLicenses.OrganizationLicenses.Count)
				{
					var systemLicense = DisplayedLicenses.OrganizationLicenses[licenseAssignmentIndex];
					licenseText = LicenseToText(systemLicense, false);
					if (Registration.PendingOrganizationId != systemLicense.License.OrganizationID)
						uxUnassignButton.Enabled = true;
				}
			}
			assignedLicenseTextArea.Text = licenseText;
		}

		/// <summary>
		/// Converts the given license into text.
		/// </summary>
		/// <param name="license">A <see cref="LicenseEntry"/> instance that is what we want to display.</param>
		/// <param name="isActiveLicense">A flag to determine whether the license is the active license in the running system.</param>
		private static string LicenseToText(LicenseEntry license, bool isActiveLicense)
		{
			if (!license.IsValid())
			{
				// An invalid entry yields only a short message, with different wording for the
				// active case and the organisation case.
				return isActiveLicense ? StringTable.GetText151() : StringTable.GetText150();
			}
			// The active licence gets a one-line header. An organisation licence gets a header
			// with its organisation name and id.
			string licenseText = isActiveLicense ? StringTable.GetText155() + Environment.NewLine :
				$"{StringTable.GetText152()}{Environment.NewLine}{StringTable.GetText153()}{license.License.UserOrganization}{StringTable.GetText154()}{license.License.OrganizationID}{StringTable.GetText148()}{Environment.NewLine}";
			licenseText += StringTable.GetText156() + LicenseEntry.LicenseTypeToText(license.License.Type) + Environment.NewLine;
			// A licence that is both web and floating is reported as web only.
			if (license.ClientLicense.IsWebLicense)
			{
				licenseText += StringTable.GetText157() + Environment.NewLine;
			}
			else if (license.ClientLicense.IsFloatingLicense)
			{
				licenseText += StringTable.GetText158() + Environment.NewLine;
			}
			licenseText += Environment.NewLine;
			// Serialises the License object and parses it into a JsonNode, whose text is appended.
			// Parse returns null only for a JSON null literal, which an object does not serialise
			// to.
			JsonNode licenseJson = JsonNode.Parse(JsonSerializer.Serialize(license.License))!;
			licenseText += StringTable.GetText159() + Environment.NewLine + licenseJson;
			return licenseText;
		}

		/// <summary>
		/// Refreshes the feature flag data
		/// </summary>
		private void RefreshFeatureFlags()
		{
			FeatureFlagSet flags = AppHost.Current().Workspace();
			uxEnableFlagsCheckbox.Checked = AppHost.Current().Logger().SettingsData().EnableFeatureFlags;
			// The warning label shows when the saved setting disagrees with whether the flag set
			// actually uses flags.
			uxOverriddenLabel.Visible = AppHost.Current().Logger().SettingsData().EnableFeatureFlags != flags.UseFlags;
			List<FeatureFlagRow> v = new List<FeatureFlagRow>();
			// Each known flag gives up to three rows, in the order override, licence, default.
			// Only the first row found for an id has Flagged false. For example, an id in the
			// override and default layers yields an override row with Flagged false and a default
			// row with Flagged true.
			foreach (var (id, _) in flags.KnownFlags)
			{
				var overriddenDefaultOnly = false;

				if (flags.OverrideFlags.ContainsKey(id))
				{
					v.Add(new FeatureFlagRow
					{
						Key = id,
						Value = flags.OverrideFlags[id],
						Description = StringTable.GetText160(),
						Flagged = overriddenDefaultOnly
					});

					overriddenDefaultOnly = true;
				}

				if (flags.LicenseFlags.ContainsKey(id))
				{
					v.Add(new FeatureFlagRow
					{
						Key = id,
						Value = flags.LicenseFlags[id],
						Description = StringTable.GetText161(),
						Flagged = overriddenDefaultOnly
					});

					overriddenDefaultOnly = true;
				}

				if (flags.DefaultFlags.ContainsKey(id))
				{
					v.Add(new FeatureFlagRow
					{
						Key = id,
						Value = flags.DefaultFlags[id],
						Description = StringTable.GetText162(),
						Flagged = overriddenDefaultOnly
					});
				}
			}
			uxFlagGridView.DataStore = v;
		}

		#region Event Handlers
		void uxEnableFlagsCheckbox_CheckedChanged(object sender, EventArgs e)
		{
			// A null (indeterminate) check state is stored as false. Apply runs before the refresh
			// so that the refresh reads the settings that were just applied.
			AppHost.Current().Logger().SettingsData().EnableFeatureFlags = uxEnableFlagsCheckbox.Checked ?? false;
			AppHost.Current().Logger().Apply();
			RefreshFeatureFlags();
		}

		/// <summary>
		/// Carries the chosen organisation across a switch between current and pending sets. Its id
		/// is read from the previously shown set and then looked up in the newly displayed set. If
		/// the organisation is missing there, the placeholder is selected instead.
		/// </summary>
		void uxOrganizationComboBox_SelectedIndexChanged(object? sender, EventArgs e)
		{
			string selectedID = StringTable.GetText1();
			int licenseAssignmentIndex = uxAssignedOrganizationComboBox.SelectedIndex - 1;
			if (licenseAssignmentIndex >= 0 && licenseAssignmentIndex < PreviousLicenses.OrganizationLicenses.Count)
			{
				selectedID = PreviousLicenses.OrganizationLicenses[licenseAssignmentIndex].License.OrganizationID;
			}
			RefreshOrganizationList(selectedID);
		}

		void uxAssignedOrganizationComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			RefreshAssignedLicenseTextArea();
		}

		/// <summary>
		/// Passes a value from the string table to ChangeOrganization. Only the labels and text are
		/// refreshed; the organisation list is not rebuilt.
		/// </summary>
		void uxSaveButton_Click(object? sender, EventArgs e)
		{
			Registration.ChangeOrganization(StringTable.GetText1());
			RefreshAssignedLicenseList();
		}

		/// <summary>
		/// Makes the selected organisation the pending one. Nothing happens when the placeholder is
		/// selected or the index is out of range.
		/// </summary>
		void uxUnassignButton_Click(object? sender, EventArgs e)
		{
			int licenseAssignmentIndex = uxAssignedOrganizationComboBox.SelectedIndex - 1;
			if (licenseAssignmentIndex >= 0 && licenseAssignmentIndex < DisplayedLicenses.OrganizationLicenses.Count)
			{
				Registration.ChangeOrganization(DisplayedLicenses.OrganizationLicenses[licenseAssignmentIndex].License.OrganizationID);
				RefreshAssignedLicenseList();
			}
		}

		void uxCloseButton_Click(object s, EventArgs e)
		{
			Close(DialogResult.Ok);
		}

		/// <summary>
		/// Used as the predicate when the displayed licence matching the pending organisation is
		/// looked up.
		/// </summary>
		bool IsAssignedLicense(LicenseEntry license)
		{
			return license.License.OrganizationID == Registration.PendingOrganizationId;
		}
		#endregion

		/// <summary>
		/// Row type for the flag grid. It is public so that its properties can be bound by name.
		/// </summary>
		public class FeatureFlagRow
		{
			public string Key { get; set; } = string.Empty;
			public string Value { get; set; } = string.Empty;
			public string Description { get; set; } = string.Empty;
			/// <summary>
			/// Set for each row that a higher layer precedes for the same flag id. No grid column
			/// shows it.
			/// </summary>
			public bool Flagged { get; set; }
		}
	}
}
