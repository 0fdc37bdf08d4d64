/*
 * Wraps a SearchStats value and raises PropertyChanged when that value actually changes, so
 * listeners can react to status transitions.
 */
using System.ComponentModel;

namespace Velnefen.Search
{
    public class SearchStatus : INotifyPropertyChanged
    {
        private SearchStats _value;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        public SearchStats Value
        {
            get { return _value; }
            set
            {
                // Assigning the current value raises nothing. Handlers receive
                // "SearchStatusChanged" as the property name, not "Value", so they must test for
                // that string.
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged("SearchStatusChanged");
                }
            }
        }
    }
}
