// Stand-in for HandyControl's PasswordBox (not the real library): a WPF PasswordBox with a
// readable Password and an error line shown while IsError is set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HandyControl.Controls;

public class PasswordBox : UserControl
{
    public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(
        nameof(IsError), typeof(bool), typeof(PasswordBox), new PropertyMetadata(false, OnErrorChanged));

    public static readonly DependencyProperty ErrorStrProperty = DependencyProperty.Register(
        nameof(ErrorStr), typeof(string), typeof(PasswordBox), new PropertyMetadata(null, OnErrorChanged));

    private readonly System.Windows.Controls.PasswordBox _box = new();
    private readonly TextBlock _error = new() { Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public PasswordBox()
    {
        Content = new StackPanel { Children = { _box, _error } };
    }

    public string Password
    {
        get => _box.Password;
        set => _box.Password = value;
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public string? ErrorStr
    {
        get => (string?)GetValue(ErrorStrProperty);
        set => SetValue(ErrorStrProperty, value);
    }

    private static void OnErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)d;
        box._error.Text = box.ErrorStr ?? string.Empty;
        box._error.Visibility = box.IsError && !string.IsNullOrEmpty(box.ErrorStr) ? Visibility.Visible : Visibility.Collapsed;
        if (box.IsError) box._box.BorderBrush = Brushes.Red;
        else box._box.ClearValue(BorderBrushProperty);
    }
}
