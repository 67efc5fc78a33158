/*
 * Describes one bindable menu entry; its MenuSelection holds child entries of the same type, so
 * menus can nest to any depth.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Windows;

namespace ObroLio.Resources.Models;

class MenuItemModel: BindableBase
{
    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }


    /// <summary>
    /// Entries start enabled. Visibility starts as Visible, the zero value of the WPF enum, so a
    /// new entry shows.
    /// </summary>
    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }


    private Visibility _visibility;

    public Visibility Visibility
    {
        get => _visibility;
        set => SetProperty(ref _visibility, value);
    }

    private string _icon;
    public string Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    private string _header;
    public string Header
    {
        get => _header;
        set => SetProperty(ref _header, value);
    }

    private List<MenuItemModel> _menuSelection;
    /// <summary>
    /// 选择视图
    /// </summary>
    public List<MenuItemModel> MenuSelection
    {
        // Stores the list without raising PropertyChanged, unlike the other properties of this
        // class.
        get => _menuSelection;
        set => _menuSelection = value;
    }
}
