/*
 * Carries the flame from before and after a property change. The constructor is internal, so only
 * this assembly creates one, and the pair is read-only afterwards.
 */
namespace Metaphysis.Core.Data
{
    public struct FlamePropertyChangedEventArgs
    {
        private MetaphysisFlame _old;
        private MetaphysisFlame _new;

        internal FlamePropertyChangedEventArgs(MetaphysisFlame oldf, MetaphysisFlame newf)
        {
            _old = oldf;
            _new = newf;
        }

        public MetaphysisFlame OldFlame { get { return _old; } }
        public MetaphysisFlame NewFlame { get { return _new; } }
    }
}
