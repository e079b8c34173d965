using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ClassLibraryShared
{
    /// <summary>
    /// The gdi32 line drawing used by the trace plots on a device context from Graphics.GetHdc.
    /// On Windows the calls go to gdi32; elsewhere (Mono) there is no gdi32, so the same calls
    /// draw with GDI+ on a Graphics made from the device context.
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

        /// <summary>
        /// Decided once per process. Every public method branches on it, so the gdi32 path and the
        /// GDI+ path are never mixed in one run.
        /// </summary>
        static readonly bool native = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>The pen every device context starts with; selecting it back ends a drawing run.</summary>
        static readonly IntPtr stockPen = new IntPtr(1);
        /// <summary>
        /// Used only off Windows. Both dictionaries and nextHandle are guarded by the lock on pens.
        /// </summary>
        static readonly Dictionary<IntPtr, Pen> pens = new Dictionary<IntPtr, Pen>();
        static readonly Dictionary<IntPtr, DeviceContext> contexts = new Dictionary<IntPtr, DeviceContext>();
        /// <summary>
        /// Starts at 2, so a created pen never equals IntPtr.Zero or stockPen (1).
        /// </summary>
        static int nextHandle = 2;

        class DeviceContext
        {
            /// <summary>
            /// A context that has not been selected into yet draws with Pens.Black, because GetPen
            /// finds no Pen for stockPen.
            /// </summary>
            public IntPtr Pen = stockPen;
            public Point Position;
            public Graphics Graphics;
        }

        /// <summary>
        /// The gdi32 calls. They sit behind methods of their own, so that Mono never binds them:
        /// it looks an entry point up when it compiles a method that calls it.
        /// </summary>
        static class Gdi32
        {
            [DllImport("gdi32.dll")]
            static extern IntPtr CreatePen(PenStyle fnPenStyle, int nWidth, uint crColor);
            [DllImport("gdi32.dll")]
            static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
            [DllImport("gdi32.dll")]
            static extern bool DeleteObject(IntPtr hObject);
            [DllImport("gdi32.dll")]
            static extern bool MoveToEx(IntPtr hdc, int x, int y, IntPtr lpPoint);
            [DllImport("gdi32.dll")]
            static extern bool LineTo(IntPtr hdc, int nXEnd, int nYEnd);
            [DllImport("gdi32.dll")]
            static extern bool Polyline(IntPtr hdc, POINT[] lppt, int cPoints);

            /// <summary>
            /// NoInlining keeps each extern call in its own method, so inlining cannot pull a gdi32
            /// entry point into a caller that also runs off Windows.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IntPtr Create(PenStyle style, int width, uint color) { return CreatePen(style, width, color); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IntPtr Select(IntPtr hdc, IntPtr obj) { return SelectObject(hdc, obj); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Delete(IntPtr obj) { return DeleteObject(obj); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Move(IntPtr hdc, int x, int y, IntPtr previous) { return MoveToEx(hdc, x, y, previous); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Line(IntPtr hdc, int x, int y) { return LineTo(hdc, x, y); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Lines(IntPtr hdc, POINT[] points, int count) { return Polyline(hdc, points, count); }
        }

        public static IntPtr CreatePen(PenStyle style, int width, uint colorRef)
        {
            if (native)
                return Gdi32.Create(style, width, colorRef);
            lock (pens)
            {
                IntPtr handle = new IntPtr(nextHandle++);
                // FromWin32 reads colorRef as a COLORREF. A width of 0 or less becomes a 1-pixel
                // pen.
                pens[handle] = new Pen(ColorTranslator.FromWin32((int)colorRef), Math.Max(1, width));
                return handle;
            }
        }

        /// <summary>Selects a pen into the device context and returns the one it replaces.</summary>
        public static IntPtr SelectObject(IntPtr hdc, IntPtr obj)
        {
            if (native)
                return Gdi32.Select(hdc, obj);
            lock (pens)
            {
                DeviceContext dc = GetContext(hdc);
                IntPtr old = dc.Pen;
                // IntPtr.Zero counts as selecting the stock pen.
                dc.Pen = obj == IntPtr.Zero ? stockPen : obj;
                if (dc.Pen == stockPen)
                {
                    // The callers select the original pen back just before ReleaseHdc.
                    if (dc.Graphics != null)
                        dc.Graphics.Dispose();
                    // Forgetting the context means a later draw on the same hdc starts over: stock
                    // pen, position (0,0), new Graphics.
                    contexts.Remove(hdc);
                }
                return old;
            }
        }

        public static bool DeleteObject(IntPtr obj)
        {
            if (native)
                return Gdi32.Delete(obj);
            lock (pens)
            {
                Pen pen;
                if (!pens.TryGetValue(obj, out pen))
                    return false;
                // Contexts still holding this handle draw in black from now on, because the lookup
                // in GetPen fails.
                pen.Dispose();
                pens.Remove(obj);
                return true;
            }
        }

        public static bool MoveToEx(IntPtr hdc, int x, int y, IntPtr previous)
        {
            if (native)
                return Gdi32.Move(hdc, x, y, previous);
            lock (pens)
            {
                // previous is ignored here; only the position is kept.
                GetContext(hdc).Position = new Point(x, y);
                return true;
            }
        }

        public static bool LineTo(IntPtr hdc, int x, int y)
        {
            if (native)
                return Gdi32.Line(hdc, x, y);
            lock (pens)
            {
                DeviceContext dc = GetContext(hdc);
                Point to = new Point(x, y);
                GetGraphics(hdc, dc).DrawLine(GetPen(dc), dc.Position, to);
                dc.Position = to;
                return true;
            }
        }

        public static bool Polyline(IntPtr hdc, POINT[] points, int count)
        {
            if (native)
                return Gdi32.Lines(hdc, points, count);
            // DrawLines needs at least two points. count must not exceed points.Length.
            if (count < 2)
                return false;
            // Copied outside the lock, which only has to cover the shared dictionaries.
            Point[] line = new Point[count];
            for (int i = 0; i < count; i++)
                line[i] = new Point(points[i].X, points[i].Y);
            lock (pens)
            {
                DeviceContext dc = GetContext(hdc);
                GetGraphics(hdc, dc).DrawLines(GetPen(dc), line);
                dc.Position = line[count - 1];
                return true;
            }
        }

        /// <summary>
        /// Callers must hold the lock on pens.
        /// </summary>
        static DeviceContext GetContext(IntPtr hdc)
        {
            DeviceContext dc;
            if (!contexts.TryGetValue(hdc, out dc))
            {
                dc = new DeviceContext();
                contexts[hdc] = dc;
            }
            return dc;
        }

        static Graphics GetGraphics(IntPtr hdc, DeviceContext dc)
        {
            // Made on the first draw and reused until the stock pen is selected back.
            if (dc.Graphics == null)
                dc.Graphics = Graphics.FromHdc(hdc);
            return dc.Graphics;
        }

        static Pen GetPen(DeviceContext dc)
        {
            Pen pen;
            return pens.TryGetValue(dc.Pen, out pen) ? pen : Pens.Black;
        }
    }
}
