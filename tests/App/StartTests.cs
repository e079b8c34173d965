using App;
using MiteVex.DataStructures;
using MiteVex.Library;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The program's start as Program.Main runs it: preferences, the licence state from the stored
	/// licence, the splash, and the main window, whose constructor detects the hardware and builds
	/// the stations.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void StartBuildsMainWindowAndUnlicensedTickDoesNoWork()
		{
			ProgramPreferences.Initialize();
			// A fresh start: no stations from an earlier window.
			ChannelHub.BoxSessions = new BasicParser[0];
			// Not a first run, and a saved hardware setup (one box on the simulated device): the
			// first-run notices and the setup prompt are modal boxes.
			ProgramPreferences.FirstRun = false;
			var map = new DaqMap(1);
			map.DaqBoxDescriptorArray[0] = new DaqMap.DaqBoxDescriptor(0, 0, 0, 32, false);
			Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
			Logger.Current2 = LicenseState.FromStoredLicense();
			var splash = new SplashForm();
			Logger.SplashScreen = Logger.AuxForm = splash;
			splash.Show();

			using (var form = new MainForm())
			{
				Assert.False(form.restartRequired);
				Assert.False(splash.ApplicationExiting);
				Assert.NotNull(ChannelHub.AppSession);
				// One parser per station, shared with the hub; the splash was closed at the end.
				Assert.Equal(ProgramPreferences.BoxCount, ChannelHub.Parsers.Length);
				Assert.Null(Logger.AuxForm);
				Assert.True(splash.IsDisposed);
				Assert.Equal(5, form.MainMenuStrip.Items.Count);

				// Unlicensed, the 1 ms tick returns at the licence check: not even its slice-time
				// bookkeeping runs.
				Assert.False(Logger.Current2.LicenseValid || Logger.Current2.IsFreeVersion);
				var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				typeof(MainForm).GetMethod("OnSliceTick", flags).Invoke(form, new object[] { null, System.EventArgs.Empty });
				Assert.Equal(0d, (double)typeof(MainForm).GetField("lastSliceTime", flags).GetValue(form));
			}
		}

		[Fact]
		public void NoStoredLicenceIsNotValidAndNotFree()
		{
			LicenseState state = LicenseState.FromStoredLicense();
			Assert.False(state.LicenseValid);
			Assert.False(state.IsFreeVersion);
		}
	}
}
