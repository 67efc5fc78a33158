using System.Windows.Input;
using ObroLio.Resources.UserControls.Dialog.ViewModels;
using ObroLio.Resources.UserControls.Theater.ViewModels;
using Prism.Services.Dialogs;

namespace ObroLio.Tests;

/// <summary>
/// Each dialog closes with the result its callers test on confirm (Yes), and with another on cancel.
/// The other dialogs (CommentView, CommentWriteView, LoadingView, FilesView's pages, ...) raise
/// RequestClose from code that loads WPF, App or the server, so they are followed by reading.
/// </summary>
public class DialogResultTests
{
    private static IDialogResult? Close(IDialogAware dialog, ICommand command, object? parameter)
    {
        IDialogResult? result = null;
        dialog.RequestClose += r => result = r;
        command.Execute(parameter);
        return result;
    }

    [Fact]
    public void AskAbout_OkButtonGivesYesAndAnyOtherGivesCancel()
    {
        var ask = new AskAboutViewModel();
        Assert.Equal(ButtonResult.Yes, Close(ask, ask.ComfirmCommand, "OK")!.Result);
        ask = new AskAboutViewModel();
        Assert.Equal(ButtonResult.Cancel, Close(ask, ask.ComfirmCommand, "Cancel")!.Result);
    }

    [Fact]
    public void FilesDelete_DeleteGivesYesAndCloseGivesCancel()
    {
        var delete = new FilesDeleteViewModel();
        Assert.Equal(ButtonResult.Yes, Close(delete, delete.DeleteCommand, null)!.Result);
        delete = new FilesDeleteViewModel();
        Assert.Equal(ButtonResult.Cancel, Close(delete, delete.CloseCommand, null)!.Result);
    }

    [Fact]
    public void TheaterDownloadAction_ChosenActionGivesYesWithItAndBlankGivesCancel()
    {
        var action = new TheaterDownloadActionViewModel();
        var chosen = Close(action, action.SelectActionCommand, "Pause")!;
        Assert.Equal((ButtonResult.Yes, "Pause"), (chosen.Result, chosen.Parameters.GetValue<string>("Action")));
        action = new TheaterDownloadActionViewModel();
        Assert.Equal(ButtonResult.Cancel, Close(action, action.SelectActionCommand, " ")!.Result);
    }
}
