/*
 * Keeps the list Lst and the scroll viewer SV in step both ways. Picking an item scrolls to a
 * fixed offset, and scrolling selects the item whose offset band holds the position.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Prism.Events;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using IEventAggregator = Prism.Events.IEventAggregator;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views
{
    /// <summary>
    /// SettingHomeView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingHomeView : UserControl
    {
        public SettingHomeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set while SV_ScrollChanged changes the selection, so the SelectionChanged it raises does
        /// not snap the view back to a section start.
        /// </summary>
        private bool _syncingFromScroll;

        private void Lst_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFromScroll) return;
            // Offsets must match the thresholds in SV_ScrollChanged; index -1 or above 4 leaves
            // the scroll unchanged.
            switch (Lst.SelectedIndex)
            {
                case 0: SV.ScrollToVerticalOffset(0); break;
                case 1: SV.ScrollToVerticalOffset(160); break;
                case 2: SV.ScrollToVerticalOffset(400); break;
                case 3: SV.ScrollToVerticalOffset(650); break;
                case 4:SV.ScrollToVerticalOffset(800); break;

            }
        }

        private void SV_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            var offset = e.VerticalOffset;
            _syncingFromScroll = true;
            // Checked from highest down, so offset 700 selects index 3.
            if(offset >= 800)
            {
                Lst.SelectedIndex = 4;
            }
            else if(offset >= 650)
            {
                Lst.SelectedIndex = 3;
            }
            else if(offset >= 400)
            {
                Lst.SelectedIndex = 2;
            }
            else if(offset >= 160)
            {
                Lst.SelectedIndex = 1;
            }
            else
            {
                Lst.SelectedIndex = 0;
            }
            _syncingFromScroll = false;
        }
    }
}
