/*
 * Base for models that notify bound views: subclasses call OnPropertyChanged with a property name
 * to raise PropertyChanged.
 */
using System.ComponentModel;

namespace EvvoMex.Shared
{
    public class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
