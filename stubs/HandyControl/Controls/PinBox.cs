// Stand-in for HandyControl's PinBox (not the real library): a row of four one-digit masked boxes whose
// digits make up Password; typing a digit moves on to the next box, and Completed is raised (with
// the PinBox as Source) once every box holds a digit.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HandyControl.Controls;

public class PinBox : UserControl
{
    public static readonly RoutedEvent CompletedEvent = EventManager.RegisterRoutedEvent(
        nameof(Completed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PinBox));

    private readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal };
    private readonly List<System.Windows.Controls.PasswordBox> _boxes = [];

    public PinBox()
    {
        Content = _panel;
        Build();
    }

    public string Password => string.Concat(_boxes.Select(b => b.Password));

    public event RoutedEventHandler Completed
    {
        add => AddHandler(CompletedEvent, value);
        remove => RemoveHandler(CompletedEvent, value);
    }

    private void Build()
    {
        for (int i = 0; i < 4; i++)
        {
            var box = new System.Windows.Controls.PasswordBox
            {
                MaxLength = 1, Width = 32, Height = 32, Margin = new Thickness(4),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
            };
            box.PreviewTextInput += OnTextInput;
            box.PreviewKeyDown += OnKeyDown;
            DataObject.AddPastingHandler(box, (_, e) => e.CancelCommand());
            _boxes.Add(box);
            _panel.Children.Add(box);
        }
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true;
        if (e.Text.Length != 1 || !char.IsDigit(e.Text[0])) return;
        var box = (System.Windows.Controls.PasswordBox)sender;
        box.Password = e.Text;
        int index = _boxes.IndexOf(box);
        if (index < _boxes.Count - 1) _boxes[index + 1].Focus();
        if (_boxes.All(b => b.Password.Length == 1)) RaiseEvent(new RoutedEventArgs(CompletedEvent, this));
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var box = (System.Windows.Controls.PasswordBox)sender;
        if (e.Key == Key.Space) e.Handled = true;
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            // Backspace in an empty box clears and moves back to the previous one.
            int index = _boxes.IndexOf(box);
            if (box.Password.Length == 0 && index > 0) box = _boxes[index - 1];
            box.Password = string.Empty;
            box.Focus();
        }
    }
}
