/*
 * Carries a new TransformMatrix and a PostTransform flag together. As a struct, it is copied on
 * each assignment.
 */
using System.Windows.Controls;
using Metaphysis.Core.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    public struct CoefficientsChangedEventArgs
    {
        public TransformMatrix NewMatrix;
        public bool PostTransform;

        public CoefficientsChangedEventArgs(TransformMatrix m, bool pt)
        {
            this.NewMatrix = m;
            this.PostTransform = pt;
        }
    }
}
