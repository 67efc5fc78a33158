/*
 * Pairs a title with a key combination and keeps a readable Description text in step with Keys.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

public class ShortcutKeyModel : BindableBase
{
    public string Title { get; set; }

    private List<Key> _keys;

    public List<Key> Keys
    {
        get => _keys;
        set
        {
            // The list is stored before Description is touched, because the Description setter
            // ignores the value it is given and rebuilds the text from Keys.
            _keys = value;
            Description = string.Empty;
        }
    }

    private string _description;

    public string Description
    {
        get => _description;
        set
        {
            // With Keys null, the previous text is left as it is.
            if (Keys == null)
            {
                return;
            }
            var description = string.Empty;
            foreach (var item in Keys)
            {
                // Left and right modifiers collapse to one name, and other keys use their enum
                // name. For example, LeftCtrl, RightShift and S give Ctrl+Shift+S, and an empty
                // list gives an empty string.
                if (item == Key.LeftCtrl || item == Key.RightCtrl)
                {
                    description += string.IsNullOrWhiteSpace(description) ? "Ctrl" : "+Ctrl";
                }
                else if (item == Key.LeftAlt || item == Key.RightAlt)
                {
                    description += string.IsNullOrWhiteSpace(description) ? "Alt" : "+Alt";
                }
                else if (item == Key.LeftShift || item == Key.RightShift)
                {
                    description += string.IsNullOrWhiteSpace(description) ? "Shift" : "+Shift";
                }
                else
                {
                    description += string.IsNullOrWhiteSpace(description) ? $"{item}" : $"+{item}";
                }
            }
            SetProperty(ref _description, description);
        }
    }
}
