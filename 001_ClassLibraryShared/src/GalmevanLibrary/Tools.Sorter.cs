using System;
using System.Windows.Forms;

namespace GalmevanLibrary
{
    /// <summary>Operating system families; Vista and later are 8 and above.</summary>
    public enum OSVersion
    {
        Unknown = 0,
        Unix = 1,
        WindowsXP = 6,
        WindowsVista = 8,
        Windows7 = 9,
        Windows8 = 10,
        Windows10 = 11
    }

    /// <summary>Members of the helper library that the offline sorter (003) uses.</summary>
    public static partial class Tools
    {
        static readonly string[] siPrefixes = { "p", "n", "\u00b5", "m", "", "k", "M", "G" };

        /// <summary>
        /// Formats a value with the given number of decimals. With an SI prefix the value is scaled
        /// into 1..1000 and the prefix follows, so that a unit can be appended: 0.0015 gives "1.50 m".
        /// </summary>
        public static string formatValue(double value, int decimals, bool useSiPrefix = true)
        {
            string format = "F" + Math.Max(0, decimals);
            if (!useSiPrefix || value == 0 || double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(format);
            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
            exponent = Math.Max(-4, Math.Min(3, exponent));
            return (value / Math.Pow(1000, exponent)).ToString(format) + " " + siPrefixes[exponent + 4];
        }

        public static OSVersion GetOS()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return os.Platform == PlatformID.Unix || os.Platform == PlatformID.MacOSX ? OSVersion.Unix : OSVersion.Unknown;
            Version v = os.Version;
            if (v.Major >= 10) return OSVersion.Windows10;
            if (v.Major == 6 && v.Minor >= 2) return OSVersion.Windows8;
            if (v.Major == 6 && v.Minor == 1) return OSVersion.Windows7;
            if (v.Major == 6) return OSVersion.WindowsVista;
            return OSVersion.WindowsXP;
        }
    }

    /// <summary>
    /// The folder picker of Vista and later. The shell dialog it wraps is not on this host, so it is
    /// reported as unavailable and callers use FolderBrowserDialog; Show does the same.
    /// </summary>
    public static class DialogBrowseFolder
    {
        public static bool DialogAvailable { get { return false; } }

        public static string Show(string startFolder)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = startFolder })
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
        }
    }
}
