/***************************************************************************
* File description:                                                        *
* -----------------                                                        *
*   Proxy node graph that works trough binding and automatic generation of *
*   graph control - usefull for chaotic flame display in node-ish form     *
*                                                                          *
***************************************************************************/
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Metaphysis.Core.Data;
using Metaphysis.Frontend.MainApplication.Helpers;
using Metaphysis.Frontend.GraphLib;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    /// <summary>
    /// WPF element that draws no content of its own and rebuilds a node graph inside a separate
    /// GraphControl from the transforms of a MetaphysisLayer. It writes edited weights back into
    /// that layer's TransformObjects.
    /// </summary>
    public class ChaosGraphProxy : UIElement
    {
        #region ChaosGraphProxy constants
        /// <summary>
        /// Every box, whether Start, head or modifier, is given this fixed width and height by both
        /// CreateVisual overloads.
        /// </summary>
        private const Double _nodeWidth = 120.0;
        private const Double _nodeHeight = 60.0;
        /// <summary>
        /// Left and top offset of the Start box, and the top of the hidden event connector.
        /// </summary>
        private const Double _nodeGap = 30.0;
        private const Double _nodeConnectorOffset = -20.0;
        private const Double _nodeDelta = 10.0;
        private const Double _nodeLayerGap = 50.0;
        #endregion

        #region Private members
        /// <summary>
        /// Last layer passed to InitializeFromLayer, stored even when no GraphControl is set yet,
        /// so that a later TargetVisual change can build from it.
        /// </summary>
        MetaphysisLayer     _currentLayer = null;   // layer to follow
        GraphControl        _visual       = null;   // visual root
        /// <summary>
        /// Set by the mouse-down and got-focus handlers, and cleared to null when any weight box
        /// loses keyboard focus.
        /// </summary>
        DesignerItem        _focusedVisual = null;  // all weight-boxes include it's containing box in it's tag - referenced here if focused
        #endregion

        #region Static members
        /// <summary>
        /// Shared by every instance. They are created once, in the static constructor.
        /// </summary>
        static Brush _backgroundNormal = null;
        static Brush _backgroundHead = null;
        static Brush _backgroundRoot = null;
        static DropShadowEffect _focusEffect = null;
        #endregion

        #region Initialization
        /// <summary>
        /// When TargetVisual changes, OnTargetVisualChanged stores the new GraphControl and
        /// rebuilds from the remembered layer.
        /// </summary>
        public static readonly DependencyProperty TargetVisualProperty =
            DependencyProperty.Register("TargetVisual", typeof(GraphControl), typeof(ChaosGraphProxy),
            new UIPropertyMetadata(null, OnTargetVisualChanged));

        /// <summary>
        /// When AssignedLayer changes, OnAssignedLayerChanged rebuilds from the new layer, so the
        /// graph follows whatever layer is bound.
        /// </summary>
        public static readonly DependencyProperty AssignedLayerProperty =
            DependencyProperty.Register("AssignedLayer", typeof(MetaphysisLayer), typeof(ChaosGraphProxy),
            new UIPropertyMetadata(null, OnAssignedLayerChanged));

        /// <summary>
        /// Setting the target alone draws nothing until a layer is known. Whichever of the two
        /// properties is set second triggers the first real build.
        /// </summary>
        private static void OnTargetVisualChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ChaosGraphProxy control = sender as ChaosGraphProxy;
            control._visual = args.NewValue as GraphControl;
            control.InitializeFromLayer(control._currentLayer);
        }

        /// <summary>
        /// Passing null here clears _currentLayer, and InitializeFromLayer then returns without
        /// touching the GraphControl.
        /// </summary>
        private static void OnAssignedLayerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ChaosGraphProxy control = sender as ChaosGraphProxy;
            control.InitializeFromLayer(args.NewValue as MetaphysisLayer);
        }
        #endregion

        #region Initializing static stuff
        /// <summary>
        /// Builds three vertical gradient brushes, each with stops at 0.0, 0.7 and 1.0, plus the
        /// drop shadow used to mark the focused box.
        /// </summary>
        static ChaosGraphProxy()
        {
            LinearGradientBrush brushNormal = new LinearGradientBrush();
            LinearGradientBrush brushHead = new LinearGradientBrush();
            LinearGradientBrush brushRoot = new LinearGradientBrush();

            GradientStopCollection gscRoot = new GradientStopCollection();
            gscRoot.Add(new GradientStop(Color.FromArgb(255, 236, 236, 236), 0.0));
            gscRoot.Add(new GradientStop(Colors.White, 0.7));
            gscRoot.Add(new GradientStop(Color.FromArgb(255, 204, 204, 204), 1.0));

            GradientStopCollection gscHead = new GradientStopCollection();
            gscHead.Add(new GradientStop(Color.FromArgb(255, 207, 207, 207), 0.0));
            gscHead.Add(new GradientStop(Color.FromArgb(255, 223, 223, 223), 0.7));
            gscHead.Add(new GradientStop(Color.FromArgb(255, 216, 216, 216), 1.0));

            GradientStopCollection gscNormal = new GradientStopCollection();
            gscNormal.Add(new GradientStop(Color.FromArgb(255, 207, 207, 207), 0.0));
            gscNormal.Add(new GradientStop(Color.FromArgb(255, 172, 172, 172), 0.7));
            gscNormal.Add(new GradientStop(Color.FromArgb(255, 188, 188, 188), 1.0));

            // StartPoint (0,0) and EndPoint (0,1) run each gradient from the top edge to the
            // bottom edge of the box.
            brushNormal.StartPoint = new Point(0, 0);
            brushNormal.EndPoint = new Point(0, 1);

            brushHead.StartPoint = new Point(0, 0);
            brushHead.EndPoint = new Point(0, 1);

            brushRoot.StartPoint = new Point(0, 0);
            brushRoot.EndPoint = new Point(0, 1);

            brushNormal.GradientStops = gscRoot;
            brushRoot.GradientStops = gscNormal;
            brushHead.GradientStops = gscHead;

            ChaosGraphProxy._backgroundNormal = brushNormal;
            ChaosGraphProxy._backgroundRoot = brushRoot;
            ChaosGraphProxy._backgroundHead = brushHead;

            // ShadowDepth 0 places the shadow directly under the box, so it reads as a soft glow
            // around the focused node.
            _focusEffect = new DropShadowEffect { BlurRadius = 5, Color = Colors.Black, Opacity = 0.5, ShadowDepth = 0 };
        }
        #endregion

        #region Initializing visual
        /// <summary>
        /// Rebuilds the whole graph: hidden event connectors, a Start box, then one head box per
        /// transform with its modifier boxes in a row below it. Connections join the hidden
        /// connectors and are disabled where a weight is zero.
        /// </summary>
        private void InitializeFromLayer(MetaphysisLayer layer)
        {
            /* weights are unique for each transformation
             * materialized weights will consist of weights of main transformation
             * * * * * 
             *   /--|
             * /--| | 
             * GGG GGG 
             *    /--|
             *  /--| |
             *   |---|
             *   GGGGG    
             *   
             *   /--|
             * /--| |
             * W  gGG
             *    /--|
             *  /--| |
             *  |  gGG
             * ET WWW
             * 
             * where G be main transform, g be transform modifiers
             * W be weight of main transform, and w be modifier weights
             * E be connection of event node (if it's weight is not equal to zero)
             * T be connection of transform's weight (the outermost box is ignored)
             * 
             * * * * * 
             */

            _currentLayer = layer;
            // Nothing can be drawn without both a layer and a GraphControl. The layer was still
            // stored above for a later call.
            if (_currentLayer == null || _visual == null)
                return;

            _visual.Clear(); // recreate the whole layer

            // base connectors
            Connector nodeEventConnector = new Connector();
            // Hidden anchor at (130, 60), near the right side of the Start box. Each head box's
            // weight connection starts here.
            Connector nodeEventLineEnd = new Connector();
            nodeEventLineEnd.Position = new Point(130.0, _nodeHeight);
            nodeEventLineEnd.Orientation = ConnectorOrientation.Right;
            nodeEventLineEnd.Visibility = Visibility.Hidden;

            // Hidden anchor at (90, 30) inside the Start box, used as the other end of the
            // per-modifier main connections.
            nodeEventConnector.Position = new Point(90.0, _nodeGap);
            nodeEventConnector.Orientation = ConnectorOrientation.Top;
            nodeEventConnector.Visibility = Visibility.Hidden;

            nodeEventLineEnd.SetValue(Canvas.LeftProperty, 130.0);
            nodeEventLineEnd.SetValue(Canvas.TopProperty, _nodeHeight);

            nodeEventConnector.SetValue(Canvas.LeftProperty, 90.0);
            nodeEventConnector.SetValue(Canvas.TopProperty, _nodeGap);

            _visual.AddChild(nodeEventConnector);
            _visual.AddChild(nodeEventLineEnd);

            // root node (start node)
            DesignerItem visual = (DesignerItem)this.CreateVisual();

            // The Start box sits at (30, 30) and has no weight box, tag or handlers.
            visual.SetValue(Canvas.LeftProperty, _nodeGap);
            visual.SetValue(Canvas.TopProperty, _nodeGap);
            _visual.AddChild(visual);

            // Top of the current transform's head box. It starts level with the Start box and
            // grows by 220 per transform.
            Double currentTop = _nodeGap; // headTop
            Int32 headIndex = 0;

            // Each transform is laid out in its own 220-high band. headIndex numbers the head
            // boxes as "Transform 1", "Transform 2" and so on.
            foreach (TransformObject transf in _currentLayer.Transforms)
            {
                // weight-box connectors
                Connector headWeightConnector = new Connector();
                Connector headWeightLineStart = new Connector();

                // positions
                headWeightConnector.Position = new Point(200.0, currentTop + _nodeGap);
                // Left-facing connector at (200, top + 30), the left edge and vertical middle of
                // the head box, where the event connection ends.
                headWeightConnector.Orientation = ConnectorOrientation.Left;
                headWeightConnector.Visibility = Visibility.Hidden;

                headWeightLineStart.Position = new Point(230.0, currentTop + _nodeHeight - 20); // but visual as 'hidden'
                headWeightLineStart.Orientation = ConnectorOrientation.Bottom;
                headWeightLineStart.Visibility = Visibility.Hidden;

                // Each connector's Position and its Canvas.Left/Top are set to the same point.
                headWeightConnector.SetValue(Canvas.LeftProperty, headWeightConnector.Position.X);
                headWeightConnector.SetValue(Canvas.TopProperty, headWeightConnector.Position.Y);

                headWeightLineStart.SetValue(Canvas.LeftProperty, headWeightLineStart.Position.X);
                headWeightLineStart.SetValue(Canvas.TopProperty, headWeightLineStart.Position.Y);

                _visual.AddChild(headWeightConnector);
                _visual.AddChild(headWeightLineStart);

                // start-node
                DesignerItem transfVisual = (DesignerItem)this.CreateVisual(new WeightBindingInfo(transf,
                    headIndex, false));

                // Head boxes share the column x = 200. With the first head at top 30, the second
                // lands at top 250.
                transfVisual.SetValue(Canvas.LeftProperty, 200.0);
                transfVisual.SetValue(Canvas.TopProperty, currentTop);
                _visual.AddChild(transfVisual);

                Int32 secEntryIndex = 0;
                Int32 weightsCount = transf.WeightModifiers.Count;

                // Modifier i of the current transform gets a box at x = 200 + i·150. For example,
                // modifier 1 of the head at top 30 is placed at (350, 140).
                foreach (Double d in transf.WeightModifiers)
                {
                    // building weight modifier connectors
                    Connector secEntryWeightConnector = new Connector();
                    Connector secEntryWeightLineStart = new Connector();

                    // positions
                    secEntryWeightConnector.Position = new Point(200.0 + (secEntryIndex * 150.0) + _nodeHeight, (170.0 + currentTop) - 20);
                    // Both modifier connectors sit at x = box left + 60, using _nodeHeight as the
                    // horizontal offset. For modifier 1 at top 30 they are at y 180
                    // (bottom-facing) and y 140 (top-facing).
                    secEntryWeightConnector.Orientation = ConnectorOrientation.Bottom;
                    secEntryWeightConnector.Visibility = Visibility.Hidden;

                    secEntryWeightLineStart.Position = new Point(200.0 + (secEntryIndex * 150.0) + _nodeHeight, 110.0 + currentTop);
                    secEntryWeightLineStart.Orientation = ConnectorOrientation.Top;
                    secEntryWeightLineStart.Visibility = Visibility.Hidden;

                    secEntryWeightLineStart.SetValue(Canvas.LeftProperty, secEntryWeightLineStart.Position.X);
                    secEntryWeightLineStart.SetValue(Canvas.TopProperty, secEntryWeightLineStart.Position.Y);

                    secEntryWeightConnector.SetValue(Canvas.LeftProperty, secEntryWeightConnector.Position.X);
                    secEntryWeightConnector.SetValue(Canvas.TopProperty, secEntryWeightConnector.Position.Y);

                    _visual.AddChild(secEntryWeightLineStart);
                    _visual.AddChild(secEntryWeightConnector);

                    // create visual-item/weight box
                    DesignerItem secTransfVisual = (DesignerItem)this.CreateVisual(new WeightBindingInfo(transf,
                        secEntryIndex, true));

                    // Modifier boxes sit 110 below their head box, which leaves the lower part of
                    // the 220 band as spacing.
                    secTransfVisual.SetValue(Canvas.LeftProperty, 200.0 + secEntryIndex * 150.0);
                    secTransfVisual.SetValue(Canvas.TopProperty, 110.0 + currentTop);
                    _visual.AddChild(secTransfVisual);

                    // create connections
                    Connection connBetweenPairs = new Connection(headWeightLineStart, secEntryWeightLineStart);
                    Connection connBetweenMain = new Connection(secEntryWeightConnector, nodeEventConnector);

                    // A pair connection is disabled when either the transform's own weight or this
                    // modifier is exactly zero. Weight 0.5 with modifier 0.0 gives a disabled
                    // line.
                    connBetweenPairs.IsEnabled = !((transf.Weight == 0.0) || (transf.WeightModifiers[secEntryIndex] == 0.0));
                    _visual.AddChild(connBetweenPairs);

                    ++secEntryIndex;
                    // Stops after as many modifier boxes as the layer has transforms. With 2
                    // transforms and 3 modifiers, only modifiers 0 and 1 get boxes.
                    if (secEntryIndex >= layer.Transforms.Count)
                        break;
                }
                // Links the Start box's hidden end at (130, 60) to this head box. The link is
                // disabled when the transform's weight is exactly zero.
                var c = new Connection(nodeEventLineEnd, headWeightConnector);
                c.IsEnabled = !(transf.Weight == 0.0);
                _visual.AddChild(c);

                // Vertical step between transforms: 110 to the modifier row, plus the box height
                // and spacing.
                currentTop += 220.0;
                ++headIndex;
            }
        }

        /// <summary>
        /// create visual for transform root
        /// </summary>
        /// <returns></returns>
        private UIElement CreateVisual()
        {
            // Builds the "Start" box: a bold title row 24 high on the root background, with no
            // weight editor.
            DesignerItem visual = new DesignerItem(); // top-level
            Grid container = new Grid();
            Label title = new Label();
            RowDefinition r1 = new RowDefinition();
            RowDefinition r2 = new RowDefinition();

            r1.Height = new GridLength(24);
            r2.Height = new GridLength();

            title.FontWeight = FontWeights.Bold;
            title.Padding = new Thickness(4, 0, 4, 0);
            title.HorizontalContentAlignment = HorizontalAlignment.Left;
            title.VerticalContentAlignment = VerticalAlignment.Center;
            title.Content = "Start";
            title.SetValue(Grid.RowProperty, 0);

            container.RowDefinitions.Add(r1);
            container.RowDefinitions.Add(r2);
            container.Children.Add(title);

            visual.BorderBrush = Brushes.Gray;
            visual.BorderThickness = new Thickness(1.0);
            visual.Background = ChaosGraphProxy._backgroundRoot;
            visual.Content = container;
            visual.Width = _nodeWidth;
            visual.Height = _nodeHeight;
            return visual;
        }

        /// <summary>
        /// create visual for transform
        /// </summary>
        /// <returns></returns>
        private UIElement CreateVisual(WeightBindingInfo info)
        {
            // Builds a weight box for either a transform's own weight or one of its modifiers. The
            // box shows a bold title row and a "Weight:" row with an editable TextBox.
            DesignerItem visual = new DesignerItem(); // top-level
            Grid container = new Grid();
            Label title = new Label();
            Label weightBinding = new Label();
            TextBox weightBox = new TextBox();
            RowDefinition r1 = new RowDefinition();
            RowDefinition r2 = new RowDefinition();

            r1.Height = new GridLength(24);
            r2.Height = new GridLength();

            // Stored first so that the focus and mouse handlers can reach the outer box from the
            // TextBox's WeightBindingInfo.
            info.VisualRoot = visual;

            title.FontWeight = FontWeights.Bold;
            title.Padding = new Thickness(4, 0, 4, 0);
            title.HorizontalContentAlignment = HorizontalAlignment.Left;
            title.VerticalContentAlignment = VerticalAlignment.Center;
            // For head boxes ModifierIndex carries the head's position, and for modifiers the
            // modifier index, so both are numbered from 1.
            title.Content = "Transform " + (info.ModifierIndex + 1);
            title.SetValue(Grid.RowProperty, 0);

            // weight
            weightBinding.Padding = new Thickness(4, 4, 0, 4);
            weightBinding.HorizontalContentAlignment = HorizontalAlignment.Left;
            weightBinding.VerticalContentAlignment = VerticalAlignment.Center;
            weightBinding.Content = "Weight:";
            weightBinding.HorizontalAlignment = HorizontalAlignment.Left;
            weightBinding.SetValue(Grid.RowProperty, 1);
            // The label is 44 wide, and the TextBox in the same row has a 44 left margin, so the
            // box starts just right of the label.
            weightBinding.Width = 44;

            weightBox.Padding = new Thickness(4); // center box
            weightBox.BorderThickness = new Thickness(0.0);
            weightBox.HorizontalContentAlignment = HorizontalAlignment.Left;
            weightBox.VerticalContentAlignment = VerticalAlignment.Top;
            weightBox.SetValue(Grid.RowProperty, 1); // same
            weightBox.Background = Brushes.Transparent;

            // Focus adds and removes the shadow; losing focus also parses the text and writes it
            // back to the transform.
            weightBox.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(OnWeightGotFocus);
            weightBox.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(OnWeightBoxLostFocus);
            weightBox.MouseDown += new MouseButtonEventHandler(OnFrameMouseDown);
            weightBox.Tag = info;
            weightBox.Margin = new Thickness(44, 0, 0, 0);

            // Modifier boxes show WeightModifiers[ModifierIndex]; head boxes show
            // Transform.Weight.
            Double weight = 0.0;
            if (info.IsModifier)
                weight = info.Transform.WeightModifiers[info.ModifierIndex];
            else
                weight = info.Transform.Weight;
            // Rounded to Numbers.Accurancy digits, with "." swapped for the app's
            // DecimalSeparator, so that a separator of "," shows 0.5 as "0,5".
            weightBox.Text = Math.Round(weight, Numbers.Accurancy).ToString().Replace(".", Core.Helpers.DecimalSeparator);

            container.RowDefinitions.Add(r1);
            container.RowDefinitions.Add(r2);
            container.Children.Add(title);
            container.Children.Add(weightBinding);
            container.Children.Add(weightBox);

            container.MouseDown += new MouseButtonEventHandler(OnFrameMouseDown);
            // Tag chain used by the handlers: Grid.Tag is the DesignerItem, DesignerItem.Tag is
            // the TextBox, and TextBox.Tag is the WeightBindingInfo.
            container.Tag = visual;
            container.Focusable = false;

            // container weights
            visual.BorderBrush = Brushes.Gray;
            visual.BorderThickness = new Thickness(1.0);
            // Head boxes and modifier boxes get different backgrounds.
            visual.Background = !info.IsModifier ? ChaosGraphProxy._backgroundHead : ChaosGraphProxy._backgroundNormal;
            visual.Content = container;
            visual.Width = _nodeWidth;
            visual.Height = _nodeHeight;

            // A box is half transparent when its own weight is zero, or when its transform's main
            // weight is zero, even if the modifier itself is non-zero.
            visual.Opacity = (weight == 0.0 || info.Transform.Weight == 0.0) ? 0.5 : 1.0;

            visual.MouseDown += new MouseButtonEventHandler(OnFrameMouseDown);
            visual.Tag = weightBox;
            visual.Focusable = false;

            // A ModifierIndex at or past the layer's transform count gets no tooltip.
            if (info.ModifierIndex >= this.AssignedLayer.Transforms.Count)
                return visual;

            // A modifier's tooltip describes the layer transform at the same index as the
            // modifier, not the transform that owns the modifier.
            if (!info.IsModifier)
                visual.ToolTip = info.Transform.ToString();
            else
                visual.ToolTip = this.AssignedLayer.Transforms[info.ModifierIndex].ToString();

            return visual;
        }
        #endregion

        #region Event listeners
        /// <summary>
        /// Treats a got-focus event like a mouse-down without event data.
        /// </summary>
        private void OnFrameGotFocus(object sender, RoutedEventArgs e)
        {
            OnFrameMouseDown(sender, null);
        }

        /// <summary>
        /// Resolves the clicked element to its DesignerItem and records it in _focusedVisual.
        /// Mouse-down is hooked on the TextBox, the Grid and the DesignerItem.
        /// </summary>
        private void OnFrameMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox)
            {
                TextBox senderBox = sender as TextBox;
                WeightBindingInfo info = (WeightBindingInfo)senderBox.Tag;
                _focusedVisual = info.VisualRoot;
                return;
            }

            if (sender is DesignerItem)
            {
                // Clicking the outer box also moves keyboard focus into its TextBox, found through
                // the box's Tag.
                _focusedVisual = sender as DesignerItem;
                ((_focusedVisual).Tag as TextBox).Focus();
                return;
            }

            // The Grid's Tag holds its DesignerItem. Keyboard focus is not moved here.
            if (sender is Grid)
            {
                _focusedVisual = ((Grid)sender).Tag as DesignerItem;
            }
        }

        /// <summary>
        /// Highlights the box whose weight is being edited. A WeightBindingInfo without a
        /// VisualRoot is ignored.
        /// </summary>
        private void OnWeightGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox senderBox = sender as TextBox;
            WeightBindingInfo info = (WeightBindingInfo)senderBox.Tag;

            if (info.VisualRoot == null)
                return;

            info.VisualRoot.Effect = ChaosGraphProxy._focusEffect;
            _focusedVisual = info.VisualRoot; // root has each tag - to weight-input
        }

        /// <summary>
        /// Commits the edited text to the transform, removes the highlight, then either refreshes
        /// previews or rebuilds the graph, depending on where focus went.
        /// </summary>
        private void OnWeightBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox senderBox = sender as TextBox;
            WeightBindingInfo info = (WeightBindingInfo)senderBox.Tag;

            _focusedVisual = null;
            Int32 index = info.ModifierIndex;
            TransformObject trans = info.Transform;

            Boolean isModifier = info.IsModifier;
            // Checked before parsing, so the displayed text can be rewritten to the app's
            // separator afterwards.
            Boolean isDecimalSeparator = senderBox.Text.Contains(".");

            Double weight = trans.Weight;

            // A modifier box with an index inside WeightModifiers writes that modifier. Every
            // other case writes the transform's main Weight.
            if (index >= 0 && index < trans.WeightModifiers.Count && isModifier != false)
            {
                // A NaN result means the text could not be read, and the stored modifier stays
                // unchanged.
                weight = Core.Helpers.LocaleStringToDouble(senderBox.Text);
                if (!Double.IsNaN(weight))
                    trans.WeightModifiers[index] = weight;
                else
                    weight = trans.WeightModifiers[index];
            }
            else
            {
                // For the main weight, an unreadable entry is simply not written.
                weight = Core.Helpers.LocaleStringToDouble(senderBox.Text);
                if (!Double.IsNaN(weight))
                    trans.Weight = weight;
            }

            // Typed "." characters become the app's separator, and the caret index is restored,
            // because replacing Text would otherwise move it.
            if (isDecimalSeparator)
            {
                Int32 lastCaretIndex = senderBox.SelectionStart;
                senderBox.Text = senderBox.Text.Replace(".", Core.Helpers.DecimalSeparator);
                senderBox.SelectionStart = lastCaretIndex;
            }

            // Removes the shadow added in OnWeightGotFocus.
            if (info.VisualRoot != null)
                info.VisualRoot.Effect = null;

            // Focus moving on to another weight box keeps the graph, so that box keeps its focus;
            // the graph is rebuilt once focus leaves the weight boxes.
            TextBox nextBox = e.NewFocus as TextBox;
            // Previews refresh only when a layer is bound. The graph itself stays as it is in this
            // branch.
            if (nextBox != null && nextBox.Tag is WeightBindingInfo)
            {
                if (AssignedLayer != null)
                {
                    Global.UpdatePreview(AssignedLayer.Flame);
                    Global.UpdateThumbnailOfLayer(AssignedLayer);
                }
                return;
            }

            Redraw();

        }
        #endregion

        #region Dependency property feedback
        /// <summary>
        /// GraphControl that receives all generated boxes, connectors and connections.
        /// </summary>
        public GraphControl TargetVisual
        {
            get { return (GraphControl)GetValue(TargetVisualProperty); }
            set { SetValue(TargetVisualProperty, value); }
        }

        /// <summary>
        /// Layer whose Transforms and weights are shown and edited.
        /// </summary>
        public MetaphysisLayer AssignedLayer
        {
            get { return (MetaphysisLayer)GetValue(AssignedLayerProperty); }
            set { SetValue(AssignedLayerProperty, value); }
        }
        #endregion

        #region Visual redraw
        /// <summary>
        /// Rebuilds the graph from the current layer without refreshing the flame preview or
        /// thumbnail.
        /// </summary>
        internal void SilentRedraw()
        {
            InitializeFromLayer(_currentLayer);
        }

        /// <summary>
        /// Rebuilds the graph, then refreshes the preview and the layer thumbnail when a layer is
        /// bound.
        /// </summary>
        internal void Redraw()
        {
            InitializeFromLayer(_currentLayer);

            if (AssignedLayer == null)
                return;

            Global.UpdatePreview(AssignedLayer.Flame);
            Global.UpdateThumbnailOfLayer(AssignedLayer);
        }
        #endregion
    }
}
