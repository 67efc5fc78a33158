// Stand-in for HandyControl's MessageBox (not the real library): hands the call to WPF's MessageBox.
using System.Windows;

namespace HandyControl.Controls;

public static class MessageBox
{
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        => System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
}
