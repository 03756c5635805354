/*
 * Routes the layer list buttons to the flame's add, clone and remove operations, keeping the list
 * selection and thumbnails in step. It also relays changes between the triangle editor and the
 * variation editor so each shows the other's selection and coefficients.
 */
using System.Windows;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
	public partial class EditorControl
	{
		private void OnCompletedLoading(object sender, RoutedEventArgs e)
		{
			ChaosPath.Redraw();
		}

		private void OnAddLayerClick(object sender, RoutedEventArgs e)
		{
			if (_currentFlame == null)
				return;

			var idx = Layers.SelectedIndex;
			_currentFlame.AddLayer(idx);
			// The layer now at the selected index gets a thumbnail and stays selected.
			Global.UpdateThumbnailOfLayer(_currentFlame.Layers[idx]);

			Layers.SelectedIndex = idx;
		}

		private void OnCloneLayerClick(object sender, RoutedEventArgs e)
		{
			if (_currentFlame == null || Layers.SelectedItem == null)
				return;

			int idx;
			_currentFlame.CloneLayer(Layers.SelectedItem as Metaphysis.Core.Data.MetaphysisLayer, out idx);
			Global.UpdateThumbnailOfLayer(_currentFlame.Layers[idx]);

			Layers.SelectedIndex = idx;
		}

		private void OnRemoveLayerClick(object sender, RoutedEventArgs e)
		{
			if (_currentFlame == null)
				return;

			var oldIndex = Layers.SelectedIndex;

			_currentFlame.RemoveLayer(Layers.SelectedIndex);
			// Keeps the selection on a valid row: with three layers, removing index 2 leaves two,
			// so index 2 is clamped to 1.
			if (oldIndex >= _currentFlame.Layers.Count)
				oldIndex = _currentFlame.Layers.Count - 1;

			Layers.SelectedIndex = oldIndex;
		}

		private void OnTriangleEditorEnvironmentChanged(object sender, System.EventArgs e)
		{
			// Layer-wide changes refresh every layer-derived subcontrol, then the chaos path is
			// redrawn through SilentRedraw.
			ForceLayerPropertiesUpdateOnSubcontrols(SelectedLayer);
			ChaosPath.SilentRedraw();
		}

		private void OnTriangleEditorDataChanged(object sender, System.EventArgs e)
		{
			VariationEditor.UpdateCoefficients();
		}

		private void OnTriangleEditorSelectionChanged(object sender, System.EventArgs e)
		{
			VariationEditor.SelectedTransform = TriangleEditor.SelectedTransform;
			VariationEditor.CurrentVisualBrush = TriangleEditor.SelectedTransformVisualBrush;
		}

		private void OnVariationEditorDataChanged(object sender, CoefficientsChangedEventArgs e)
		{
			TriangleEditor.RedrawSelectedTransform(e.NewMatrix, e.PostTransform);
		}
	}
}
