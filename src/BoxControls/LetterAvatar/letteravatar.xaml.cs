/*
 * Draws a user avatar that shows up to two uppercase initials from Username and an image from
 * Useravatar, both pushed into child elements by property-changed callbacks. When Useruid is
 * positive, hovering for a second or pressing the avatar opens a popup holding an
 * AvatarChannelView for that uid.
 */
using ObroLio.Resources.Commands;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.BoxControls.LetterAvatar;

/// <summary>
/// LetterAvatar.xaml 的交互逻辑
/// </summary>
public partial class LetterAvatar : UserControl
{
    #region 依赖属性
    public static readonly DependencyProperty UsernameProperty = DependencyProperty.Register("Username", typeof(string), typeof(LetterAvatar), new PropertyMetadata(null, UsernamePropertyChanged));

    public static readonly DependencyProperty UseravatarProperty = DependencyProperty.Register("Useravatar", typeof(string), typeof(LetterAvatar), new PropertyMetadata(null, UseravatarPropertyChanged));

    /// <summary>
    /// Defaults to 0, which stops both popup handlers from opening anything.
    /// </summary>
    public static readonly DependencyProperty UseruidProperty = DependencyProperty.Register("Useruid", typeof(int), typeof(LetterAvatar), new PropertyMetadata(0));
    #endregion 依赖属性

    public LetterAvatar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 用户名
    /// </summary>
    public string? Username
    {
        get => GetValue(UsernameProperty) as string;
        set => SetValue(UsernameProperty, value);
    }

    /// <summary>
    /// 用户名改变
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="e"></param>
    private static void UsernamePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is LetterAvatar control)
            if (!string.IsNullOrWhiteSpace($"{e.NewValue}"))
            {
                // Takes at most two characters: "alice" gives "AL" and "x" gives "X".
                var length = $"{e.NewValue}"?.Length >= 2 ? 2 : $"{e.NewValue}"?.Length;
                control.Txt.Text = $"{e.NewValue}".Substring(0, (int)length!).ToUpper();
            }
    }

    /// <summary>
    /// 用户头像
    /// </summary>
    public string? Useravatar
    {
        get => GetValue(UseravatarProperty) as string;
        set => SetValue(UseravatarProperty, value);
    }

    /// <summary>
    /// 用户头像改变
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="e"></param>
    private static void UseravatarPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is LetterAvatar control)
            if (!string.IsNullOrWhiteSpace($"{e.NewValue}"))
                control.Img.BoxSource = $"{e.NewValue}";
    }

    /// <summary>
    /// 用户UID
    /// </summary>
    public int Useruid
    {
        get => (int)GetValue(UseruidProperty);
        set => SetValue(UseruidProperty, value);
    }
    /// <summary>
    /// 鼠标进入时显示小卡片
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void TBtn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Waits one second and then checks that the pointer is still over VBox, so a passing move
        // does not open the card.
        await Task.Delay(1000);
        if (Useruid > 0 && VBox.IsMouseOver && !PopChannel.IsOpen)
        {
            // The card is built only on the first open; later opens reuse it with the uid it was
            // created with.
            PopChannel.Child ??= new AvatarChannelView(Useruid);
            PopChannel.IsOpen = false;
            PopChannel.IsOpen = true;
        }
    }

    /// <summary>
    /// 鼠标点击时显示小卡片
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void VBox_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A press waits only 100 ms and, unlike hover, does not check the pointer position.
        await Task.Delay(100);
        if (Useruid > 0 && !PopChannel.IsOpen)
        {
            PopChannel.Child ??= new AvatarChannelView(Useruid);
            PopChannel.IsOpen = false;
            PopChannel.IsOpen = true;
        }
    }
}
