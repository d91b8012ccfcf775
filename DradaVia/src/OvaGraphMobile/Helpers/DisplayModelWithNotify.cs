/*
 * Adds change notification to display models. SetProperty compares the stored and new values with
 * Object.Equals. On a change it writes the field, raises PropertyChanged with the caller's
 * property name and returns true. ListItemModelWithHint adds a cell appearance hint that is set
 * once, in its constructor.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DradaVia.OvaGraphMobile.Helpers
{
    public class DisplayModelWithNotify : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Object.Equals handles null on either side, so writing null over null returns false
            // and raises no event.
            if (Object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The null-conditional call makes raising safe when no handler is subscribed.
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
    }

    public class ListItemModelWithHint : DisplayModelWithNotify
    {
        public Controls.Cells.ListItemAppearanceHint CellAppearance { get; private set; }

        public ListItemModelWithHint(Controls.Cells.ListItemAppearanceHint cellAppearance)
        {
            CellAppearance = cellAppearance;
        }
    }
}
