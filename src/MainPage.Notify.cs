/*
 * Raises PropertyChanged for the page's bindings; the event starts with an empty handler, and an
 * empty name means every property changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Controls;

namespace Papa
{
    partial class MainPage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        private void Notify(string prop) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }

    }
}
