using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.SecondLevel.Views;

/// <summary>
/// NewsCenterView.xaml 的交互逻辑
/// </summary>
public partial class NewsCenterView
{
    /// <summary>
    /// 初始化 NewsCenterView 的新实例
    /// </summary>
    public NewsCenterView()
    {
        // This view has no code-behind logic beyond loading its XAML.
        InitializeComponent();
    }
}
