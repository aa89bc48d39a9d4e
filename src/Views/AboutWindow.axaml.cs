/*
 * About dialog: shows the executing assembly's name and version, adds a demo mark while App.IsDemo
 * is true, and closes on its button.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TorveBex.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            ProductText.Text = $"{name.Name} OST Viewer";
            VersionText.Text = $"Version {name.Version}" + (App.IsDemo ? " (demo)" : "");
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
