/*
 * Base class that raises PropertyChanged for bound objects; when called from a setter without an
 * argument, the compiler supplies that property's name.
 */
namespace TorviLor.Internal
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class PropertyChangedBase : INotifyPropertyChanged
    {
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
