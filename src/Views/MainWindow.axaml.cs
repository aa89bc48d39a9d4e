using Avalonia.Controls;
using TLL;
using TorveBex.Helpers;
using TorveBex.ViewModels;

namespace TorveBex.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The licence library's instance, handed to the activation windows.
        /// </summary>
        public TLLInterface tlli;

        public bool IsDemo;

        /// <summary>
        /// Set once an activation has gone through, so that the program starts again licensed.
        /// </summary>
        public bool Exit { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            tlli = new TLLInterface(TLLIntegrationHelper.InitChunk);
            IsDemo = !tlli.IsActivated();
            App.IsDemo = IsDemo;
            DataContext = new MainWindowViewModel();
        }
    }
}
