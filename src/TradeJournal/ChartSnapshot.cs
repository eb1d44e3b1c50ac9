/*
 * Finds open NinjaTrader chart windows showing a given instrument and saves each one as a PNG
 * image in the journal's screenshot folder. CaptureAll asks FindChartWindows for matching windows,
 * then runs Capture on each one. Capture gets an image from GrabWindow, may crop it to the plot
 * area, and writes it under a unique file name. GrabWindow tries NinjaTrader's own screenshot
 * first, then GDI capture of raw BGRA pixels, which ToBitmap turns into a frozen BitmapSource. Any
 * WPF object is read through its own Dispatcher, and failures are logged and returned as
 * SnapshotResult.Error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Captures the open NinjaTrader chart window(s) to PNG.
    ///
    /// Strategy order per chart window:
    ///  1. GetScreenshot(ChartAreaOnly/WholeWindow) on the UI thread.
    ///  2. PrintWindow(hwnd, DC, PW_RENDERFULLCONTENT).
    ///  3. BitBlt from the screen DC — last resort.
    /// </summary>
    public static class ChartSnapshot
    {
        #region Win32

        /// <summary>
        /// Win32 values used by PrintWindow, GetDIBits and BitBlt. SRCCOPY and CAPTUREBLT are OR-ed
        /// into one raster operation in CaptureBits, and the unchecked casts let them be stored as
        /// int.
        /// </summary>
        private const uint PW_RENDERFULLCONTENT = 2;
        private const int BI_RGB = 0;
        private const uint DIB_RGB_COLORS = 0;
        private const int SRCCOPY = unchecked((int)0x00CC0020);
        private const int CAPTUREBLT = unchecked((int)0x40000000);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdcDest, int x, int y, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            /// <summary>
            /// Filled by GetWindowRect in screen pixels; Right and Bottom lie just past the window,
            /// so Right - Left gives the width.
            /// </summary>
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public uint bmiColor0, bmiColor1, bmiColor2;
        }

        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint start, uint scanLines,
            byte[] bits, ref BITMAPINFO bmi, uint usage);

        #endregion

        /// <summary>
        /// Holds one matched chart window, as read on its UI thread: its handle, its screen bounds,
        /// and the plot rectangle relative to those bounds. The GDI capture and crop steps use it
        /// later without touching WPF again.
        /// </summary>
        private class ChartTarget
        {
            public Chart Window;
            public IntPtr Handle;
            public bool IsMinimized;
            /// <summary>
            /// Window position and size in screen pixels, from GetWindowRect. CaptureBits and
            /// ChartAreaRect rely on these values.
            /// </summary>
            public int X;
            public int Y;
            public int Width;
            public int Height;
            /// <summary>Chart data area rectangle relative to the hwnd, in screen pixels.</summary>
            public Int32Rect ChartAreaInWindow;
            public string Title;
        }

        /// <summary>
        /// Returns one result per captured window, or a single result carrying an error if no chart
        /// matches. The list always has at least one entry.
        /// </summary>
        public static List<SnapshotResult> CaptureAll(string instrumentFullName, string masterInstrument, JournalSettings settings, string fileStem)
        {
            var results = new List<SnapshotResult>();
            var targets = FindChartWindows(instrumentFullName, masterInstrument, settings);

            if (targets.Count == 0)
            {
                results.Add(new SnapshotResult { Error = "No open chart found for " + instrumentFullName });
                return results;
            }

            // FindChartWindows puts non-minimized windows first, so taking only the first target
            // picks a visible chart whenever one exists.
            if (!settings.CaptureAllMatchingCharts)
                targets = targets.GetRange(0, 1);

            for (int i = 0; i < targets.Count; i++)
            {
                // A title suffix is added only when several windows are captured. For example, two
                // charts with stem "T1" become "T1_ES_1_Minute" and "T1_NQ_1_Minute", while a
                // single chart stays "T1".
                string stem = targets.Count > 1 ? fileStem + "_" + Sanitize(ShortTitle(targets[i].Title, i)) : fileStem;
                results.Add(Capture(targets[i], settings, stem));
            }

            return results;
        }

        private static string ShortTitle(string title, int index)
        {
            // Drops the "Chart - " caption prefix and caps the result at 28 characters. An empty
            // title becomes the 1-based position, so the third untitled window gives "3".
            string t = (title ?? string.Empty).Replace("Chart - ", string.Empty).Trim();
            if (t.Length == 0) return (index + 1).ToString(CultureInfo.InvariantCulture);
            return t.Length <= 28 ? t : t.Substring(0, 28);
        }

        private static SnapshotResult Capture(ChartTarget target, JournalSettings settings, string fileStem)
        {
            SnapshotResult result = new SnapshotResult();
            try
            {
                bool gotNinjaScreenshot;
                BitmapSource bmp = GrabWindow(target, settings, out gotNinjaScreenshot);
                if (bmp == null)
                {
                    result.Error = target.IsMinimized ? "Chart window was minimized and could not be rendered" : "Chart window capture returned no image";
                    return result;
                }

                // NinjaTrader screenshot already has the right framing.
                if (!gotNinjaScreenshot && settings.Mode == SnapshotMode.ChartAreaOnly && !IsEmptyRect(target.ChartAreaInWindow))
                {
                    var cropped = CropSafe(bmp, target.ChartAreaInWindow);
                    if (cropped != null) bmp = cropped;
                }

                Directory.CreateDirectory(settings.ResolvedScreenshotFolder);
                string path = Path.Combine(settings.ResolvedScreenshotFolder, Sanitize(fileStem) + ".png");
                // Existing files are never overwritten; MakeUnique adds a numeric or random suffix
                // instead.
                path = MakeUnique(path);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    encoder.Save(fs);

                result.Path = path;
            }
            catch (Exception ex)
            {
                // Any failure in grabbing, cropping or writing ends up here, so the caller gets a
                // result with Error set and no exception.
                result.Error = ex.Message;
                JournalStore.Log("Snapshot failed: " + ex);
            }
            return result;
        }

        private static List<ChartTarget> FindChartWindows(string instrumentFullName, string masterInstrument, JournalSettings settings)
        {
            var all = SnapshotWindowList();
            var result = new List<ChartTarget>();
            foreach (var window in all)
            {
                Chart chartWindow = window as Chart;
                if (chartWindow == null) continue;

                ChartTarget target = null;
                // All WPF reads run on the chart's own Dispatcher. The result comes back through
                // the captured target variable, which stays null if the probe returns early,
                // throws, or times out.
                InvokeOn(chartWindow, () =>
                {
                    try
                    {
                        if (!chartWindow.IsVisible) return;
                        ChartControl matchingControl = null;
                        foreach (ChartControl cc in FindVisualChildren<ChartControl>(chartWindow))
                        {
                            if (cc.Instrument == null || !cc.IsVisible) continue;
                            // Matches on the full instrument name, ignoring case. When
                            // MatchByMasterInstrument is set, it falls back to the master
                            // instrument name, so a different contract month of the same master
                            // can also match.
                            bool match = string.Equals(cc.Instrument.FullName, instrumentFullName, StringComparison.OrdinalIgnoreCase);
                            if (!match && settings.MatchByMasterInstrument && cc.Instrument.MasterInstrument != null)
                                match = string.Equals(cc.Instrument.MasterInstrument.Name, masterInstrument, StringComparison.OrdinalIgnoreCase);
                            // Only the first visible matching ChartControl in the visual tree is
                            // used to measure the plot area.
                            if (match) { matchingControl = cc; break; }
                        }
                        if (matchingControl == null) return;

                        IntPtr handle = new WindowInteropHelper(chartWindow).Handle;
                        if (handle == IntPtr.Zero) return;
                        RECT rect;
                        if (!GetWindowRect(handle, out rect)) return;

                        target = new ChartTarget
                        {
                            Window = chartWindow,
                            Handle = handle,
                            IsMinimized = IsIconic(handle),
                            X = rect.Left,
                            Y = rect.Top,
                            Width = rect.Right - rect.Left,
                            Height = rect.Bottom - rect.Top,
                            Title = chartWindow.Caption ?? string.Empty
                        };
                        // This is set after the initializer because ChartAreaRect subtracts
                        // target.X and target.Y, which must already hold the window origin.
                        target.ChartAreaInWindow = ChartAreaRect(matchingControl, target);
                    }
                    catch (Exception ex) { JournalStore.Log("Chart probe failed: " + ex.Message); }
                });

                if (target != null) result.Add(target);
            }

            // Prefer non-minimized windows, but still return minimized ones.
            var visible = new List<ChartTarget>();
            var minimized = new List<ChartTarget>();
            foreach (var t in result) { if (t.IsMinimized) minimized.Add(t); else visible.Add(t); }
            // The result is stable: visible windows keep their enumeration order, and minimized
            // ones follow in their own order.
            visible.AddRange(minimized);
            return visible;
        }

        /// <summary>Chart data area in window-relative coordinates (DIB/PrintWindow space).</summary>
        private static Int32Rect ChartAreaRect(ChartControl chartControl, ChartTarget target)
        {
            try
            {
                // An unmeasured or collapsed control gives an empty rectangle, which makes callers
                // fall back to the whole window.
                if (chartControl.ActualWidth <= 0 || chartControl.ActualHeight <= 0) return Int32Rect.Empty;
                Point topLeft = chartControl.PointToScreen(new Point(0, 0));
                Point bottomRight = chartControl.PointToScreen(new Point(chartControl.ActualWidth, chartControl.ActualHeight));
                // Screen coordinates are turned into window-relative ones. For example, a control
                // top-left at screen (1210, 345) in a window at (1200, 300) gives x = 10 and y =
                // 45.
                int x = (int)Math.Round(topLeft.X) - target.X;
                int y = (int)Math.Round(topLeft.Y) - target.Y;
                int w = (int)Math.Round(bottomRight.X - topLeft.X);
                int h = (int)Math.Round(bottomRight.Y - topLeft.Y);
                return new Int32Rect(x, y, w, h);
            }
            catch { return Int32Rect.Empty; }
        }

        private static bool IsEmptyRect(Int32Rect r) { return r.Width <= 0 || r.Height <= 0; }

        /// <summary>
        /// Copies NinjaTrader.Core.Globals.AllWindows on the Dispatcher thread with a small
        /// retry loop, since enumerating it can throw InvalidOperationException while
        /// windows are being registered or unregistered.
        /// </summary>
        private static List<Window> SnapshotWindowList()
        {
            List<Window> copy = new List<Window>();
            Action grab = () =>
            {
                // Tries up to three times, and each attempt starts from a cleared list. Only
                // InvalidOperationException is retried; any other exception passes to the caller.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        copy.Clear();
                        copy.AddRange(Globals.AllWindows);
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            };

            System.Windows.Application appRef = System.Windows.Application.Current;
            // Globals.AllWindows is read on the application Dispatcher thread. The call runs
            // inline when already on that thread or when there is no WPF application.
            if (appRef != null && !appRef.Dispatcher.CheckAccess())
                appRef.Dispatcher.Invoke(grab);
            else
                grab();

            return copy;
        }

        private static void InvokeOn(Window window, Action action)
        {
            try
            {
                // Waits up to five seconds for a busy UI thread. Timeouts and exceptions are
                // logged and swallowed, so callers must treat unchanged closure variables as
                // failure.
                if (window.Dispatcher.CheckAccess()) action();
                else window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, TimeSpan.FromSeconds(5), action);
            }
            catch (Exception ex) { JournalStore.Log("Dispatcher invoke failed: " + ex.Message); }
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order and keeps descending below a match, so nested
        /// controls of type T are also returned.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T typed = child as T;
                if (typed != null) yield return typed;
                foreach (T descendant in FindVisualChildren<T>(child)) yield return descendant;
            }
        }

        #region GrabWindow

        private static BitmapSource GrabWindow(ChartTarget target, JournalSettings settings, out bool renderedByNinjaTrader)
        {
            renderedByNinjaTrader = false;

            BitmapSource fromNinja = TryNinjaTraderScreenshot(target, settings);
            if (fromNinja != null)
            {
                renderedByNinjaTrader = true;
                return fromNinja;
            }

            // A minimized window has nothing on screen to blit and usually renders nothing through
            // PrintWindow, so GDI capture is skipped for it.
            if (target.IsMinimized) return null;

            // PrintWindow is tried before the screen blit because it draws the window itself,
            // while BitBlt copies whatever is on screen at those coordinates, including
            // overlapping windows.
            byte[] printWindow = CaptureBits(target, true);
            if (printWindow != null && !ChartAreaLooksBlank(printWindow, target))
                return ToBitmap(printWindow, target.Width, target.Height);

            byte[] screen = CaptureBits(target, false);
            if (screen != null && !ChartAreaLooksBlank(screen, target))
                return ToBitmap(screen, target.Width, target.Height);

            // If both GDI images look blank, a blank image is still returned, and the PrintWindow
            // one is preferred over the screen one.
            byte[] fallback = printWindow ?? screen;
            return fallback != null ? ToBitmap(fallback, target.Width, target.Height) : null;
        }

        private static BitmapSource TryNinjaTraderScreenshot(ChartTarget target, JournalSettings settings)
        {
            if (target.Window == null) return null;
            // ChartAreaOnly asks NinjaTrader for just the chart; every other mode asks for the
            // whole window.
            ShareScreenshotType screenshotType = settings.Mode == SnapshotMode.ChartAreaOnly
                ? ShareScreenshotType.Chart : ShareScreenshotType.Window;

            BitmapSource captured = null;
            InvokeOn(target.Window, () =>
            {
                try
                {
                    var rtb = target.Window.GetScreenshot(screenshotType, null);
                    if (rtb == null) return;
                    // Freezing lets the image created on the chart's UI thread be encoded later on
                    // the calling thread.
                    rtb.Freeze();
                    captured = rtb;
                }
                catch (Exception ex) { JournalStore.Log("GetScreenshot failed: " + ex.Message); }
            });
            return captured;
        }

        private static byte[] CaptureBits(ChartTarget target, bool usePrintWindow)
        {
            // Width and height are clamped to at least 1 so GDI never gets a zero-sized bitmap
            // request.
            int w = Math.Max(1, target.Width);
            int h = Math.Max(1, target.Height);

            IntPtr screenDc = IntPtr.Zero;
            IntPtr memDc = IntPtr.Zero;
            IntPtr bmp = IntPtr.Zero;
            IntPtr oldBmp = IntPtr.Zero;

            try
            {
                // The screen DC is used only as the template for the memory DC and bitmap, and as
                // the BitBlt source.
                screenDc = GetDC(IntPtr.Zero);
                if (screenDc == IntPtr.Zero) return null;

                memDc = CreateCompatibleDC(screenDc);
                if (memDc == IntPtr.Zero) return null;

                bmp = CreateCompatibleBitmap(screenDc, w, h);
                if (bmp == IntPtr.Zero) return null;

                oldBmp = SelectObject(memDc, bmp);

                bool ok;
                if (usePrintWindow)
                    ok = PrintWindow(target.Handle, memDc, PW_RENDERFULLCONTENT);
                else
                    ok = BitBlt(memDc, 0, 0, w, h, screenDc, target.X, target.Y, SRCCOPY | CAPTUREBLT);

                if (!ok) return null;

                // The bitmap is deselected before GetDIBits, which requires that the bitmap not be
                // selected into a DC. Clearing oldBmp keeps the finally block from selecting it a
                // second time.
                SelectObject(memDc, oldBmp);
                oldBmp = IntPtr.Zero;

                BITMAPINFO bmi = new BITMAPINFO();
                bmi.bmiHeader.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                bmi.bmiHeader.biWidth = w;
                // A negative height asks for top-down rows, so row 0 is the top of the window, as
                // BitmapSource.Create expects.
                bmi.bmiHeader.biHeight = -h;     // top-down
                bmi.bmiHeader.biPlanes = 1;
                bmi.bmiHeader.biBitCount = 32;
                bmi.bmiHeader.biCompression = BI_RGB;

                // At 32 bits per pixel, rows need no padding; an 800×600 window needs 800 * 4 *
                // 600 = 1,920,000 bytes.
                byte[] bits = new byte[w * 4 * h];
                int scan = GetDIBits(memDc, bmp, 0, (uint)h, bits, ref bmi, DIB_RGB_COLORS);
                return scan == 0 ? null : bits;
            }
            catch (Exception ex)
            {
                JournalStore.Log((usePrintWindow ? "PrintWindow" : "Screen") + " capture failed: " + ex.Message);
                return null;
            }
            finally
            {
                // GDI objects are released in reverse order of creation, on every exit path
                // including the early returns.
                if (oldBmp != IntPtr.Zero) SelectObject(memDc, oldBmp);
                if (bmp != IntPtr.Zero) DeleteObject(bmp);
                if (memDc != IntPtr.Zero) DeleteDC(memDc);
                if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        private static BitmapSource ToBitmap(byte[] bits, int width, int height)
        {
            try
            {
                // Bgr32 ignores the fourth byte of each pixel, so whatever GDI leaves in the alpha
                // slot has no effect. The stride is width * 4, matching CaptureBits.
                BitmapSource src = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bits, width * 4);
                src.Freeze();
                return src;
            }
            catch (Exception ex)
            {
                JournalStore.Log("Bitmap conversion failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>True if the chart plot area (not the toolbar) is a single flat color.</summary>
        private static bool ChartAreaLooksBlank(byte[] bits, ChartTarget target)
        {
            Int32Rect area = target.ChartAreaInWindow;
            // With no measured plot area the whole window is tested. Otherwise the area is clipped
            // to the window bounds.
            int x0 = 0, y0 = 0, x1 = target.Width, y1 = target.Height;
            if (!IsEmptyRect(area))
            {
                x0 = Math.Max(0, area.X);
                y0 = Math.Max(0, area.Y);
                x1 = Math.Min(target.Width, area.X + area.Width);
                y1 = Math.Min(target.Height, area.Y + area.Height);
            }
            return RegionIsUniform(bits, target.Width, target.Height, x0, y0, x1, y1);
        }

        private static bool RegionIsUniform(byte[] bits, int width, int height, int x0, int y0, int x1, int y1)
        {
            try
            {
                // Regions under 8 pixels on either side count as blank, which pushes GrabWindow to
                // its next strategy.
                if (x1 - x0 < 8 || y1 - y0 < 8) return true;
                int stride = width * 4;
                // The reference colour is the pixel at the centre of the region. Only the blue,
                // green and red bytes are compared.
                int idx = ((y0 + y1) / 2) * stride + ((x0 + x1) / 2) * 4;
                byte b0 = bits[idx], g0 = bits[idx + 1], r0 = bits[idx + 2];

                // Samples about a 24×24 grid. For example, a 480×300 area gives stepX = 20 and
                // stepY = 12, about 600 reads.
                int stepX = Math.Max(1, (x1 - x0) / 24);
                int stepY = Math.Max(1, (y1 - y0) / 24);
                for (int y = y0; y < y1; y += stepY)
                {
                    for (int x = x0; x < x1; x += stepX)
                    {
                        int i = y * stride + x * 4;
                        if (i < 0 || i + 2 >= bits.Length) continue;
                        if (bits[i] != b0 || bits[i + 1] != g0 || bits[i + 2] != r0) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        private static BitmapSource CropSafe(BitmapSource source, Int32Rect rect)
        {
            try
            {
                int x = Math.Max(0, rect.X);
                int y = Math.Max(0, rect.Y);
                // Width and height are limited to what remains of the bitmap after clamping. A
                // rectangle at x = 100 with width 900 on a 950-pixel image gives a width of 850.
                int width = Math.Min(rect.Width, source.PixelWidth - x);
                int height = Math.Min(rect.Height, source.PixelHeight - y);
                // Crops smaller than 20 pixels on either side are refused with null, and Capture
                // then keeps the uncropped image.
                if (width < 20 || height < 20) return null;
                CroppedBitmap cropped = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
                cropped.Freeze();
                return cropped;
            }
            catch (Exception ex)
            {
                JournalStore.Log("Crop failed: " + ex.Message);
                return null;
            }
        }

        #endregion

        private static string Sanitize(string name)
        {
            StringBuilder sb = new StringBuilder();
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in name ?? string.Empty)
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c);
            string clean = sb.ToString();
            return clean.Length > 120 ? clean.Substring(0, 120) : clean;
        }

        private static string MakeUnique(string path)
        {
            if (!File.Exists(path)) return path;
            string folder = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            // Tries "_2" through "_99" after the stem, for example "trade_2.png". Candidates
            // always get the .png extension.
            for (int i = 2; i < 100; i++)
            {
                string candidate = Path.Combine(folder, stem + "_" + i + ".png");
                if (!File.Exists(candidate)) return candidate;
            }
            // After 98 names are taken, it falls back to six hex characters from a new GUID.
            return Path.Combine(folder, stem + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png");
        }
    }
}
