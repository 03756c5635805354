// Stand-in for the outside WindowChrome library (namespace System.Windows.Extensions), which no
// package registry serves. Only the members Metaphysis uses, written for this project: attached to
// a window, it takes the window frame into the client area, keeps the resize borders working,
// extends glass over the client area and rounds the corners where glass is off.
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;

namespace System.Windows.Extensions
{
    public class WindowChrome
    {
        public static readonly DependencyProperty WindowChromeProperty =
            DependencyProperty.RegisterAttached("WindowChrome", typeof(WindowChrome), typeof(WindowChrome), new PropertyMetadata(null, OnWindowChromeChanged));

        /// <summary>
        /// Set on a window, its chrome answers hit tests on the client border as resize borders.
        /// </summary>
        public static readonly DependencyProperty HitTestableProperty =
            DependencyProperty.RegisterAttached("HitTestable", typeof(bool), typeof(WindowChrome), new PropertyMetadata(false));

        public bool UseGlassFrame { get; set; }
        public Thickness ClientBorderThickness { get; set; }
        public double CaptionHeight { get; set; }
        public bool RoundCorners { get; set; }
        public double RoundCornersRadius { get; set; }

        private Window _window;

        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_SIZE = 0x0005;

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS { public int Left, Right, Top, Bottom; }

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);
        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);
        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        private static void OnWindowChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;
            WindowChrome chrome = e.NewValue as WindowChrome;
            if (window == null || chrome == null)
                return;
            chrome._window = window;
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
                chrome.Attach();
            else
                window.SourceInitialized += delegate { chrome.Attach(); };
        }

        private static bool GlassAvailable()
        {
            bool enabled;
            return Environment.OSVersion.Version.Major >= 6 && DwmIsCompositionEnabled(out enabled) == 0 && enabled;
        }

        private void Attach()
        {
            IntPtr hWnd = new WindowInteropHelper(_window).Handle;
            HwndSource source = HwndSource.FromHwnd(hWnd);
            source.AddHook(WndProc);
            if (UseGlassFrame && GlassAvailable())
            {
                source.CompositionTarget.BackgroundColor = Colors.Transparent;
                MARGINS margins = new MARGINS { Left = (int)ClientBorderThickness.Left, Right = (int)ClientBorderThickness.Right, Top = (int)(CaptionHeight + ClientBorderThickness.Top), Bottom = (int)ClientBorderThickness.Bottom };
                DwmExtendFrameIntoClientArea(hWnd, ref margins);
            }
            // The frame change makes Windows ask for the client size again, now through the hook.
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
            ApplyRegion(hWnd);
        }

        private void ApplyRegion(IntPtr hWnd)
        {
            if (!RoundCorners || (UseGlassFrame && GlassAvailable()))
                return;
            RECT r;
            GetWindowRect(hWnd, out r);
            int diameter = (int)(RoundCornersRadius * 2);
            SetWindowRgn(hWnd, CreateRoundRectRgn(0, 0, r.Right - r.Left + 1, r.Bottom - r.Top + 1, diameter, diameter), true);
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCCALCSIZE:
                    // The whole window becomes client area.
                    if (wParam != IntPtr.Zero)
                    {
                        handled = true;
                        return IntPtr.Zero;
                    }
                    break;
                case WM_SIZE:
                    ApplyRegion(hWnd);
                    break;
                case WM_NCHITTEST:
                    if ((bool)_window.GetValue(HitTestableProperty) && _window.ResizeMode != ResizeMode.NoResize && _window.WindowState == WindowState.Normal)
                    {
                        int hit = BorderHit(lParam);
                        if (hit != 0)
                        {
                            handled = true;
                            return new IntPtr(hit);
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The resize border code for a screen point within ClientBorderThickness of an edge, or 0.
        /// </summary>
        private int BorderHit(IntPtr lParam)
        {
            int x = (lParam.ToInt32() << 16) >> 16;
            int y = lParam.ToInt32() >> 16;
            Point p = _window.PointFromScreen(new Point(x, y));
            bool left = p.X < ClientBorderThickness.Left, right = p.X >= _window.ActualWidth - ClientBorderThickness.Right;
            bool top = p.Y < ClientBorderThickness.Top, bottom = p.Y >= _window.ActualHeight - ClientBorderThickness.Bottom;
            if (top && left) return 13;       // HTTOPLEFT
            if (top && right) return 14;      // HTTOPRIGHT
            if (bottom && left) return 16;    // HTBOTTOMLEFT
            if (bottom && right) return 17;   // HTBOTTOMRIGHT
            if (left) return 10;              // HTLEFT
            if (right) return 11;             // HTRIGHT
            if (top) return 12;               // HTTOP
            if (bottom) return 15;            // HTBOTTOM
            return 0;
        }
    }
}
