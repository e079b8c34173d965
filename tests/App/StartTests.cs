using System.Linq;
using System.Threading;
using System.Windows.Forms;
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
		public void UsvModeStoredInThePreferencesIsReadAtTheNextStart()
		{
			ProgramPreferences.Initialize();
			try
			{
				// The mode changes the stations, so it is stored now and read at the next start.
				Assert.True(ProgramPreferences.SetBoolean(ProgramPreferences.PreferenceBoolean.USVmode, true));
				Assert.False(ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode));
				ProgramPreferences.LoadPreferences();
				Assert.True(ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode));
			}
			finally
			{
				ProgramPreferences.SetBoolean(ProgramPreferences.PreferenceBoolean.USVmode, false);
				ProgramPreferences.LoadPreferences();
			}
		}

		[Fact]
		public void TimingOffsetsOpenOnTheSelectedStationAgainstTheTimingSource()
		{
			ProgramPreferences.Initialize();
			ChannelHub.BoxSessions = new BasicParser[0];
			ProgramPreferences.FirstRun = false;
			ProgramPreferences.BoxCount = 2;
			var map = new DaqMap(2);
			map.SetDevice(0, 0, 0, 0, 4, false);
			Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
			Logger.Current2 = LicenseState.FromStoredLicense();
			Logger.SplashScreen = Logger.AuxForm = new SplashForm();
			try
			{
				using (var form = new MainForm())
				{
					// The second station's session starts after the first's: its clock is behind.
					Thread.Sleep(20);
					Clock.ResetStation(1);
					ChannelHub.SelectedBox = 1;
					var view = (ToolStripMenuItem)form.MainMenuStrip.Items[1];
					view.DropDownItems.OfType<ToolStripItem>().Single(i => i.Text == "Timing offsets...").PerformClick();
					var timing = (TimingSource)typeof(MainForm).GetField("timingSource", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
					Assert.Equal(ProgramPreferences.FirstBoxId.Value + 1, (int)timing.OffsetUpDown.Value);
					Assert.Equal(ProgramPreferences.FirstBoxId.Value, (int)timing.BoxNumber.Value);
					Thread.Sleep(150);
					Application.DoEvents(); // the window's clock refresh
					Assert.Contains("Offset: -", timing.Controls[timing.Controls.Count - 1].Text);
					timing.Hide();
				}
			}
			finally
			{
				ProgramPreferences.BoxCount = 1;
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
