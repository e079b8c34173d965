using System;
using System.Diagnostics;
using ChannelPanels;

namespace App
{
	/// <summary>Program edition carried by a licence; 0 is none.</summary>
	public enum ProgramStyle
	{
		None = 0,
	}

	/// <summary>
	/// The licence state held by Logger.Current2 (= Logger.License). It gates the 1 ms tick, closing,
	/// the free-edition limits and the DAQ families. Read at start from the stored licence through
	/// LicenseReader; a key that does not verify leaves it not valid and not free.
	/// </summary>
	public class LicenseState
	{
		public bool LicenseValid;
		public bool IsFreeVersion;
		public bool IsTrial;
		public ProgramStyle EffectiveProgramStyle = ProgramStyle.None;
		/// <summary>Per DaqFamily index, whether the licence enables that family.</summary>
		public bool[] EnabledDeviceTypes = new bool[Enum.GetValues(typeof(DaqFamily)).Length];
		/// <summary>Minutes of continuous running allowed; ActivationForm.NoLimit for none.</summary>
		public int RunTimeLimitMinutes = ActivationForm.NoLimit;

		/// <summary>True once the run time (Stopwatch ticks) has reached the limit.</summary>
		public bool IsRunTimeExceeded(long runTimeTicks)
		{
			return RunTimeLimitMinutes != ActivationForm.NoLimit && runTimeTicks / Stopwatch.Frequency / 60 >= RunTimeLimitMinutes;
		}

		/// <summary>The state of the licence in LicenseSettings.xml.</summary>
		public static LicenseState FromStoredLicense()
		{
			LicenseSettingsStore store = new LicenseSettingsStore();
			store.Load();
			string key = store.GetSetting(LicenseSettingsStore.LicenseKeyKey);
			LicenseState state = new LicenseState();
			if (string.IsNullOrEmpty(key))
				return state;
			try
			{
				state.LicenseValid = new LicenseReader(new LicenseDefinition(), key).Verify();
			}
			catch (Exception e)
			{
				// A key of the wrong form, or none to check it against.
				Logger.Log("Licence key not accepted: " + e.Message + "\n");
			}
			return state;
		}
	}
}
