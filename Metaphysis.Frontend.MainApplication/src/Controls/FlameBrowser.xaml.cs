using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Metaphysis.Core.Data;
using Metaphysis.Core.Renderer;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	/// <summary>
	/// The Browse tab: the flames of the open library with their thumbnails. Picking one raises
	/// FlameSelected.
	/// </summary>
	public partial class FlameBrowser : UserControl
	{
		private FlameLibraryBase _library;
		private bool _assigning;

		public event EventHandler FlameSelected;

		public FlameBrowser()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The open library; setting it lists its flames with none picked.
		/// </summary>
		public FlameLibraryBase Library
		{
			get { return _library; }
			set
			{
				_library = value;
				_assigning = true;
				DocumentTitle.Text = value == null ? "" : value.DocumentName;
				FlameList.ItemsSource = value == null ? null : value.Flames;
				_assigning = false;
			}
		}

		/// <summary>
		/// Opens the flame file as the library; a file that cannot be read keeps the open one.
		/// </summary>
		public string FlameDocumentPath
		{
			set
			{
				FlameLibraryBase library = FlameLibraryBase.CreateFlameClassFromFile(value);
				if (library == null)
				{
					Global.ShowMessage("\"" + value + "\" could not be opened as a flame file.", MessageBoxImage.Warning);
					return;
				}
				Library = library;
			}
		}

		public int AssignedFlameIndex
		{
			set
			{
				_assigning = true;
				FlameList.SelectedIndex = value;
				_assigning = false;
			}
		}

		public MetaphysisFlame AssignedFlame
		{
			get { return FlameList.SelectedItem as MetaphysisFlame; }
		}

		public void GenerateThumbnails()
		{
			if (_library == null)
				return;
			foreach (MetaphysisFlame flame in _library.Flames)
				RenderPreview(flame);
		}

		public void RenderPreview(MetaphysisFlame flame)
		{
			flame.Thumbnail = ManagedRenderer.CreateThumbnailOf(flame, Dispatcher);
		}

		/// <summary>
		/// A Metaphysis file holds one flame, so the picked flame is written; an Apophysis file is
		/// written anew with every open flame.
		/// </summary>
		public void SaveOpenDocument(string path, Type libraryType)
		{
			if (libraryType == typeof(ApophysisFlameLibrary))
			{
				if (_library == null)
					return;
				if (File.Exists(path))
					File.Delete(path);
				foreach (MetaphysisFlame flame in _library.Flames)
					ApophysisFlameLibrary.Save(path, flame);
			}
			else if (AssignedFlame != null)
			{
				MetaphysisFlameLibrary.Save(path, AssignedFlame);
			}
		}

		private void OnFlameListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_assigning && AssignedFlame != null && FlameSelected != null)
				FlameSelected(this, EventArgs.Empty);
		}
	}
}
