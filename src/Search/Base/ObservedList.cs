/*
 * A List<T> whose Add raises PropertyChanged under a lock, named by the new item's index. Add
 * hides the base method rather than overriding it, so only calls made through an ObservedList
 * reference notify, and AddRange and Insert never do.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Velnefen.Search.Base
{
    /// <summary>
    /// This class implements INotifyPropertyChanged While extending from List.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservedList<T> : List<T>, INotifyPropertyChanged
    {

        private object myLock = new object();
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private void NotifyPropertyChanged(int index)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(index.ToString()));
        }

        public new void Add(T info)
        {
            lock (myLock)
            {
                base.Add(info);
                NotifyPropertyChanged(Count - 1);
            }
        }
    }
}
