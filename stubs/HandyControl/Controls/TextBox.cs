// Stand-in for HandyControl's TextBox (not the real library): a plain WPF TextBox.
namespace HandyControl.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
}
