/*
 * One saved search word with its uid and add time. Only IsSelected raises change notification, so
 * bound views follow selection changes.
 */
using Prism.Mvvm;

namespace ObroLio.Resources.Models;

public class SearchHistoryModel : BindableBase
{
    public int id { get; set; }
    public int uid { get; set; }
    public string word { get; set; }
    public int add_time { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }
}
