/*
 * Holds an id and a reference-type value, and raises PropertyChanged for Data only when a
 * different reference is assigned.
 */
using System.ComponentModel;

namespace TalroNix.OnePassword.ObjectModel
{
    public class DataSlot<T> : INotifyPropertyChanged where T : class
    {
        public DataSlot(long id)
        {
            Id = id;
        }

        public long Id { get; }

        private T _Data;
        public T Data
        {
            get => _Data;
            set {
                // For a generic class constraint, != compares references, so assigning an equal
                // but distinct object still raises the event.
                if (_Data != value) {
                    _Data = value;
                    OnPropertyChanged(_DataChangedEventArgs);
                }
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// One shared event-args instance is reused for every notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs _DataChangedEventArgs =
            new PropertyChangedEventArgs(nameof(Data));

        #endregion
    }
}
