/*
 * Sets up the Avalonia application: it loads the XAML markup, and under the classic desktop
 * lifetime it creates the main window and keeps it in the static TopLevel so other code can reach
 * it. IsDemo is a static flag that starts true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TorveBex.Views;

namespace TorveBex
{
    public partial class App : Application
    {
        /// <summary>
        /// Copied from the licence check when the main window is made; true until activated.
        /// </summary>
        public static bool IsDemo { get; set; } = true;

        public static Window? TopLevel { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime gets a main window. Under any other lifetime
            // TopLevel stays null.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
                TopLevel = desktop.MainWindow;
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
