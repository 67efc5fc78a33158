using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.SecondLevel.Views;

/// <summary>
/// CommentLstView.xaml 的交互逻辑
/// </summary>
public partial class CommentLstView
{

    /// <summary>
    /// 初始化 CommentLstView 的新实例
    /// </summary>
    public CommentLstView()
    {
        // This view has no code-behind logic beyond loading its XAML.
        InitializeComponent();
    }
}
