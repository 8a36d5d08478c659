/*
 * Holds what the native-drawn chromes share: one screen DC with its DPI, the open theme handle,
 * and a weak list of every chrome so that theme changes and window teardown can reach them. Each
 * chrome owns two memory DCs and the GDI bitmaps a subclass builds in UpdateBitmaps, run by the
 * update timer. During a transition, the transition timer invalidates the chrome until
 * transitiontime has passed. DisposeDestroyedObjects finds chromes whose NativeChromeWindow is
 * destroyed and frees their GDI handles through FreeObjects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

//Shared GDI and UxTheme state for the native chromes

namespace Keiki
{
    /// <summary>
    /// The base of the native chromes: they draw each state of a themed control into a memory
    /// DC once per size, keep the results as bitmaps, and blend two of them during a transition.
    /// </summary>
    public abstract class NativeChromeBase : Decorator
    {
        public enum AnimationSettings { Default, True, False }

        #region Interop types
        /// <summary>
        /// Sequential layout matching the Win32 RECT, so it can be passed by ref straight to the
        /// drawing calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int _Left, _Top, _Right, _Bottom;

            public int Width { get { return _Right - _Left; } }
            public int Height { get { return _Bottom - _Top; } }

            /// <summary>
            /// Because RECT is a struct, returning this gives an independent copy that the caller
            /// can Inflate without touching the original.
            /// </summary>
            public RECT Clone()
            {
                return this;
            }

            /// <summary>
            /// Grows each side outward; negative values shrink. For example, (0,0,10,10) inflated
            /// by (2,1) becomes (-2,-1,12,11), with Width 14 and Height 12.
            /// </summary>
            public void Inflate(int dx, int dy)
            {
                _Left -= dx;
                _Top -= dy;
                _Right += dx;
                _Bottom += dy;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CIEXYZ
        {
            public int ciexyzX, ciexyzY, ciexyzZ;
        }

        /// <summary>
        /// Field order and sizes must match the Win32 BITMAPV5HEADER exactly, since
        /// CreateDIBSection reads it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPV5HEADER
        {
            public uint bV5Size;
            public int bV5Width;
            public int bV5Height;
            public ushort bV5Planes;
            public ushort bV5BitCount;
            public uint bV5Compression;
            public uint bV5SizeImage;
            public int bV5XPelsPerMeter;
            public int bV5YPelsPerMeter;
            public uint bV5ClrUsed;
            public uint bV5ClrImportant;
            public uint bV5RedMask;
            public uint bV5GreenMask;
            public uint bV5BlueMask;
            public uint bV5AlphaMask;
            public uint bV5CSType;
            public CIEXYZ bV5EndpointRed, bV5EndpointGreen, bV5EndpointBlue;
            public uint bV5GammaRed;
            public uint bV5GammaGreen;
            public uint bV5GammaBlue;
            public uint bV5Intent;
            public uint bV5ProfileData;
            public uint bV5ProfileSize;
            public uint bV5Reserved;
        }

        /// <summary>
        /// Passed to AlphaBlend by value. SourceConstantAlpha scales the whole source, from 0
        /// (invisible) to 255 (opaque), which makes it the natural control for a cross-fade step.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;

            public BLENDFUNCTION(byte op, byte flags, byte alpha, byte format)
            {
                BlendOp = op;
                BlendFlags = flags;
                SourceConstantAlpha = alpha;
                AlphaFormat = format;
            }
        }

        [Flags]
        public enum FileMapProtection : uint { PageReadWrite = 0x04 }

        public enum EdgeFlags : uint { EDGE_ETCHED = 0x0006 }

        public enum BorderFlags : uint { TopLeftRightBottom = 0x000F }

        public enum ThemeProperty { TMT_TRANSITIONDURATIONS = 6000 }
        #endregion

        #region Constants
        protected const ThemeProperty TMT_TRANSITIONDURATIONS = ThemeProperty.TMT_TRANSITIONDURATIONS;
        protected const byte AC_SRC_OVER = 0x00;
        protected const uint DFC_BUTTON = 4;
        protected const uint DFCS_TRANSPARENT = 0x0800;
        protected const uint DFCS_INACTIVE = 0x0100;
        protected const uint DFCS_PUSHED = 0x0200;
        protected const uint DFCS_CHECKED = 0x0400;
        private const int TMT_TEXTCOLOR = 3803;
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;
        private const uint OBJ_BITMAP = 7;
        #endregion

        #region Shared state
        /// <summary>
        /// The screen DC, kept for the process: the chromes create their DIB sections against it.
        /// </summary>
        protected static IntPtr hdc = GetDC(IntPtr.Zero);

        /// <summary>
        /// Static initialisers run in textual order, so hdc is already set when these read it;
        /// moving them above hdc would make them query a zero handle.
        /// </summary>
        protected static double DPIX = GetDeviceCaps(hdc, LOGPIXELSX);
        protected static double DPIY = GetDeviceCaps(hdc, LOGPIXELSY);

        /// <summary>
        /// Device pixels per layout unit: 1.25 at 120 DPI.
        /// </summary>
        protected static double DPIratio = DPIX / 96.0;

        /// <summary>
        /// One handle shared by all chromes; UpdateThemeHandle swaps it, so instances must read the
        /// field each time rather than copy it.
        /// </summary>
        protected static IntPtr hTheme = IntPtr.Zero;

        /// <summary>
        /// Queried on every read, so a theme switch is seen at once without any cached flag.
        /// </summary>
        protected static bool ThemeActive { get { return IsThemeActive(); } }

        /// <summary>
        /// Every chrome made, so a theme change can redraw them and a closed window free them.
        /// </summary>
        private static readonly List<WeakReference> chromes = new List<WeakReference>();
        #endregion

        #region Instance state
        /// <summary>
        /// Created per instance in the constructor and deleted in FreeObjects; each is zeroed
        /// afterwards.
        /// </summary>
        protected IntPtr mdc, mdcTemp;
        private IntPtr defaultBitmap;
        /// <summary>
        /// FreeObjects treats a null array as empty and skips zero entries, so a chrome can be
        /// freed before any bitmaps exist or with some slots still unfilled.
        /// </summary>
        protected BitmapSource[] images;
        protected IntPtr[] hbitmaps, memsections;
        protected IntPtr transitionHbitmap, transitionMemsection;
        protected InteropBitmap transitionBitmap;
        protected SolidColorBrush transitionForegroundBrush = new SolidColorBrush();
        protected Stopwatch transitionstopwatch = new Stopwatch();
        /// <summary>
        /// Milliseconds, compared with the stopwatch's ElapsedMilliseconds in the transition tick.
        /// </summary>
        protected uint transitiontime;
        protected DispatcherTimer transitiontimer, updatetimer;
        protected Size currentbounds, oldSize;
        protected bool firstrender = true;
        #endregion

        protected NativeChromeBase()
        {
            // Both memory DCs are compatible with the shared screen DC, so bitmaps made against
            // hdc can be selected into either.
            mdc = CreateCompatibleDC(hdc);
            mdcTemp = CreateCompatibleDC(hdc);
            // The 1x1 stock bitmap that every new memory DC holds.
            defaultBitmap = GetCurrentObject(mdc, OBJ_BITMAP);

            // One frame every 33 ms until the transition time has passed; the last one draws the
            // target state. Chromes with more to do at the end put their own timer here.
            transitiontimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33.3) };
            transitiontimer.Tick += (s, e) =>
            {
                // Stopping the stopwatch freezes the elapsed time at or past transitiontime, so
                // the frame invalidated just below and any later render still see the transition
                // as finished.
                if (transitionstopwatch.ElapsedMilliseconds >= transitiontime)
                {
                    transitiontimer.Stop();
                    transitionstopwatch.Stop();
                }
                InvalidateVisual();
            };

            // Resizes restart this timer, so the bitmaps are rebuilt once the size settles.
            updatetimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            updatetimer.Tick += (s, e) =>
            {
                // The timer stops itself first, so each settled size causes exactly one rebuild.
                updatetimer.Stop();
                UpdateBitmaps();
                InvalidateVisual();
            };

            // A weak reference keeps this list from holding a chrome alive after its window drops
            // it; LiveChromes prunes dead entries.
            chromes.Add(new WeakReference(this));
        }

        protected abstract bool Animates();

        protected abstract void DrawBackground(DrawingContext dc, ref Rect bounds);

        protected abstract void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds);

        protected abstract void UpdateBitmaps();

        protected static bool IsVistaPlus()
        {
            return Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>
        /// Closes the old handle before opening a new one so handles do not pile up. When
        /// OpenThemeData fails, hTheme stays zero.
        /// </summary>
        protected static void UpdateThemeHandle()
        {
            if (hTheme != IntPtr.Zero)
            {
                CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }
            hTheme = OpenThemeData(IntPtr.Zero, "BUTTON");
        }

        /// <summary>
        /// Reopens the theme handles after a theme change; each live chrome rebuilds its bitmaps
        /// on its next render, as its handle has changed.
        /// </summary>
        public static void UpdateTheme()
        {
            NativeButtonChromeBase.UpdateThemeHandle();
            NativeEditChromeBase.UpdateThemeHandle();
            NativeComboBoxChromeBase.UpdateThemeHandle();

            // LiveChromes returns a fresh list, so only chromes still reachable are invalidated.
            foreach (var chrome in LiveChromes())
            {
                chrome.InvalidateVisual();
            }
        }

        /// <summary>
        /// Frees the GDI objects of the chromes whose window has been destroyed.
        /// </summary>
        public static void DisposeDestroyedObjects()
        {
            // Loops over the copy from LiveChromes, which is why removing entries from chromes
            // inside the loop does not disturb the enumeration.
            foreach (var chrome in LiveChromes())
            {
                var window = Window.GetWindow(chrome) as NativeChromeWindow;
                // A chrome that is not in a NativeChromeWindow, or whose window is still open,
                // keeps its objects.
                if (window != null && window.IsDestroyed)
                {
                    chrome.FreeObjects();
                    chromes.RemoveAll(reference => reference.Target == chrome);
                }
            }
        }

        /// <summary>
        /// Selects the stock bitmap back into both memory DCs: GDI does not delete a bitmap that
        /// is still selected into a DC, so the chromes call this before freeing their bitmaps.
        /// </summary>
        protected void DeselectBitmaps()
        {
            SelectObject(mdc, defaultBitmap);
            SelectObject(mdcTemp, defaultBitmap);
        }

        private static List<NativeChromeBase> LiveChromes()
        {
            // Dead entries are dropped first. Target is still checked for null below because a
            // collection can occur between the IsAlive test and the read.
            chromes.RemoveAll(reference => !reference.IsAlive);
            var live = new List<NativeChromeBase>();
            foreach (var reference in chromes)
            {
                var chrome = reference.Target as NativeChromeBase;
                if (chrome != null) live.Add(chrome);
            }
            return live;
        }

        private void FreeObjects()
        {
            // Timers stop first so no tick redraws or rebuilds with handles that are about to be
            // deleted.
            transitiontimer.Stop();
            updatetimer.Stop();
            // Deleting the DCs first releases whatever bitmaps are selected into them, so the
            // DeleteObject calls that follow can actually free those bitmaps.
            DeleteDC(mdc);
            DeleteDC(mdcTemp);
            foreach (var hbitmap in hbitmaps ?? new IntPtr[0]) if (hbitmap != IntPtr.Zero) DeleteObject(hbitmap);
            foreach (var memsection in memsections ?? new IntPtr[0]) if (memsection != IntPtr.Zero) CloseHandle(memsection);
            if (transitionHbitmap != IntPtr.Zero) DeleteObject(transitionHbitmap);
            if (transitionMemsection != IntPtr.Zero) CloseHandle(transitionMemsection);
            // Zeroing and nulling leaves nothing to delete again; a later FreeObjects sees empty
            // arrays and skips the bitmap and section frees.
            hbitmaps = memsections = null;
            transitionHbitmap = transitionMemsection = mdc = mdcTemp = IntPtr.Zero;
        }

        /// <summary>
        /// The theme's text colour for a part and state, else the system's control text colour.
        /// </summary>
        protected static SolidColorBrush GetThemedFontBrush(IntPtr theme, int part, int state)
        {
            int colorref;
            // A nonzero HRESULT, for example with no theme handle open, falls back to the system
            // control text brush.
            if (GetThemeColor(theme, part, state, TMT_TEXTCOLOR, out colorref) != 0)
            {
                return SystemColors.ControlTextBrush;
            }
            // COLORREF is 0x00BBGGRR.
            var brush = new SolidColorBrush(Color.FromRgb((byte)colorref, (byte)(colorref >> 8), (byte)(colorref >> 16)));
            // A frozen brush is immutable and can be shared across threads and elements.
            brush.Freeze();
            return brush;
        }

        #region UxTheme
        [DllImport("uxtheme.dll")]
        private static extern bool IsThemeActive();

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        protected static extern IntPtr OpenThemeData(IntPtr hWnd, string classList);

        [DllImport("uxtheme.dll")]
        protected static extern int CloseThemeData(IntPtr hTheme);

        /// <summary>
        /// Returns the theme's transition time in milliseconds for a part going from one state to
        /// another, through pdwDuration.
        /// </summary>
        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeTransitionDuration(IntPtr hTheme, int iPartId, int iStateIdFrom, int iStateIdTo, ThemeProperty iPropId, out uint pdwDuration);

        [DllImport("uxtheme.dll")]
        private static extern int GetThemeColor(IntPtr hTheme, int iPartId, int iStateId, int iPropId, out int pColor);

        [DllImport("uxtheme.dll")]
        protected static extern int DrawThemeBackground(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pRect, ref RECT pClipRect);

        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeBackgroundExtent(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pContentRect, out RECT pExtentRect);

        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeBackgroundContentRect(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pBoundingRect, out RECT pContentRect);
        #endregion

        #region GDI and User
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern IntPtr GetCurrentObject(IntPtr hdc, uint uObjectType);

        [DllImport("gdi32.dll")]
        protected static extern bool DeleteObject(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, FileMapProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        /// <summary>
        /// When hSection is a handle from CreateFileMapping, the DIB's pixels live in that section;
        /// this is why each bitmap handle here has a matching memsection handle that FreeObjects
        /// closes.
        /// </summary>
        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPV5HEADER pbmi, uint iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        /// <summary>
        /// Lives in msimg32.dll rather than gdi32.dll, and blends the source DC into the
        /// destination DC according to BLENDFUNCTION.
        /// </summary>
        [DllImport("msimg32.dll")]
        protected static extern bool AlphaBlend(IntPtr hdcDest, int xoriginDest, int yoriginDest, int wDest, int hDest, IntPtr hdcSrc, int xoriginSrc, int yoriginSrc, int wSrc, int hSrc, BLENDFUNCTION ftn);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreateSolidBrush(uint crColor);

        [DllImport("user32.dll")]
        protected static extern IntPtr GetSysColorBrush(int nIndex);

        [DllImport("user32.dll")]
        protected static extern int FillRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

        [DllImport("user32.dll")]
        protected static extern int FrameRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

        [DllImport("user32.dll")]
        protected static extern bool DrawFrameControl(IntPtr hdc, ref RECT lprc, uint uType, uint uState);

        [DllImport("user32.dll")]
        protected static extern bool DrawEdge(IntPtr hdc, ref RECT qrc, uint edge, uint grfFlags);
        #endregion
    }
}
