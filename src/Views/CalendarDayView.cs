/*
 * Day view code-behind that swaps in a custom items panel and shows the pressed control's attached
 * flyout when an appointment or event is pressed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace TorveBex.Views;

public partial class CalendarDayView : UserControl
{
    public CalendarDayView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which creates DayItems; the items panel is then
        // built by BuildDayCanvas through this template.
        DayItems.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(BuildDayCanvas);
    }
    /// <summary>
    /// Ignored unless the sender is a Control; the event handler below works the same way.
    /// </summary>
    private void Appointment_PointerPressed(object? sender, PointerPressedEventArgs e)
{
    if (sender is Control c)
        Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(c);
}

private void Event_PointerPressed(object? sender, PointerPressedEventArgs e)
{
    if (sender is Control c)
        Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(c);
}

}
