/*
 * Gives derived cell view models change notification: NotifyPropertyChanged wraps a property name
 * into event arguments and raises PropertyChanged.
 */
using System.ComponentModel;

namespace DradaVia.OvaGraphMobile
{
    public class CellViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(PropertyChangedEventArgs e) {
            // Without subscribers the event is null, so nothing is raised.
            PropertyChanged?.Invoke(this, e);
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

    }
}
