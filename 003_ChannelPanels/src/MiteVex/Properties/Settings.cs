using System.Configuration;

namespace MiteVex.Properties
{
	/// <summary>The application settings object; the preferences themselves are kept by PreferenceStore.</summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default { get { return defaultInstance; } }
	}
}
