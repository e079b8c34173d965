/*
 * Holds fixed station settings: display text, retry limits, timeouts, buffer sizes and audio
 * rates, along with one shared Font created when the class is first used. DisplayBufferDuration is
 * the only member that reads program preferences, and it does so on every access.
 */
namespace App
{
	static class StationDefaults
	{
		public static System.Drawing.Font DisplayFont = new System.Drawing.Font("Courier New", 8, System.Drawing.FontStyle.Regular);

		public const int ZeroValue = 0;
		public const int OneValue = 1;
		public const string NoSessionText = "--- No session running ---";
		public const string RemoteControlledText = "Remotely controlled (Med-PC)";
		public const int MaxLineLength = 32;
		public const int MaxRetries = 8;
		public const string StationPrefix = "Station ";
		public const string StationWord = "station";
		public const double DefaultRate = 1.0;
		/// <summary>
		/// Written in exponent form, this equals 125000.0.
		/// </summary>
		public const double ClockFrequency = 125e3;
		public const int MaxTicks = 100000;
		public const double DefaultGain = 25.0;
		public const int MaxSamples = 100000;
		/// <summary>
		/// PortCount is 4, BlockSize 16, BufferSize 128 and QueueSize 256; each size builds on the
		/// product before it.
		/// </summary>
		public const int PortCount = 2 * 2;
		public const int ChannelCount = 2;
		public const int BlockSize = 8 * 2;
		public const int BufferSize = 8 * 2 * 8;
		public const int QueueSize = 8 * 2 * 8 * 2;
		public const int HistorySize = 256;
		public const int PollLimit = 10000;
		public const int RetryDelay = 4;
		public const int ResponseTimeout = 150;
		public const int CommandTimeout = 10000;
		public const int PollInterval = 1000;
		public const int SampleRate = 44100;
		public const int ReadChunkSize = 2048;
		public const int BitsPerSample = 8;
		public const int PlaybackRate = 44100;
		public const int StereoChannels = 2;
		public const int SessionMinutes = 30;

		/// <summary>
		/// The display buffer's length in milliseconds: a fixed 5.0 in USV mode, else the stored
		/// preference.
		/// </summary>
		public static double DisplayBufferDuration
		{
			get
			{
				// Preferences are read on each get, so a changed setting takes effect at the next
				// access.
				bool usvMode = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode);
				if (usvMode) return 5.0;
				// The stored millisecond value is returned as a double.
				return ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DisplayBufferDurationMilliseconds);
			}
		}
	}
}
