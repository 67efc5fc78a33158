/*
 * Shows a newly generated share link and copies it to the clipboard. OnNavigatedTo stores the
 * ShareLinkModel received under "value", and the copy command writes its link, adding the password
 * when one is set. The region reuses this instance, so a navigation without "value" keeps the
 * previous link.
 */
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows.Forms;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    internal class ShareLinkSuccessViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private ShareLinkModel _link;

        public ShareLinkSuccessViewModel()
        {
            LinkCopyCommand = new DelegateCommand<object>(p =>
            {
                // A password that is empty or only whitespace counts as none. For example, a
                // password of abc instead produces "Link:<link>" and "Password:abc" on two lines.
                if (string.IsNullOrWhiteSpace(Link.password))
                {
                    Clipboard.SetText(Link.link);
                }
                else
                {
                    Clipboard.SetText("Link:" + Link.link + "\nPassword:" + Link.password);
                }
            });
        }

        public DelegateCommand<object> LinkCopyCommand { get; set; }

        public ShareLinkModel Link
        {
            get => _link;
            set => SetProperty(ref _link, value);
        }

        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing "value" leaves Link as it was.
            ShareLinkModel linkInfo = navigationContext.Parameters.GetValue<ShareLinkModel>("value");

            if (linkInfo != null)
            {
                Link = linkInfo;
            }
        }
    }
}
