/*
 * Lays its children out in one left-to-right row and shrinks them proportionally when their
 * combined natural width exceeds the available width. MeasureOverride computes a single scale
 * factor and re-measures each child at that fraction of its width. ArrangeOverride then places the
 * children edge to edge at whatever DesiredSize the last measure left.
 */
namespace PhoneExtender.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Tab panel that shrinks its tabs when they don't fit the available width.
    /// </summary>
    internal class ResizableTabPanel : TabPanel
    {
        private double scale;

        protected override Size MeasureOverride(Size constraint)
        {
            double totalWidth = 0;
            double maxHeight = 0;

            foreach (UIElement child in this.Children)
            {
                child.Measure(constraint);
                totalWidth += child.DesiredSize.Width;
                maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            }

            // Example: a constraint width of 300 with natural widths 200 and 200 gives scale 0.75,
            // so each child is re-measured at 150. With a total width of zero the division yields
            // infinity or NaN, and either one skips the shrink step.
            this.scale = Math.Min(1, constraint.Width / totalWidth);
            if (this.scale < 1)
            {
                totalWidth = 0;
                foreach (UIElement child in this.InternalChildren)
                {
                    child.Measure(new Size(child.DesiredSize.Width * this.scale, child.DesiredSize.Height));
                    totalWidth += child.DesiredSize.Width;
                }
            }

            return new Size(totalWidth, maxHeight);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Point position = new Point();

            foreach (UIElement child in this.InternalChildren)
            {
                child.Arrange(new Rect(position, child.DesiredSize));
                position.X += child.DesiredSize.Width;
            }

            return arrangeSize;
        }
    }
}
