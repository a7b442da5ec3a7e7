/*
 * Tab header control that binds to itself and restyles its border and label when IsSelected
 * changes. A click only invokes the Clicked callback, so the owner decides which tab becomes
 * selected and sets IsSelected itself, which restyles the tab and raises change notification.
 */
namespace TorviLor.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using TorviLor.Annotations;

    using TorviLor.Utils;

    public partial class TabItem : UserControl, INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _text;
        /// <summary>
        /// Invoked by OnTabClick; while it is null, clicks on the tab do nothing.
        /// </summary>
        public Action Clicked;

        public bool IsSelected
        {
            get => this._isSelected;
            set
            {
                // Selected means a white border open at the bottom and a white label; unselected
                // means a grey border on all four sides and a dark label; both backgrounds come
                // from ColorsUtils.
                if (value)
                {
                    this.Border.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    this.Border.Background = new SolidColorBrush(Color.FromRgb(37, 37, 37));
                    this.Border.Background = ColorsUtils.GetBackGroundColor();
                    this.Label.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    this.Border.BorderThickness = new Thickness(1, 1, 1, 0);
                }
                else
                {
                    this.Border.BorderBrush = new SolidColorBrush(Color.FromRgb(77, 77, 77));
                    this.Border.Background = ColorsUtils.GetBackGroundColor2();
                    this.Label.Foreground = new SolidColorBrush(Color.FromRgb(47, 47, 47));
                    this.Border.BorderThickness = new Thickness(1, 1, 1, 1);
                }

                // The value is stored and notification raised even when it is unchanged, so
                // setting the same value restyles and notifies again.
                this._isSelected = value;
                this.OnPropertyChanged();
            }
        }


        public string Text
        {
            get => this._text;
            set
            {
                this._text = value;
                this.OnPropertyChanged();
            }
        }

        public TabItem()
        {
            this.InitializeComponent();
            // Using the control as its own data context lets bindings in its markup resolve
            // against Text and IsSelected.
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so IsSelected and Text each raise
        /// a notification naming themselves.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnTabClick(object sender, RoutedEventArgs e)
        {
            this.Clicked?.Invoke();
        }
    }
}
