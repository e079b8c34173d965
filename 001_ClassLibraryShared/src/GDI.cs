using System;
using System.Runtime.InteropServices;

namespace ClassLibraryShared
{
    /// <summary>
    /// gdi32 line drawing used by the plot panels when fast native drawing is chosen. Windows only:
    /// under Mono the panels keep to their System.Drawing path.
    /// </summary>
    public static class GDI
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        public enum PenStyle
        {
            PS_SOLID = 0,
            PS_COSMETIC = 0x00000000,
            PS_GEOMETRIC = 0x00010000
        }

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreatePen(PenStyle fnPenStyle, int nWidth, uint crColor);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool MoveToEx(IntPtr hdc, int x, int y, IntPtr lpPoint);

        [DllImport("gdi32.dll")]
        public static extern bool LineTo(IntPtr hdc, int nXEnd, int nYEnd);

        [DllImport("gdi32.dll")]
        public static extern bool Polyline(IntPtr hdc, POINT[] lppt, int cPoints);
    }
}
