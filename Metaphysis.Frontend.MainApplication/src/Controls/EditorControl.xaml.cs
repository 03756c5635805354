/*
 * Hosts the flame editor: a layer list, a triangle editor, a variation editor, a layer property
 * panel and a chaos path view. Assigning a flame fills the layer list and binds SelectedLayer to
 * the list's selection, with both layer-aware subcontrols bound to SelectedLayer. It then
 * refreshes the layer thumbnails. A change of SelectedLayer pushes the layer into the variation
 * editor and the chaos path. The constructor subscribes to the two editors' selection and
 * coefficient events so that each keeps in step with the other, and _currentFlame holds the last
 * non-null flame assigned.
 */
using System.Windows;
using System.Windows.Controls;
using Metaphysis.Core.Data;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	public partial class EditorControl : UserControl
	{
		/// <summary>
		/// Defaults to null; each change runs OnAssignedFlameChanged, which rewires the subcontrols
		/// to the new flame.
		/// </summary>
		public static readonly DependencyProperty AssignedFlameProperty = DependencyProperty.Register(
			"AssignedFlame",
			typeof(MetaphysisFlame),
			typeof(EditorControl),
			new UIPropertyMetadata(null, OnAssignedFlameChanged)
			);
		public MetaphysisFlame AssignedFlame
		{
			get { return (MetaphysisFlame)GetValue(AssignedFlameProperty); }
			set { SetValue(AssignedFlameProperty, value); }
		}

		/// <summary>
		/// Bound to the layer list's SelectedItem once a flame is assigned; TriangleEditor and
		/// LayerProperties both read their layer from here.
		/// </summary>
		public static readonly DependencyProperty SelectedLayerProperty = DependencyProperty.Register(
			"SelectedLayer",
			typeof(MetaphysisLayer),
			typeof(EditorControl),
			new UIPropertyMetadata(null, OnSelectedLayerChanged)
			);
		public MetaphysisLayer SelectedLayer
		{
			get { return (MetaphysisLayer)GetValue(SelectedLayerProperty); }
			set { SetValue(SelectedLayerProperty, value); }
		}

		private static void OnAssignedFlameChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var ec = sender as EditorControl;

			// If the user is pressing the "Develop" button, the physical instance of the data is changing, so
			// we need to redirect all events
			ec.ForceFlameUpdateAnnounceOnSubcontrols((MetaphysisFlame)args.NewValue);
		}

		private static void OnSelectedLayerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var ec = sender as EditorControl;
			ec.ForceLayerPropertiesUpdateOnSubcontrols((MetaphysisLayer)args.NewValue);
		}

		private MetaphysisFlame _currentFlame;

		public EditorControl()
		{
			// InitializeComponent creates the named subcontrols, so it must run before their
			// events are subscribed.
			InitializeComponent();
			TriangleEditor.SelectedTriangleChanged += OnTriangleEditorSelectionChanged;
			TriangleEditor.SelectedTriangleCoeffsChanged += OnTriangleEditorDataChanged;
			TriangleEditor.RaisedGlobalChange += OnTriangleEditorEnvironmentChanged;
			
			VariationEditor.SelectedTransformChanged += OnVariationEditorSelectionChanged;
			VariationEditor.CoefficientsChanged += OnVariationEditorDataChanged;
		}

		/// <summary>
		/// Moves the triangle selection to the transform picked in the list, unless a triangle of
		/// that transform is selected already, and picks its triangle brush. The modulo wraps when
		/// there are more transforms than brushes: index 7 with 5 brushes uses brush 2.
		/// </summary>
		private void OnVariationEditorSelectionChanged(object sender, System.EventArgs e)
		{
			if (VariationEditor.cmXforms.SelectedIndex < 0)
				return;

			if (TriangleEditor.SelectedTransform != VariationEditor.SelectedTransform)
				TriangleEditor.SelectedTriangleIndex = VariationEditor.cmXforms.SelectedIndex;

			// With no brushes the modulo below would divide by zero, so the brush is left as it
			// is.
			if (TriangleEditor.TriangleBrushes.Count == 0)
				return;

			var realIndex = VariationEditor.cmXforms.SelectedIndex % TriangleEditor.TriangleBrushes.Count;
			VariationEditor.CurrentVisualBrush = TriangleEditor.TriangleBrushes[realIndex];
		}

		internal void ForceFlameUpdateAnnounceOnSubcontrols(MetaphysisFlame flame)
		{
			if (flame == null)
				return;
			// A null flame returns above, so the previous flame and its bindings remain in place.
			_currentFlame = flame;

			_currentFlame.IsInitializing = true;

			TriangleEditor.SetBinding(
				TriangleEditor.LayerProperty,
				new System.Windows.Data.Binding("SelectedLayer") { Source = this });

			LayerProperties.SetBinding(
				LayerPropertyControl.LayerProperty,
				new System.Windows.Data.Binding("SelectedLayer") { Source = this });

			// These bindings are made before the list is filled, so selecting the pivot layer
			// below flows through SelectedLayer to both editors and runs OnSelectedLayerChanged.
			SetBinding(
				EditorControl.SelectedLayerProperty,
				new System.Windows.Data.Binding("SelectedItem") { Source = Layers });

			Layers.ItemsSource = flame.Layers;
			Layers.SelectedItem = flame.PivotLayer;

			// Syncs the variation editor with whatever transform the triangle editor selected for
			// the new layer.
			OnTriangleEditorSelectionChanged(TriangleEditor, null);

			// Update layer thumbnails
			foreach (var layer in flame.Layers)
			{
				Global.UpdateThumbnailOfLayer(layer);
			}

			_currentFlame.IsInitializing = false;
		}

		internal void ForceLayerPropertiesUpdateOnSubcontrols(MetaphysisLayer layer)
		{
			if (layer == null)
				return;

			VariationEditor.UpdateLayer(layer);

			ChaosPath.TargetVisual = ChaosPathVisual;
			ChaosPath.AssignedLayer = layer;

			// Removal is offered only while the flame has more than one layer, so this button
			// cannot empty the flame.
			RemoveLayerButton.IsEnabled = _currentFlame.Layers.Count > 1;
		}
	}
}
