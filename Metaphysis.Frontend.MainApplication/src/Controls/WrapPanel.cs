/*
 * Lays out children in rows (Horizontal, the default) or columns (Vertical), wrapping to a new
 * line when the next child would overflow the available extent. The measure passes size each child
 * with no limit and total up the lines. The arrange passes place every child at (0,0) and move it
 * by setting the X and Y of a TranslateTransform in its RenderTransform. RightToLeft mirrors rows
 * from the right edge, and makes columns fill from the bottom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    public class WrapPanel : Panel
    {
        /// <summary>
        /// Registered with plain UIPropertyMetadata and no layout flags, so changing Orientation
        /// does not by itself request a new layout.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(WrapPanel), new UIPropertyMetadata(Orientation.Horizontal));

        private bool _rightToLeft = false;
        private TimeSpan _AnimationLength = TimeSpan.FromMilliseconds(200.0);

        public Orientation Orientation
        {
            get
            {
                return (Orientation)this.GetValue(WrapPanel.OrientationProperty);
            }

            set
            {
                this.SetValue(WrapPanel.OrientationProperty, value);
            }
        }

        /// <summary>
        /// A plain field rather than a dependency property. Setting it does not trigger a layout
        /// pass.
        /// </summary>
        public bool RightToLeft
        {
            get { return this._rightToLeft; }
            set { this._rightToLeft = value; }
        }

        /// <summary>
        /// Orientation has only two values, so the trailing call only handles a value cast from
        /// outside the enum.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (this.Orientation == Orientation.Horizontal)
            {
                return ArrangeH(finalSize);
            }
            else if (this.Orientation == Orientation.Vertical)
            {
                return ArrangeV(finalSize);
            }

            return ArrangeH(finalSize);
        }

        protected override Size MeasureOverride(System.Windows.Size availableSize)
        {
            if (this.Orientation == Orientation.Horizontal)
            {
                return this.MeasureH(availableSize);
            }
            else if (this.Orientation == Orientation.Vertical)
            {
                return this.MeasureV(availableSize);
            }

            return this.MeasureH(availableSize);
        }

        /// <summary>
        /// Example with a width of 100 and children sized 40x10, 40x20 and 40x15. X goes 0 to 40 to
        /// 80. The third child would reach 120, so the line wraps: Y becomes 20 (the tallest on the
        /// first line) and X goes 0 to 40. At the end Y is 20 + 15 = 35.
        /// </summary>
        private Size MeasureH(Size availableSize)
        {
            Size infiniteSize = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            double curX = 0;
            double curY = 0;
            double curLineHeight = 0;
            foreach (UIElement child in this.Children)
            {
                // An infinite size lets every child report its natural size; the panel never
                // constrains a child.
                child.Measure(infiniteSize);

                // A child wider than the whole width still "wraps" from X = 0. Its line height is
                // then 0, so Y does not move, and the child sits alone on the line, overflowing
                // it.
                if (curX + child.DesiredSize.Width > availableSize.Width)
                {
                    // Wrap
                    curY += curLineHeight;
                    curX = 0;
                    curLineHeight = 0;
                }

                // An unbounded width has no right edge to mirror against.
                if (this._rightToLeft && !Double.IsPositiveInfinity(availableSize.Width))
                {
                    curX = availableSize.Width - curX - child.DesiredSize.Width;
                }

                curX += child.DesiredSize.Width;

                if (child.DesiredSize.Height > curLineHeight)
                {
                    curLineHeight = child.DesiredSize.Height;
                }
            }

            curY += curLineHeight;

            // A finite extent is returned unchanged, so the panel takes all the space it is given.
            // With an unbounded width nothing wraps, so curX is the sum of all child widths.
            return new Size
            {
                Width = Double.IsPositiveInfinity(availableSize.Width) ? curX : availableSize.Width,
                Height = Double.IsPositiveInfinity(availableSize.Height) ? curY : availableSize.Height
            };
        }

        /// <summary>
        /// Mirrors MeasureH with the axes swapped. Each column is as wide as its widest child, and
        /// the columns are summed into curX.
        /// </summary>
        private Size MeasureV(Size availableSize)
        {
            Size infiniteSize = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
            double curX = 0;
            double curY = 0;
            double maxLineWidth = 0;
            foreach (UIElement child in this.Children)
            {
                child.Measure(infiniteSize);

                if (curY + child.DesiredSize.Height > availableSize.Height)
                {
                    // Wrap
                    curX = curX + maxLineWidth;
                    curY = 0;
                    maxLineWidth = 0;
                }

                    curY += child.DesiredSize.Height;

                    if (child.DesiredSize.Width > maxLineWidth)
                    {
                        maxLineWidth = child.DesiredSize.Width;
                    }
            }

            // Adds the width of the last column, which no wrap has added yet.
            curX += maxLineWidth;

            return new Size
            {
                Width = Double.IsPositiveInfinity(availableSize.Width) ? curX : availableSize.Width,
                Height = Double.IsPositiveInfinity(availableSize.Height) ? curY : availableSize.Height
            };
        }

        private Size ArrangeH(Size finalSize)
        {
            if (this.Children == null || this.Children.Count == 0)
            {
                return finalSize;
            }

            TranslateTransform transform = null;

            double curX = 0;
            double curY = 0;

            double curLineHeight = 0;
            bool first = true;

            foreach (UIElement child in this.Children)
            {
                // An existing TranslateTransform is reused, so offsets persist between passes. A
                // RenderTransform of any other type is replaced.
                transform = child.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    // The origin is set only when the transform is created. It does not change how
                    // a translation is applied.
                    child.RenderTransformOrigin = new Point(-200.0, 0.0);

                    transform = new TranslateTransform();
                    child.RenderTransform = transform;
                }

                if (this._rightToLeft)
                {
                    if (!first)
                    {
                        // The first child is skipped because curX is still 0 and would otherwise
                        // be mirrored twice in the same pass. For the others curX holds the
                        // previous child's left edge, which mirrors back to this child's offset.
                        curX = finalSize.Width - curX;
                    }
                }
                first = false;

                if (curX + child.DesiredSize.Width > finalSize.Width)
                {
                    // Wrap
                    curY += curLineHeight;
                    curX = 0;
                    curLineHeight = 0;
                }

                // Every child is arranged at the panel's origin with its desired size. Only the
                // transform below gives it its place.
                child.Arrange(new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height));

                if (this._rightToLeft)
                {
                    curX = finalSize.Width - curX - child.DesiredSize.Width;
                }

                transform.X = curX;
                transform.Y = curY;

                // In right-to-left mode the cursor stays on the child's left edge, which the next
                // child mirrors back.
                curX += this._rightToLeft ? 0 : child.DesiredSize.Width;

                if (child.DesiredSize.Height > curLineHeight)
                {
                    curLineHeight = child.DesiredSize.Height;
                }
            }

            // The panel always claims the full final size, whatever the children occupy.
            return finalSize;
        }

        private Size ArrangeV(Size finalSize)
        {
            if (this.Children == null || this.Children.Count == 0)
            {
                return finalSize;
            }

            TranslateTransform transform = null;

            double curX = 0;
            double curY = 0;
            double maxLineWidth = 0;
            foreach (UIElement child in this.Children)
            {
                transform = child.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    child.RenderTransformOrigin = new Point(0.0, -200.0);

                    transform = new TranslateTransform();
                    child.RenderTransform = transform;
                }

                // Wraps to a new column when the next child would pass the bottom edge, moving
                // right by the widest child of the finished column.
                if (curY + child.DesiredSize.Height > finalSize.Height)
                {
                    // Wrap
                    curX += maxLineWidth;
                    curY = 0;
                    maxLineWidth = 0;
                }

                child.Arrange(new Rect(0, 0, child.DesiredSize.Width, child.DesiredSize.Height));

                transform.X = curX;
                // RightToLeft also makes vertical layout advance upward from the bottom edge
                // instead of downward from the top.
                transform.Y = this._rightToLeft ? finalSize.Height - curY - child.DesiredSize.Height : curY;

                // The cursor advances downward even in right-to-left mode. Only the reported Y is
                // flipped.
                curY += child.DesiredSize.Height;

                if (child.DesiredSize.Width > maxLineWidth)
                {
                    maxLineWidth = child.DesiredSize.Width;
                }
            }

            return finalSize;
        }

    }
}
