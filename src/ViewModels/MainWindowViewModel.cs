/*
 * Root view model of the main window. It holds the opened file paths and one child view model per
 * section, all built on the same data service. The parameterless constructor supplies the default
 * OSTDataService and SettingsService.
 */
using System.Collections.ObjectModel;
using TorveBex.Services;

namespace TorveBex.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        public ObservableCollection<string> PstFilePaths { get; } = new ObservableCollection<string>();
        public MailViewModel MailView { get; }
        public CalendarViewModel CalendarView { get; }
        public FolderTreeViewModel ContactView { get; }
        public FolderTreeViewModel TaskView { get; }
        public FolderTreeViewModel NoteView { get; }

        public MainWindowViewModel()
            : this(new OSTDataService(), new SettingsService())
        {
        }

        public MainWindowViewModel(IOSTDataService dataService, ISettingsService settingsService)
        {
            MailView = new MailViewModel(dataService, settingsService);
            CalendarView = new CalendarViewModel(dataService);
            // Contacts, tasks and notes share FolderTreeViewModel, each given the method that
            // fetches its own kind of folder.
            ContactView = new FolderTreeViewModel(dataService.GetContactFoldersAsync);
            TaskView = new FolderTreeViewModel(dataService.GetTaskFoldersAsync);
            NoteView = new FolderTreeViewModel(dataService.GetNoteFoldersAsync);
        }
    }
}
