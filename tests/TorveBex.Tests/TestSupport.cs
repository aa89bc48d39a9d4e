using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TorveBex;
using TorveBex.ViewModels;
using TorveBex.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TorveBex.Tests.TestSupport))]

namespace TorveBex.Tests
{
    public static class TestSupport
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        /// <summary>
        /// A fresh folder under the temp folder, holding a copy of the sample store.
        /// </summary>
        public static string CopySample(out string folder)
        {
            folder = Path.Combine(Path.GetTempPath(), "TorveBexTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "sample.ost");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.ost"), path);
            return path;
        }

        /// <summary>
        /// Changes a copy of the sample store in place, starting from its root folder.
        /// </summary>
        public static void ChangeStore(string path, Action<Aspose.Email.Storage.Pst.FolderInfo> change)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
            using var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromStream(stream);
            change(pst.RootFolder);
        }

        /// <summary>
        /// Waits for a message box over the owner, presses its first button (OK) and returns what
        /// it said.
        /// </summary>
        public static async Task<MessageBoxViewModel> AnswerMessageBoxAsync(Window owner)
        {
            for (int i = 0; i < 500; i++)
            {
                Dispatcher.UIThread.RunJobs();
                var box = owner.OwnedWindows.OfType<MessageBox>().FirstOrDefault();
                if (box != null)
                {
                    var viewModel = (MessageBoxViewModel)box.DataContext!;
                    Click(box.GetLogicalDescendants().OfType<Button>().First());
                    Dispatcher.UIThread.RunJobs();
                    return viewModel;
                }
                await Task.Delay(10);
            }
            throw new TimeoutException("no message box was shown");
        }

        public static void Click(Control control)
        {
            control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        }

        /// <summary>
        /// Shows a ProgressWindow over the choices, as the export and search windows do, and waits
        /// for it to close.
        /// </summary>
        public static async Task<ProgressWindow> RunExportAsync(ExportProgressViewModel viewModel, Action<ProgressWindow>? whileRunning = null)
        {
            var window = new ProgressWindow { DataContext = viewModel };
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            whileRunning?.Invoke(window);
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(60));
            return window;
        }
    }
}
