using System;
using System.Drawing;
using System.Windows.Forms;
using Licensing;

namespace App
{
	/// <summary>
	/// Shows the licence state while the program is not licensed and offers activation: the
	/// customer name and key go to ActivationForm; a licence XML file can be loaded to fill them.
	/// </summary>
	class LicenseStatusForm : Form
	{
		/// <summary>The product ID ActivationForm writes into the licence.</summary>
		const int ProductId = 800;

		readonly LicenseSettingsStore store = new LicenseSettingsStore();
		readonly Label stateLabel = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6) };
		readonly TextBox customerBox = new TextBox { Width = 300 };
		readonly TextBox keyBox = new TextBox { Width = 300 };
		readonly Label progressLabel = new Label { AutoSize = true };

		public LicenseStatusForm()
		{
			Text = "Licence";
			ClientSize = new Size(440, 210);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;

			Button activateButton = new Button { Text = "Activate", Width = 100 };
			Button importButton = new Button { Text = "Load licence file...", Width = 140 };
			activateButton.Click += (s, e) => ActivateLicense(customerBox.Text.Trim(), keyBox.Text.Trim());
			importButton.Click += (s, e) => ImportLicense();

			TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(6) };
			fields.Controls.Add(new Label { Text = "Customer name", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
			fields.Controls.Add(customerBox, 1, 0);
			fields.Controls.Add(new Label { Text = "Licence key", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
			fields.Controls.Add(keyBox, 1, 1);
			fields.Controls.Add(progressLabel, 0, 2);
			fields.SetColumnSpan(progressLabel, 2);
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
			buttons.Controls.Add(activateButton);
			buttons.Controls.Add(importButton);
			Controls.Add(fields);
			Controls.Add(buttons);
			Controls.Add(stateLabel);

			store.Load();
			customerBox.Text = store.GetSetting(LicenseSettingsStore.CustomerNameKey) ?? "";
			keyBox.Text = store.GetSetting(LicenseSettingsStore.LicenseKeyKey) ?? "";
			ShowState();
		}

		/// <summary>Opens the window over the main window when the licence is neither valid nor free.</summary>
		public static void ShowWhileUnlicensed(Form owner)
		{
			if (Logger.Current2.LicenseValid || Logger.Current2.IsFreeVersion)
				return;
			owner.Shown += (s, e) =>
			{
				Logger.LicenseStatusForm = new LicenseStatusForm();
				Logger.LicenseStatusForm.Show(owner);
			};
		}

		void ShowState()
		{
			LicenseState state = Logger.Current2;
			if (state != null && state.LicenseValid)
				stateLabel.Text = "This copy is licensed.";
			else if (state != null && state.IsFreeVersion)
				stateLabel.Text = "Free version.";
			else
				stateLabel.Text = "This copy is not licensed: acquisition and sessions stay off until it is activated.";
		}

		/// <summary>
		/// Runs the activation dialog; on success the key is stored, and the licence state is read
		/// again from the stored licence.
		/// </summary>
		public void ActivateLicense(string customerName, string key)
		{
			ActivationForm activation = new ActivationForm(Text, key, customerName, new LicenseInfo(), ProductId,
				store.UseLocalHost, status => progressLabel.Text = status);
			if (activation.Succeeded)
			{
				store.SetSetting(LicenseSettingsStore.CustomerNameKey, customerName);
				store.SetSetting(LicenseSettingsStore.LicenseKeyKey, activation.LicenseKey ?? key);
				store.SetSetting(LicenseSettingsStore.ActivationTokenKey, activation.ActivationToken ?? "");
				store.Save();
			}
			Logger.Current2 = LicenseState.FromStoredLicense();
			ShowState();
		}

		void ImportLicense()
		{
			if (!store.ImportLicenseFile())
			{
				store.Load();
				return;
			}
			customerBox.Text = store.GetSetting(LicenseSettingsStore.CustomerNameKey) ?? customerBox.Text;
			keyBox.Text = store.GetSetting(LicenseSettingsStore.LicenseKeyKey) ?? keyBox.Text;
			store.Load();
		}
	}
}
