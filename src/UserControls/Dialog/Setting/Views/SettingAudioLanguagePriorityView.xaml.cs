/*
 * Builds the XAML content, then hands LstLanguages to ListViewReorderDragDrop.Attach.
 */
using ObroLio.Resources.Helper;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views
{
    public partial class SettingAudioLanguagePriorityView : System.Windows.Controls.UserControl
    {
        public SettingAudioLanguagePriorityView()
        {
            InitializeComponent();
            // Loaded can fire more than once, so Attach runs on every load.
            Loaded += (_, _) => ListViewReorderDragDrop.Attach(LstLanguages);
        }
    }
}
