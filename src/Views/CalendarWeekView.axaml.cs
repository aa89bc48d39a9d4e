/*
 * Code-behind for a week calendar view; each of its two pointer-press handlers opens the flyout
 * attached to whichever control was pressed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace TorveBex.Views
{
    public partial class CalendarWeekView : UserControl
    {
        public CalendarWeekView()
        {
            InitializeComponent();
        }

        private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A sender that is not a Control is ignored, so no flyout opens.
            if (sender is Control control)
            {
                FlyoutBase.ShowAttachedFlyout(control);
            }
        }

        private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Same behaviour as Event_PointerPressed, but for appointment items.
            if (sender is Control control)
            {
                FlyoutBase.ShowAttachedFlyout(control);
            }
        }
    }
}
