using System.ComponentModel;

namespace IxviVex.UI
{
    /// <summary>
    /// The change notices the setup screens bind to. Every notice also marks the model as changed,
    /// so the window can ask to save on close.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool hasChanges { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            hasChanges = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
