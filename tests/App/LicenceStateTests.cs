using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using Xunit;

namespace Tests
{
	/// <summary>The licence state, its stored licence and activation, as the licence window runs them.</summary>
	public class LicenceStateTests : IDisposable
	{
		readonly string settingsFile;
		readonly string savedSettings;

		public LicenceStateTests()
		{
			ProgramPreferences.Initialize();
			settingsFile = Path.Combine(ProgramPreferences.EnsureConfigFolder(), "LicenseSettings.xml");
			savedSettings = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
			File.Delete(settingsFile);
			Logger.Current2 = LicenseState.FromStoredLicense();
		}

		public void Dispose()
		{
			if (savedSettings != null)
				File.WriteAllText(settingsFile, savedSettings);
			else
				File.Delete(settingsFile);
		}

		/// <summary>
		/// The licence window's ActivateLicense goes through ActivationForm to the licensing stand-in, which
		/// refuses (the retries, then the refusal message, closed here): nothing is stored and the
		/// state stays not valid and not free.
		/// </summary>
		[Fact]
		public void ActivationIsRefusedAndStateStaysUnlicensed()
		{
			Timer closer = new Timer { Interval = 200 };
			int messagesClosed = 0;
			closer.Tick += (s, e) =>
			{
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
				{
					messagesClosed++;
					box.Close();
				}
			};
			closer.Start();
			using (LicenseStatusForm window = new LicenseStatusForm())
				window.ActivateLicense("Test Lab", "ABCDE-FGHIJ-KLMNO-PQRST-UVWX2");
			closer.Stop();

			Assert.Equal(1, messagesClosed);
			Assert.False(Logger.Current2.LicenseValid);
			Assert.False(Logger.Current2.IsFreeVersion);
			Assert.False(File.Exists(settingsFile));
		}

		/// <summary>
		/// A licence saved by LicenseSettingsStore is read back by a new store, and the start-up
		/// state read from it does not pass a key that does not verify.
		/// </summary>
		[Fact]
		public void StoredLicenceReadsBack()
		{
			LicenseSettingsStore store = new LicenseSettingsStore();
			store.Load();
			store.SetSetting(LicenseSettingsStore.CustomerNameKey, "Test Lab");
			store.SetSetting(LicenseSettingsStore.LicenseKeyKey, "ABCDE-FGHIJ-KLMNO-PQRST-UVWX2");
			store.Save();

			LicenseSettingsStore reread = new LicenseSettingsStore();
			reread.Load();
			Assert.Equal("Test Lab", reread.GetSetting(LicenseSettingsStore.CustomerNameKey));
			Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST-UVWX2", reread.GetSetting(LicenseSettingsStore.LicenseKeyKey));
			Assert.True(reread.UseLocalHost);

			LicenseState state = LicenseState.FromStoredLicense();
			Assert.False(state.LicenseValid);
			Assert.False(state.IsFreeVersion);
		}
	}
}
