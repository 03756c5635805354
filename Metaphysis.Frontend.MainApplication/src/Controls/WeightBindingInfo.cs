/*
 * Holds one weight binding: a TransformObject, a modifier index and a flag saying whether that
 * index refers to a modifier. Transform, index and flag are fixed by the constructor, while
 * VisualRoot starts null and may be set later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Metaphysis.Core.Data;
using Metaphysis.Core.Renderer;
using Metaphysis.Frontend.MainApplication.Helpers;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    internal struct WeightBindingInfo
    {
        private TransformObject _transform;
        private int _modifierIndex;
        private bool _isModifier;
        private GraphLib.DesignerItem _visualRoot;

        public TransformObject Transform { get { return _transform; } }
        public int ModifierIndex { get { return _modifierIndex; } }
        public bool IsModifier { get { return _isModifier; } }
        /// <summary>
        /// The only settable member; it stays null until a caller assigns the designer item that
        /// shows this binding.
        /// </summary>
        public GraphLib.DesignerItem VisualRoot { get { return _visualRoot; } set { _visualRoot = value; } }

        public WeightBindingInfo(TransformObject transform, int index, bool isModifier)
        {
            _transform = transform;
            _modifierIndex = index;
            _isModifier = isModifier;
            _visualRoot = null;
        }
    }
}
