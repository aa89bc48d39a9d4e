/*
 * Text, title and button label for a simple message box. A null or empty button label becomes
 * "OK".
 */
namespace TorveBex.ViewModels
{
    public class MessageBoxViewModel : ViewModelBase
    {
        public string Text { get; }
        public string Title { get; }
        public string OkText { get; }

        public MessageBoxViewModel(string text, string title, string okText)
        {
            Text = text;
            Title = title;
            OkText = string.IsNullOrEmpty(okText) ? "OK" : okText;
        }
    }
}
