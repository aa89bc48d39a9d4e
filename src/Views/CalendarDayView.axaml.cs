/*
 * Creates an empty canvas for the day view that stretches across the available width.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace TorveBex.Views
{
    public partial class CalendarDayView : UserControl
    {
        private static Canvas BuildDayCanvas()
        {
            var canvas = new Canvas();
            // Template priority lets a value set locally on the canvas override this stretch.
            canvas.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            return canvas;
        }
    }
}
