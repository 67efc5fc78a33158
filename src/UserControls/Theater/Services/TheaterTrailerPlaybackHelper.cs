/*
 * Plays a trailer from a YouTube link. It extracts the video id, asks FbInterface for a stream,
 * reads best_link from the reply and opens a TheaterTrailerPlayerWindow. An unusable link, a
 * failed reply or an exception is reported in a TooltipView dialog rather than thrown. Opening the
 * player replaces any trailer window already open.
 */
namespace ObroLio.Resources.UserControls.Theater.Services
{
    using ObroLio.Resources.Extensions;
    using ObroLio.Resources.Interface;
    using ObroLio.Resources.UserControls.Theater.Views;
    using Prism.Services.Dialogs;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;

internal static class TheaterTrailerPlaybackHelper
{
    public static async Task PlayTrailerAsync(string trailerUrl, string title, IDialogService dialog)
    {
        if (string.IsNullOrWhiteSpace(trailerUrl))
        {
            return;
        }

        // An unrecognized link shows a No trailer tooltip without calling the service.
        var videoId = ExtractYoutubeVideoId(trailerUrl);
        if (string.IsNullOrWhiteSpace(videoId))
        {
            dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = "No trailer" } },
                { "IsConfirm", true }
            }, null);
            return;
        }

        try
        {
            var download = await FbInterface.Youtube_downloadAsync(videoId);
            CodeMsgModel msg;
            // A null or blank link, or a code other than 1, shows the message returned with the
            // reply.
            var streamUrl = IFHandle.Analyze<string>(download, out msg, "best_link");
            if (streamUrl == null || msg.code != 1 || string.IsNullOrWhiteSpace(streamUrl))
            {
                dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", msg },
                    { "IsConfirm", true }
                }, null);
                return;
            }

            // A blank title falls back to Trailer.
            OpenTrailerPlayer(string.IsNullOrWhiteSpace(title) ? "Trailer" : title, streamUrl);
        }
        catch (Exception ex)
        {
            dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                { "Msg", new CodeMsgModel { code = -1, msg = ex.Message } },
                { "IsConfirm", true }
            }, null);
        }
    }

    private static void OpenTrailerPlayer(string title, string streamUrl)
    {
        // Runs on the UI dispatcher because it closes and creates windows.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Existing trailer windows are closed first so only one player is open at a time;
            // ToList takes a snapshot before anything is closed.
            foreach (var window in Application.Current.Windows.OfType<TheaterTrailerPlayerWindow>().ToList())
            {
                window.Close();
            }

            var player = new TheaterTrailerPlayerWindow();
            player.Open(title, streamUrl);
            player.Show();
            player.Activate();
        });
    }

    public static string ExtractYoutubeVideoId(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Takes the text after watch?v= up to the first ampersand, so text ending in
        // watch?v=abc&t=5 gives abc. This check runs before any URL parsing.
        var watchIndex = url.IndexOf("watch?v=", StringComparison.OrdinalIgnoreCase);
        if (watchIndex >= 0)
        {
            var videoPart = url.Substring(watchIndex + "watch?v=".Length);
            var ampIndex = videoPart.IndexOf('&');
            if (ampIndex >= 0)
            {
                videoPart = videoPart.Substring(0, ampIndex);
            }

            return string.IsNullOrWhiteSpace(videoPart) ? null : videoPart;
        }

        // Otherwise accepts an absolute URL whose host contains youtu.be and uses its path, with
        // slashes trimmed, as the id.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Contains("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            var videoId = uri.AbsolutePath.Trim('/');
            return string.IsNullOrWhiteSpace(videoId) ? null : videoId;
        }

        return null;
    }
}
}
