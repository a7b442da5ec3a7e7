/*
 * Code-behind for a user control that only loads its XAML-defined content and adds no state,
 * handlers or logic of its own.
 */
using TorviLor.Utils;
using System.Windows;
using System.Windows.Controls;
using TorviLor.Audio.Utils;
using TorviLor.ViewModel;
using TorviLor.Audio;

namespace TorviLor.Views
{
    /// <summary>
    /// Interaction logic for AudioToHapticMainView.xaml
    /// </summary>
    public partial class AudioToHapticMainView : UserControl
    {
        public AudioToHapticMainView()
        {
            InitializeComponent();
        }
    }
}
