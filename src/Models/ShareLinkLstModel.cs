/*
 * Holds share links in an observable collection for bound lists.
 */
using System.Collections.ObjectModel;

namespace ObroLio.Resources.Models
{
    public class ShareLinkLstModel
    {
        public ObservableCollection<ShareLinkModel> share_list { get; set; }
    }
}
