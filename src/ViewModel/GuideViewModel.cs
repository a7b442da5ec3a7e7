/*
 * Holds a guide's current step number for the view; nothing here changes it.
 */
using System.Timers;
using TorviLor.Bluetooth;
using TorviLor.Internal;

namespace TorviLor.ViewModel
{
    class GuideViewModel : PropertyChangedBase
    {
        public int CurrentStep { get; set; }

        public GuideViewModel()
        {
        }
    }
}
