/*
 * Base class that raises PropertyChanged for derived types, with an overload that sends the raise
 * through a DispatcherObject's CheckAndInvoke.
 */
using System.ComponentModel;
using System.Windows.Threading;

namespace Intel.Deployment.Bootstrapper
{
    public class NotifyPropertyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName, DispatcherObject dispatcherObject)
        {
            dispatcherObject.CheckAndInvoke(() => OnPropertyChanged(propertyName));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot lead to calling null.
            PropertyChangedEventHandler eventHandler = PropertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
