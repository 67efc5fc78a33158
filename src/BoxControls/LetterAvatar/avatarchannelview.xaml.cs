/*
 * Shows a channel profile card for a user id. The constructor requests the channel's article list,
 * and when parsing returns a model it is placed in Detail and the data context on the UI thread.
 * The button and article handlers read Detail, so until that request finishes they either do
 * nothing or pass null values. The follow and notice toggles change the channel_user fields in
 * place and send the matching request, and dialogs open through the main window's view model.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;
using ObroLio.Views;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.BoxControls.LetterAvatar;

/// <summary>
/// AvatarChannelView.xaml 的交互逻辑
/// </summary>
public partial class AvatarChannelView : UserControl
{
    public ChannelArticleLstModel? Detail;

    public AvatarChannelView(int uid)
    {
        InitializeComponent();
        // Detail is still null here, so the view starts with no data until the request completes.
        DataContext = Detail;
        // The follow area is hidden when the card shows the signed-in user's own channel.
        if (App.GlobalVariable.UserInfo?.uid_org == uid)
            GridFollow.Visibility = Visibility.Hidden;
        // The assignment goes through the dispatcher because the continuation need not run on the
        // UI thread; t.Result is read directly, so a faulted task throws there.
        FbInterface.Channel_article_listAsync(uid, 1, 2, 0).ContinueWith(t => {
            var code = IFHandle.Analyze<ChannelArticleLstModel>(t.Result, out var msg, "");
            if (code is not null)
                Application.Current.Dispatcher.Invoke(() => {
                    Detail = code;
                    DataContext = Detail;
                });
        });
    }

    private void BtnChannel_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is FebMainWindow window && window.DataContext is FebMainWindowViewModel model)
            model.DialogWindowOpen(PrismManager.ChannelArticleListView, new DialogParameters {
                { "value", Detail?.uid }
            });
    }

    private void BtnMessage_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is FebMainWindow window && window.DataContext is FebMainWindowViewModel model)
            model.DialogWindowOpen(PrismManager.ChannelMessageView, new DialogParameters {
                { "value", Detail?.uid },
                { "username", Detail?.channel_user.username }
            });
    }

    private void BtnFollow_Click(object sender, RoutedEventArgs e)
    {
        var code = Detail?.channel_user;
        if (code is not null)
        {
            // Following turns notice on and adds one follower before sending the request, so the
            // card updates at once; unfollowing only clears followed.
            if (code.followed == 0)
            {
                code.follow_notice = 1;
                ++code.follow_count;
                code.followed = 1;
                FbInterface.Channel_followAsync(Detail!.uid);
            }
            else
            {
                code.followed = 0;
                FbInterface.Channel_follow_deleteAsync(Detail!.uid);
            }
        }
    }

    private void BtnNotice_Click(object sender, RoutedEventArgs e)
    {
        var code = Detail?.channel_user;
        if (code is not null)
        {
            // Flips follow_notice between 0 and 1; any nonzero value becomes 0.
            code.follow_notice = code.follow_notice == 0 ? 1 : 0;
            FbInterface.Channel_follow_notice_updateAsync(Detail!.uid, code.follow_notice);
        }
    }

    private void BorderArticle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is Border border && border.DataContext is ArticleModel article && Application.Current.MainWindow is FebMainWindow window && window.DataContext is FebMainWindowViewModel model)
            // As in the channel's article list, the detail closes with Yes and "Delete" or "Edit".
            model.DialogWindowOpen(PrismManager.ChannelArticleDetailView, new DialogParameters {
                { "value", article },
                { "User", Detail?.channel_user }
            }, args =>
            {
                // The article is removed from Detail's list before the delete request is sent, so
                // it leaves the card even if the request has not finished.
                if (args.Result == ButtonResult.Yes && args.Parameters.GetValue<string>("value") is "Delete")
                {
                    Detail?.article_list?.Remove(article);
                    FbInterface.Channel_article_deleteAsync(article.id);
                }
                else if (args.Result == ButtonResult.Yes && args.Parameters.GetValue<string>("value") is "Edit")
                    model.DialogWindowOpen(PrismManager.ChannelArticleEditView, new DialogParameters { { "value", article } });
            });
    }
}
