using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Channel.Views;
/// <summary>
/// ChannelMessageLstView.xaml 的互動邏輯
/// </summary>
public partial class ChannelMessageLstView : System.Windows.Controls.UserControl
{
    #region 初始設定
    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelMessageLstView"/> class.
    /// </summary>
    public ChannelMessageLstView()
    {
        // This view handles no messages and holds no subscription.
        InitializeComponent();
    }
    #endregion
}
