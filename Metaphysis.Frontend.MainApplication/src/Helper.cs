/*
 * Holds application-wide state: the command line, main window, detected theme, current file and a
 * shared log collection. Around that state are helpers for message boxes and paths under the
 * working directory, such as add-ins, error file and restore file. It also refreshes flame
 * previews and layer thumbnails through ManagedRenderer on the main window's dispatcher, maps file
 * extensions to library types, and formats numbers and exception text. Numbers supplies the
 * comparison epsilon and converts between the locale decimal separator and a dot.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Metaphysis.Core.Data;
using Metaphysis.Core.Renderer;
using Metaphysis.Frontend.MainApplication.Helpers;
using Metaphysis.Frontend.MainApplication.Properties;
using Metaphysis.Logging;

namespace Metaphysis.Frontend.MainApplication
{
	#region Global Delegates

	public delegate void DialogueResult(bool dialogResult);

	#endregion

	internal static class Global
	{
		public const bool DisableSystemCheck = true;

		public static CommandLineArguments CommandLineArguments { get; internal set; }
		public static MainWindow RootWindow { get; internal set; }

		public static GlobalTheme DetectedTheme = GlobalTheme.Aero;

		public static string CurrentOpenFile { get; internal set; }

		public static ObservableCollection<MessageRecord> GlobalLogStream = new ObservableCollection<MessageRecord>();

		public static bool TestForSystemCompatibility()
		{
			// Passes on any OS whose major version is at least 5.
			var result = Environment.OSVersion.Version.Major >= 5;
			return (result);
		}

		/// <summary>
		/// A null exception gives the generic text. Either way the message names the error file and
		/// backup path; this method only builds and shows that text.
		/// </summary>
		public static void ShowMessageFromException(Exception exception)
		{
			string message = "There was an unknown error in the program.\n";
			if (exception != null)
				message = "There was an error in the program:\n" + exception.Message + "\n";
			message += "Check the file \"" + GetErrorInfoPath() + "\" for technical details.\n";
			message += "Your current open flame will be saved at the following path:\n" + GetBackupPath();
			ShowMessage(message, MessageBoxImage.Error);
		}

		public static void ShowMessage(string text)
		{
			ShowMessage(text, MessageBoxImage.Information);
		}

		public static void ShowMessage(string text, MessageBoxImage image)
		{
			MessageBox.Show(text, "Metaphysis", MessageBoxButton.OK, image);
		}

		public static string GetAddInPath()
		{
			// The folder lies under the current working directory, so its location depends on
			// where the process was started.
			var di = new DirectoryInfo(Environment.CurrentDirectory + @"\addins");
			if (!di.Exists)
			{
				Directory.CreateDirectory(Environment.CurrentDirectory + @"\addins");
				di = new DirectoryInfo(Environment.CurrentDirectory + @"\addins");
			}
			return di.FullName;
		}

		/// <summary>
		/// Example: with "C:\flames\a.flam3" open, the result is "C:\flames\a.restore.metaphysis";
		/// with no file open, it is restore.metaphysis in the working directory. If the file's
		/// folder no longer exists, the working directory is used instead.
		/// </summary>
		public static string GetBackupPath()
		{
			if (String.IsNullOrEmpty(CurrentOpenFile))
				return (Environment.CurrentDirectory + @"\restore.metaphysis");
			var fi = new FileInfo(CurrentOpenFile);
			var di = fi.Directory;
			if (!di.Exists)
				di = new DirectoryInfo(Environment.CurrentDirectory);
			string dn = di.FullName;
			if (dn.EndsWith(@"\"))
				dn = dn.Substring(0, dn.Length - 1);
			string fn = fi.Name;
			// Strips the extension: "a.flam3" becomes "a", and "a..flam3" loses its last dot too.
			fn = fn.Substring(0, (fi.Name.Length - fi.Extension.Length));
			if (fn.EndsWith("."))
				fn = fn.Substring(0, fn.Length - 1);
			var path = di.FullName + @"\" + fn + ".restore.metaphysis";
			return path;
		}

		public static string GetErrorInfoPath()
		{
			return Environment.CurrentDirectory + @"\error.txt";
		}

		public static void ReInitDefaultSettings()
		{
			MessageBox.Show("Your settings have been reverted to default because you specified the \"-safesettings\" command line switch.", "Metaphysis", MessageBoxButton.OK, MessageBoxImage.Information);
			Settings.Reset();
		}

		public static void UpdatePreview(MetaphysisFlame flame)
		{
			RootWindow.FlameBrowser.RenderPreview(flame);
		}

		public static void UpdateAllPreviews(MetaphysisFlame metaphysisFlame)
		{
			UpdatePreview(metaphysisFlame);
			foreach (var layer in metaphysisFlame.Layers)
				UpdateThumbnailOfLayer(layer);
		}

		/// <summary>
		/// Renders the layer synchronously at 64×64 pixels on the main window's dispatcher, passing
		/// the value 10 through unchanged. It then sets the result as the layer's Thumbnail through
		/// its property descriptor.
		/// </summary>
		public static void UpdateThumbnailOfLayer(MetaphysisLayer layer)
		{
			var renderModule = new ManagedRenderer();
			renderModule.RenderSynchronious(layer, 64, 64, 10, RootWindow.Dispatcher);
			layer.InvokePropertyDescriptorSet(MetaphysisLayer.ThumbnailProperty, renderModule.LastFullRenderOutput);
		}

		/// <summary>
		/// Matching ignores case, so "x.FLAM3" gives ApophysisFlameLibrary; unknown or missing
		/// extensions fall back to MetaphysisFlameLibrary.
		/// </summary>
		public static Type GetTypeFromFileName(string fn)
		{
			var fi = new FileInfo(fn);
			var ext = fi.Extension;
			if (ext.StartsWith("."))
				ext = ext.Substring(1);
			switch (ext.ToLower())
			{
				case "metaphysis":
					return typeof(MetaphysisFlameLibrary);
				case "flame":
				case "flam3":
				case "flam4":
					return typeof(ApophysisFlameLibrary);
			}
			return typeof(MetaphysisFlameLibrary);
		}

		/// <summary>
		/// "0,0" pads to at least two digits with group separators, and one leading zero is then
		/// dropped. For example, 5 → "05" → "5", 0 → "00" → "0", and 1234 → "1,234" under a
		/// comma-grouping culture.
		/// </summary>
		public static string FormatNumber(int number)
		{
			var str = String.Format("{0:0,0}", number);
			if (str.StartsWith("0") && (str[1] != '.') && (str[1] != ','))
				str = str.Substring(1);
			return (str);
		}

		public static String FormatNumber(uint number)
		{
			var str = String.Format("{0:0,0}", number);
			if (str.StartsWith("0") && (str[1] != '.') && (str[1] != ','))
				str = str.Substring(1);
			return (str);
		}

		/// <summary>
		/// The text is the message, target site and stack trace. Inner exceptions follow
		/// recursively, outermost first.
		/// </summary>
		public static String GetDebugInfoString(Exception exception)
		{
			var result = exception.Message + "\r\nTarget site: " + exception.TargetSite.ToString() + "\r\n" +
			             exception.StackTrace.ToString();
			// The inner exception is appended once after the outer message; the recursion appends
			// its own inner exceptions after it.
			if (exception.InnerException != null)
				result += GetDebugInfoString(exception.InnerException) + "\r\n";
			return result;
		}

		/// <summary>
		/// The about window appears only while the FirstStart setting is true; the flag is cleared
		/// right after showing it.
		/// </summary>
		public static void HandleFirstStart()
		{
			if (Settings.FirstStart)
			{
				var aboutWindow = new AboutWindow();
				aboutWindow.Show();
				Settings.FirstStart = false;
			}
		}

		public static Metaphysis.Frontend.MainApplication.Properties.Settings Settings
		{
			get { return Metaphysis.Frontend.MainApplication.Properties.Settings.Default; }
		}

		public static string VersionString()
		{
			var currAsm = Assembly.GetExecutingAssembly();
			var currAsmName = currAsm.GetName();
			var currVersion = currAsmName.Version;
		    return currVersion.ToString();
		}
	}

	namespace Helpers
	{
		public static class Numbers
		{
			public const double Epsilon = 0.001;

			/// <summary>
			/// Digits matching Epsilon: -log10(0.001) = 3.
			/// </summary>
			public static int Accurancy
			{
				get
				{
					var epsLvl = -Math.Log10(Epsilon);
					return (int) Math.Round(epsLvl);
				}
			}

			public static string UnifyDecimal(string decimalString)
			{
				return UnifyDecimal(decimalString, false);
			}

			/// <summary>
			/// With dot false, '.' becomes the locale separator (on a ',' locale, "1.5" → "1,5");
			/// with dot true, the reverse.
			/// </summary>
			public static string UnifyDecimal(string decimalString, bool dot)
			{
				if (dot)
					return (decimalString.Replace(Core.Helpers.DecimalSeparator, "."));
				return (decimalString.Replace(".", Core.Helpers.DecimalSeparator));
			}
		}
	}
}
