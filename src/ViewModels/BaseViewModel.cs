using CommunityToolkit.Mvvm.ComponentModel;

namespace TorveBex.ViewModels
{
    /// <summary>
    /// IsSelectable is cleared by MessageBox on its owner's view model while the box is up.
    /// </summary>
    public partial class BaseViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isSelectable = true;
    }

    public class ViewModelBase : BaseViewModel
    {
    }
}
