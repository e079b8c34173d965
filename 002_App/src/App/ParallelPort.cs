/*
 * Exposes parallel-port registers as static properties over the native inpout32.dll read and write
 * calls, and declares two tab controls that differ only in their GraphTabControl type argument.
 * Each getter does a fresh port read, so nothing is cached.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;

using System.Xml.Serialization;

using ClassLibraryShared;

namespace App
{
    #region LPT
    static class ParallelPort
    {
        public const string DriverFileName = "inpout32.dll";

        [DllImport(DriverFileName, EntryPoint = "Inp32")]
        public static extern short Inp32([In] short address);

        [DllImport(DriverFileName, EntryPoint = "Out32")]
        public static extern void Out32([In] short address, [In] short value);

        [DllImport(DriverFileName, EntryPoint = "IsXP64Bit")]
        public static extern bool IsXP64Bit();

        [DllImport(DriverFileName, EntryPoint = "IsInpOutDriverOpen")]
        public static extern bool IsInpOutDriverOpen();

        public static bool ErrorPending
        {
            // Each status flag masks one bit of the value read from port 889. For example, a read
            // of 136 sets both ErrorPending (bit 8) and Busy (bit 128).
            get { return (Inp32(889) & 8) > 0; }
        }

        public static bool SelectIn
        {
            get { return (Inp32(889) & 16) > 0; }
        }

        public static bool PaperEmpty
        {
            get { return (Inp32(889) & 32) > 0; }
        }

        public static bool Acknowledge
        {
            get { return (Inp32(889) & 64) > 0; }
        }

        public static bool Busy
        {
            get { return (Inp32(889) & 128) > 0; }
        }

        /// <summary>
        /// Reads and writes use port 890 unmasked, so the setter replaces every control bit.
        /// </summary>
        public static short ControlRegister
        {
            get { return Inp32(890); }
            set { Out32(890, value); }
        }

        /// <summary>
        /// Write-only, so data written to port 888 cannot be read back through this class.
        /// </summary>
        public static short DataRegister
        {
            set { Out32(888, value); }
        }
    }
    #endregion LPT

    class PortReader : GraphTabControl<SortPolygonOverlay>
    {
        public PortReader() : base() { }
    }

    class PortWriter : GraphTabControl<ChannelPlot>
    {
        public PortWriter() : base() { }
    }
}
