/*
 * Holds one motor's index and selection flag for binding; the flag notifies on every set, even to
 * the same value, and ToggleCommand flips it.
 */
using TorviLor.Helpers;
using TorviLor.Internal;

namespace TorviLor.ViewModel
{
    internal class MotorState : PropertyChangedBase
    {
        public int Index { get; set; }

        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public RelayCommand ToggleCommand { get; set; }

        public MotorState()
        {
            ToggleCommand = new RelayCommand(Toggle);
        }

        private void Toggle(object obj)
        {
            IsSelected = !IsSelected;
        }
    }
}
