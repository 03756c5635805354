/*
 * A thumb that moves itself on its parent Canvas by each drag delta and then raises ThumbMoved
 * with its new top-left position.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
    public delegate void ThumbMovedEventHandler(object sender, Point newPoint);
    public class MoveThumb : Thumb
    {
        public event ThumbMovedEventHandler ThumbMoved;
        public MoveThumb()
        {
            DragDelta += new DragDeltaEventHandler(this.MoveThumb_DragDelta);
        }
        /// <summary>
        /// Expects Canvas.Left and Canvas.Top to be set on the thumb. For example, at Left 100 and
        /// Top 50, a drag of (+5, -3) moves it to (105, 47), and ThumbMoved receives that same
        /// point.
        /// </summary>
        private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Control designerItem = this as Control;

            if (designerItem != null)
            {
                double left = Canvas.GetLeft(designerItem);
                double top = Canvas.GetTop(designerItem);

                Canvas.SetLeft(designerItem, left + e.HorizontalChange);
                Canvas.SetTop(designerItem, top + e.VerticalChange);
                Point p = new Point(left + e.HorizontalChange, top + e.VerticalChange);

                if (this.ThumbMoved != null)
                {
                    this.ThumbMoved(this, p);
                }
            }
        }
    }
}
