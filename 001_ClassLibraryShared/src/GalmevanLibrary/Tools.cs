using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalmevanLibrary
{
    /// <summary>
    /// The maker's helper library: machine queries and small UI helpers shared by all parts.
    /// </summary>
    public static partial class Tools
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref TVITEM lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct TVITEM
        {
            public int mask;
            public IntPtr hItem;
            public int state, stateMask;
            public IntPtr pszText;
            public int cchTextMax, iImage, iSelectedImage, cChildren;
            public IntPtr lParam;
        }

        static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>Bytes of memory the process can still allocate.</summary>
        public static ulong GetAvailableVirtualMemory()
        {
            if (IsWindows)
            {
                MEMORYSTATUSEX status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                return GlobalMemoryStatusEx(ref status) ? status.ullAvailVirtual : 0;
            }
            return ReadMemInfo("MemAvailable") + ReadMemInfo("SwapFree");
        }

        /// <summary>Bytes of memory the process can address in all.</summary>
        public static ulong GetTotalVirtualMemory()
        {
            if (IsWindows)
            {
                MEMORYSTATUSEX status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                return GlobalMemoryStatusEx(ref status) ? status.ullTotalVirtual : 0;
            }
            return ReadMemInfo("MemTotal") + ReadMemInfo("SwapTotal");
        }

        static ulong ReadMemInfo(string key)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
                if (line.StartsWith(key + ":"))
                    return ulong.Parse(line.Substring(key.Length + 1).Trim().Split(' ')[0]) * 1024UL;
            return 0;
        }

        /// <summary>Removes the check box of one tree node (TVM_SETITEM with a zero state image).</summary>
        public static void HideCheckBox(TreeView tvw, TreeNode node)
        {
            if (!IsWindows)
                return; // Mono's TreeView draws check boxes itself and has no per-node state image.
            const int TVIF_STATE = 0x8, TVIS_STATEIMAGEMASK = 0xF000, TVM_SETITEM = 0x1100 + 63;
            TVITEM tvi = new TVITEM { hItem = node.Handle, mask = TVIF_STATE, stateMask = TVIS_STATEIMAGEMASK, state = 0 };
            SendMessage(tvw.Handle, TVM_SETITEM, IntPtr.Zero, ref tvi);
        }
    }
}
