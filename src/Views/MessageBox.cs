/*
 * A modal message dialog whose ShowAsync returns the button the user chose. ShowAsync builds the
 * dialog around a MessageBoxViewModel, gives it a TaskCompletionSource, shows it modally over the
 * owner and returns that source's result. The button handlers complete the source and close the
 * dialog, and while it is open the owner's view model, if it is a BaseViewModel, has IsSelectable
 * turned off.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TorveBex.ViewModels;

namespace TorveBex.Views
{
    public partial class MessageBox : Window
    {
        /// <summary>
        /// Completed by the button handlers. ShowAsync replaces the one made in the constructor
        /// with its own, and awaits that one.
        /// </summary>
        private TaskCompletionSource<MessageBoxResult>? tcs;
        /// <summary>
        /// Set alongside tcs by the handlers; it stays None, the enum's default, when the dialog is
        /// closed another way.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        public override void EndInit()
        {
            base.EndInit();
        }

        public MessageBox()
        {
            InitializeComponent(true);
            tcs = new TaskCompletionSource<MessageBoxResult>();
        }

        public static async Task<MessageBoxResult> ShowAsync(Window owner, string text, string title, bool showCancel = false, string okText = "", Bitmap? icon = null, Button? btn = null)
        {
            if (owner.DataContext is BaseViewModel viewModel)
            {
                viewModel.IsSelectable = false;
            }
            var msgBox = new MessageBox
            {
                DataContext = new MessageBoxViewModel(text, title, okText)
            };
            // When the dialog opens, focus moves to btn, which is made focusable just long enough
            // to take it.
            msgBox.Opened += (sender, e) =>
            {
                if (btn != null)
                {
                    btn.Focusable = true;
                    btn.Focus(NavigationMethod.Tab);
                    btn.Focusable = false;
                }
            };
            if (icon != null)
            {
                msgBox.IconImage.IsVisible = true;
                msgBox.IconImage.Source = icon;
            }
            else
            {
                msgBox.IconImage.IsVisible = false;
            }

            // Without showCancel, only the Ok button is offered.
            if (!showCancel)
            {
                msgBox.CancelBtn.IsVisible = false;
            }
            var tcs = new TaskCompletionSource<MessageBoxResult>();
            msgBox.tcs = tcs;
            try
            {
                await msgBox.ShowDialog(owner);
                // Ok and Cancel set a result before closing; a dialog closed any other way, such
                // as by the window's close control, answers None.
                tcs.TrySetResult(MessageBoxResult.None);
                // Task.Run unwraps the inner task, so this yields the MessageBoxResult itself.
                return await Task.Run(() => tcs.Task);
            }
            finally
            {
                // Restored in finally, so the owner becomes selectable again even if showing the
                // dialog throws.
                if (owner.DataContext is BaseViewModel ownerViewModel)
                {
                    ownerViewModel.IsSelectable = true;
                }
            }
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            // Ok with a running ProgressViewModel as data context reports None and leaves the
            // dialog open; otherwise it reports Ok and closes.
            if (DataContext is ProgressViewModel progressViewModel && progressViewModel.IsRunning)
            {
                Result = MessageBoxResult.None;
                tcs?.TrySetResult(MessageBoxResult.None);
            }
            else
            {
                Result = MessageBoxResult.Ok;
                tcs?.TrySetResult(MessageBoxResult.Ok);
                this.Close();
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            tcs?.TrySetResult(MessageBoxResult.Cancel);
            this.Close();
        }

        public enum MessageBoxResult
        {
            None,
            Ok,
            Cancel
        }
    }
}
