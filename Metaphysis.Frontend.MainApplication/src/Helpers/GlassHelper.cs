using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
	/// <summary>
	/// Extends the desktop window manager's glass frame into a window's client area.
	/// </summary>
	public static class GlassHelper
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct MARGINS
		{
			public int Left;
			public int Right;
			public int Top;
			public int Bottom;
		}

		[DllImport("dwmapi.dll")]
		private static extern int DwmIsCompositionEnabled(out bool enabled);

		[DllImport("dwmapi.dll")]
		private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins);

		/// <summary>
		/// True where the desktop window manager is there (Vista and later) and composes the desktop.
		/// </summary>
		public static bool TestForGlassAbility()
		{
			if (Environment.OSVersion.Version.Major < 6)
				return false;
			bool enabled;
			return DwmIsCompositionEnabled(out enabled) == 0 && enabled;
		}

		/// <summary>
		/// Glass takes the given margin of the window; the window's own background turns
		/// transparent so the glass shows through.
		/// </summary>
		public static void ExtendGlassFrame(Window window, Thickness margin)
		{
			if (!TestForGlassAbility())
				return;
			IntPtr hWnd = new WindowInteropHelper(window).Handle;
			if (hWnd == IntPtr.Zero)
				return;
			window.Background = Brushes.Transparent;
			HwndSource.FromHwnd(hWnd).CompositionTarget.BackgroundColor = Colors.Transparent;
			MARGINS margins = new MARGINS { Left = (int)margin.Left, Right = (int)margin.Right, Top = (int)margin.Top, Bottom = (int)margin.Bottom };
			DwmExtendFrameIntoClientArea(hWnd, ref margins);
		}
	}

	/// <summary>
	/// What an undocked section window shows.
	/// </summary>
	public static class UndockHelper
	{
		/// <summary>
		/// The program's own icon, so an undocked tab reads as part of Metaphysis in the task bar.
		/// </summary>
		public static ImageSource GetUndockedWindowIcon(System.Windows.Controls.TabItem tab)
		{
			using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location))
			{
				return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
			}
		}
	}
}
